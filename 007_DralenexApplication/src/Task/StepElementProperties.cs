using System.Collections.Generic;
using Dralenex.Select;
using Dralenex.System;
using Dralenex.System.XPath;

namespace Dralenex.Application.Task
{
    public class StepElementProperties : TemplateProperties
    {
        public List<StepProperties> Steps;
    }
}
