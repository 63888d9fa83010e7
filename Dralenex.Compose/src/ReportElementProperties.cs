/*
 * Empty base type for report elements; ReportProperties derives from it.
 */
using Dralenex.System;

namespace Dralenex.Compose
{
    public class ReportElementProperties : TemplateProperties
    {
    }
}
