/*
 * Holds the template settings for a report data set: row display closures, column definitions and
 * optional pivots. The interpreter fills the columns and pivots from child templates and sets
 * DataSets to a list whose only entry is this data set, so a report can gather data sets from any
 * DataSetElementProperties in the same way.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Dralenex;
using Dralenex.Compose.Report.DataSet;
using Dralenex.System;
using Dralenex.Select;
using Dralenex.Select.Query;

namespace Dralenex.Compose.Report
{
    [Template("Compose.Document.Report/DataSet")]
    [TemplateChildren(new Type[] { typeof(Compose.Report.DataSet.ColumnProperties), typeof(Compose.Report.DataSet.PivotProperties) })]
    public class DataSetProperties : DataSetElementProperties
    {
        [OptionalTemplateAttribute]
        public ScriptClosure Url;
        [OptionalTemplateAttribute]
        public ScriptClosure RowDisplay;
        [OptionalTemplateAttribute]
        public ScriptClosure RowDisplayAllZeros;

        // Hides the base Columns member with the data-set column type.
        public new List<Compose.Report.DataSet.ColumnProperties> Columns;
        public List<PivotProperties> Pivots;

        public sealed new class Interpreter : TemplateInterpreter<DataSetProperties>
        {
            public override DataSetProperties Execute(Template template, DataSetProperties dataSet, ITemplateContext context)
            {
                if (template.ContainsChild(typeof(PivotProperties)))
                {
                    // Pivots stays null when no pivot child is present, while Columns is always
                    // assigned, possibly as an empty list.
                    dataSet.Pivots = new List<PivotProperties>(ExecuteChildren<PivotProperties>(template, context));
                }

                dataSet.Columns = new List<Compose.Report.DataSet.ColumnProperties>(ExecuteChildren<Compose.Report.DataSet.ColumnProperties>(template, context));
                dataSet.DataSets = new List<DataSetProperties>(new DataSetProperties[] { dataSet });

                return dataSet;
            }
        }
    }
}
