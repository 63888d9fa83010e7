/*
 * Holds a report's template settings: aggregation, auto-group, page-break and sort flags, a
 * no-data message, and the data sets and groups declared below it. The interpreter flattens its
 * children: each data-set element adds the data sets it lists, and each group element adds its
 * groups. A DataSetProperties or GroupProperties child lists only itself, so it contributes one
 * entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using Dralenex;
using Dralenex.Compose.Report;
using Dralenex.Compose.Report.DataSet;
using Dralenex.Compose.Report.Group;
using Dralenex.System;
using Dralenex.Select;
using Dralenex.Select.Query;

namespace Dralenex.Compose
{
    [Template("Compose.Document/Report")]
    [TemplateChildren(new Type[] { typeof(DataSetElementProperties), typeof(GroupProperties), typeof(GroupsProperties) })]
    public sealed class ReportProperties : ReportElementProperties
    {
        [OptionalTemplateAttribute]
        public bool Aggregate;
        [OptionalTemplateAttribute]
        public bool? AggregateRowDisplayAllZeros;
        [OptionalTemplateAttribute]
        public ScriptClosure AggregateRowDisplay;
        [OptionalTemplateAttribute]
        public bool AutoGroup;
        [OptionalTemplateAttribute]
        public bool AutoPageBreak;
        [OptionalTemplateAttribute]
        public bool AutoSort;
        [OptionalTemplateAttribute]
        public string NoDataMessage;

        public List<DataSetProperties> DataSets;
        public List<GroupProperties> Groups;

        public sealed class Interpreter : TemplateInterpreter<ReportProperties>
        {
            public override ReportProperties Execute(Template template, ReportProperties report, ITemplateContext context)
            {
                // Data sets are collected before groups, each in the order ExecuteChildren returns
                // them.
                report.DataSets = new List<DataSetProperties>();

                IEnumerable<DataSetElementProperties> dataSetElements = ExecuteChildren<DataSetElementProperties>(template, context);
                
                foreach (DataSetElementProperties dataSetElement in dataSetElements)
                {
                    // A child element may list several data sets, and all of them are appended
                    // rather than the element itself.
                    report.DataSets.AddRange(dataSetElement.DataSets);
                }

                report.Groups = new List<GroupProperties>();
                
                {
                    IEnumerable<GroupElementProperties> groupElements = ExecuteChildren<GroupElementProperties>(template, context);
                    
                    foreach (GroupElementProperties groupElement in groupElements)
                    {
                        // Groups are flattened the same way as data sets, and Groups ends up as an
                        // empty list rather than null when there are no group children.
                        report.Groups.AddRange(groupElement.Groups);
                    }

                    return report;
                }
            }
        }
    }
}
