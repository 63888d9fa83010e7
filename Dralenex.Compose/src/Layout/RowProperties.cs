/*
 * Declares a layout row. Its Interpreter replaces Columns with a new list of the executed Column
 * children in template order, and the CSS writer names each column by its index in this list.
 */
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Compose.Layout;

namespace Dralenex.Compose.Layout
{
    [Template("Compose.Document.Layout/Row")]
    [TemplateChildren(typeof(ColumnProperties))]
    public class RowProperties : TemplateProperties
    {
        [OptionalTemplateAttribute]
        public Script Style;
        public List<ColumnProperties> Columns;

        public sealed class Interpreter : TemplateInterpreter<RowProperties>
        {
            public override RowProperties Execute(Template template, RowProperties row, ITemplateContext context)
            {
                row.Columns = new List<ColumnProperties>(ExecuteChildren<ColumnProperties>(template, context));
                return row;
            }
        }
    }
}
