/*
 * Declares a group footer whose attributes are all optional closures, covering URL, text,
 * alignment, link, styles, visibility and spacing. Its Interpreter executes the nested layout or
 * report child into Report.
 */
using Dralenex.System;

namespace Dralenex.Compose.Report.Group
{
    [Template("Compose.Document.Report.Group/Footer")]
    [TemplateChildren(typeof(LayoutProperties), typeof(ReportProperties))]
    public class FooterProperties : TemplateProperties
    {
        [OptionalTemplateAttribute]
        public ScriptClosure Url;
        [OptionalTemplateAttribute]
        public ScriptClosure Text;
        [OptionalTemplateAttribute]
        public ScriptClosure Alignment;
        [OptionalTemplateAttribute]
        public ScriptClosure Link;
        [OptionalTemplateAttribute]
        public ScriptClosure Style;
        [OptionalTemplateAttribute]
        public ScriptClosure TotalStyle;
        [OptionalTemplateAttribute]
        public ScriptClosure Visible;
        [OptionalTemplateAttribute]
        public ScriptClosure SpaceBefore;
        [OptionalTemplateAttribute]
        public ScriptClosure SpaceAfter;

        [OptionalTemplateAttribute]
        public ReportElementProperties Report;

        public sealed class Interpreter : TemplateInterpreter<FooterProperties>
        {
            public override FooterProperties Execute(Template template, FooterProperties footer, ITemplateContext context)
            {
                // Unlike the title interpreter, this one calls ExecuteChild without first checking
                // ContainsChild, so Report takes whatever ExecuteChild returns for a footer with
                // no child.
                footer.Report = ExecuteChild<ReportElementProperties>(template, context);
                return footer;
            }
        }
    }
}
