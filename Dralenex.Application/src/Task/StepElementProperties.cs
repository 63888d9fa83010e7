/*
 * Base for Step and Steps template elements; Steps holds the flat list of steps an element
 * contributes.
 */
using System.Collections.Generic;
using Dralenex.Select;
using Dralenex.System;

namespace Dralenex.Application.Task
{
    public class StepElementProperties : TemplateProperties
    {
        public List<StepProperties> Steps;
    }
}
