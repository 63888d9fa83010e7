/*
 * Describes one cell of a layout row: optional script attributes for spanning, style, size and
 * alignment, plus one field per child kind (nested layout or report, label, image, page break)
 * filled in by its Interpreter.
 */
using Dralenex.System;
using Dralenex.Compose.Layout;

namespace Dralenex.Compose.Layout
{
    [Template("Compose.Document.Layout/Column")]
    [TemplateChildren(typeof(LayoutProperties), typeof(ReportProperties), typeof(LabelProperties), typeof(ImageProperties), typeof(PageBreakProperties))]
    public class ColumnProperties : TemplateProperties
    {
        /// <summary>
        /// The CSS writer uses Url only when Report is null, so a nested element takes precedence.
        /// </summary>
        [OptionalTemplateAttribute]
        public Script Url;
        [OptionalTemplateAttribute]
        public Script ColumnSpan;
        [OptionalTemplateAttribute]
        public Script RowSpan;
        [OptionalTemplateAttribute]
        public Script Style;
        /// <summary>
        /// The CSS writer evaluates Height and Width and appends em, so these scripts should yield
        /// plain numbers.
        /// </summary>
        [OptionalTemplateAttribute]
        public Script Height;
        [OptionalTemplateAttribute]
        public Script Width;
        [OptionalTemplateAttribute]
        public Script Alignment;
        [OptionalTemplateAttribute]
        public Script VerticalAlignment;

        public ReportElementProperties Report;
        public LabelProperties Label;
        public ImageProperties Image;
        public PageBreakProperties PageBreak;

        public sealed class Interpreter : TemplateInterpreter<ColumnProperties>
        {
            /// <summary>
            /// Each child kind is checked separately, so one column can carry a nested element, a
            /// label, an image and a page break together; fields for absent kinds are not touched
            /// here.
            /// </summary>
            public override ColumnProperties Execute(Template template, ColumnProperties column, ITemplateContext context)
            {
                if (template.ContainsChild(typeof(ReportElementProperties)))
                {
                    column.Report = ExecuteChild<ReportElementProperties>(template, context);
                }
                if (template.ContainsChild(typeof(LabelProperties)))
                {
                    column.Label = ExecuteChild<LabelProperties>(template, context);
                }
                if (template.ContainsChild(typeof(ImageProperties)))
                {
                    column.Image = ExecuteChild<ImageProperties>(template, context);
                }
                if (template.ContainsChild(typeof(PageBreakProperties)))
                {
                    column.PageBreak = ExecuteChild<PageBreakProperties>(template, context);
                }
                return column;
            }
        }
    }
}
