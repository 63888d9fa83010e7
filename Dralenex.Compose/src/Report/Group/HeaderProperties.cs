/*
 * Declares a group header with optional closures for URL, text, width, link, style, visibility and
 * spacing; its Interpreter executes the nested layout or report child into Report.
 */
using Dralenex.System;

namespace Dralenex.Compose.Report.Group
{
    [Template("Compose.Document.Report.Group/Header")]
    [TemplateChildren(typeof(LayoutProperties), typeof(ReportProperties))]
    public class HeaderProperties : TemplateProperties
    {
        [OptionalTemplateAttribute]
        public ScriptClosure Url;
        [OptionalTemplateAttribute]
        public ScriptClosure Text;
        /// <summary>
        /// The CSS writer executes a header's Width and appends em when its group is collapsed into
        /// an aggregate row without detail columns.
        /// </summary>
        [OptionalTemplateAttribute]
        public ScriptClosure Width;
        [OptionalTemplateAttribute]
        public ScriptClosure Link;
        [OptionalTemplateAttribute]
        public ScriptClosure Style;
        [OptionalTemplateAttribute]
        public ScriptClosure Visible;
        [OptionalTemplateAttribute]
        public ScriptClosure SpaceBefore;
        [OptionalTemplateAttribute]
        public ScriptClosure SpaceAfter;

        [OptionalTemplateAttribute]
        public ReportElementProperties Report;

        public sealed class Interpreter : TemplateInterpreter<HeaderProperties>
        {
            public override HeaderProperties Execute(Template template, HeaderProperties header, ITemplateContext context)
            {
                // As in the footer, the child is executed without a ContainsChild check.
                header.Report = ExecuteChild<ReportElementProperties>(template, context);
                return header;
            }
        }
    }
}
