/*
 * Declares a layout, a report element holding rows. Its Interpreter builds Rows from the executed
 * Row children in template order, and the CSS writer puts each row's index in that list into its
 * class name.
 */
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Compose.Layout;

namespace Dralenex.Compose
{
    [Template("Compose.Document/Layout")]
    [TemplateChildren(typeof(RowProperties))]
    public sealed class LayoutProperties : ReportElementProperties
    {
        [OptionalTemplateAttribute]
        public Script Style;
        public List<RowProperties> Rows;

        public sealed class Interpreter : TemplateInterpreter<LayoutProperties>
        {
            public override LayoutProperties Execute(Template template, LayoutProperties layout, ITemplateContext context)
            {
                layout.Rows = new List<RowProperties>(ExecuteChildren<RowProperties>(template, context));
                return layout;
            }
        }
    }
}
