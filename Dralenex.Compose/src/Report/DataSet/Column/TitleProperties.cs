/*
 * Declares a data set column's title: Text is required, the rest optional, and any nested layout
 * or report child is executed into Report.
 */
using Dralenex.Select;
using Dralenex.System;

namespace Dralenex.Compose.Report.DataSet.Column
{
    [Template("Compose.Document.Report.DataSet.Column/Title")]
    [TemplateChildren(typeof(LayoutProperties), typeof(ReportProperties))]
    public class TitleProperties : TemplateProperties
    {
        [OptionalTemplateAttribute]
        public ScriptClosure Url;
        [RequiredTemplateAttribute]
        public ScriptClosure Text;
        /// <summary>
        /// Alignment and Style are plain strings rather than closures, so they hold fixed values
        /// instead of code to execute.
        /// </summary>
        [OptionalTemplateAttribute]
        public string Alignment;
        [OptionalTemplateAttribute]
        public string Style;
        [OptionalTemplateAttribute]
        public ScriptClosure Link;

        public ReportElementProperties Report;

        public sealed class Interpreter : TemplateInterpreter<TitleProperties>
        {
            public override TitleProperties Execute(Template template, TitleProperties title, ITemplateContext context)
            {
                // Report stays unset when the template has no report-element child.
                if (template.ContainsChild(typeof(ReportElementProperties)))
                {
                    title.Report = ExecuteChild<ReportElementProperties>(template, context);
                }
                return title;
            }
        }
    }
}
