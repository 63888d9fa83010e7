/*
 * Collects a group detail section: its interpreter executes every column child and keeps the
 * results, in the order returned, as the Columns list.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.RS.Report.Group
{
    [Template("Compose.Table.Group/Detail")]
    [TemplateChildren(typeof(Detail.ColumnProperties))]
    public class DetailProperties : TemplateProperties
    {
        public List<Detail.ColumnProperties>    Columns;

        public sealed class Interpreter : TemplateInterpreter<DetailProperties>
        {
            public override DetailProperties Execute(Template template, DetailProperties detail, ITemplateContext context)
            {
                 // Columns is replaced on each execution, never appended to.
                 detail.Columns = new List<Detail.ColumnProperties>(ExecuteChildren <Detail.ColumnProperties>(template, context));
                return detail;
            }
        }
    }
}
