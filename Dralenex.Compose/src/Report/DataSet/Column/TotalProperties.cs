/*
 * Holds the template settings for a column's total cell: script closures for value, aggregate
 * value, URL, visibility, style and link, a plain alignment string, and an optional nested report
 * element. The interpreter itself only fills Report.
 */
using Dralenex.System;

namespace Dralenex.Compose.Report.DataSet.Column
{
    [Template("Compose.Document.Report.DataSet.Column/Total")]
    [TemplateChildren(new[] { typeof(LayoutProperties), typeof(ReportProperties) })]
    public class TotalProperties : TemplateProperties
    {        
        [OptionalTemplateAttribute]
        public ScriptClosure Url;
        [OptionalTemplateAttribute]
        public ScriptClosure AggregateValue;
        [OptionalTemplateAttribute]
        public ScriptClosure Value;
        [OptionalTemplateAttribute]
        public ScriptClosure Visible;
        [OptionalTemplateAttribute]
        public string Alignment;
        [OptionalTemplateAttribute]
        public ScriptClosure Style;
        [OptionalTemplateAttribute]
        public ScriptClosure Link;

        public ReportElementProperties Report;

        public sealed class Interpreter : TemplateInterpreter<TotalProperties>
        {
            public override TotalProperties Execute(Template template, TotalProperties total, ITemplateContext context)
            {
                // Report stays null when the template has no report element child.
                if (template.ContainsChild(typeof(ReportElementProperties)))
                {
                    total.Report = ExecuteChild<ReportElementProperties>(template, context);
                }

                return total;
            }
        }
    }
}
