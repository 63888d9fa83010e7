/*
 * Holds a group's detail columns, evaluated once while the template is interpreted. The
 * interpreter executes the column children and wraps the template context in a new ReportContext
 * that has no report parameters. It then calls Evaluate on each column in template order, so the
 * name, order, sort order, source name and display closures see only values from the template
 * context.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.Report.Group
{
    [Template("Compose.Document.Report.Group/Detail")]
    [TemplateChildren(new Type[] { typeof(Compose.Report.DataSet.ColumnProperties) })]
    public class DetailProperties : TemplateProperties
    {
        public List<Compose.Report.DataSet.ColumnProperties.EvaluatedColumnProperties> Columns;

        public sealed class Interpreter : TemplateInterpreter<DetailProperties>
        {
            public override DetailProperties Execute(Template template, DetailProperties detail, ITemplateContext context)
            {
                List<Compose.Report.DataSet.ColumnProperties> columns = new List<Compose.Report.DataSet.ColumnProperties>(ExecuteChildren<Compose.Report.DataSet.ColumnProperties>(template, context));
                ITemplateContext reportContext = new ReportContext(context);

                detail.Columns = new List<Compose.Report.DataSet.ColumnProperties.EvaluatedColumnProperties>();
                
                foreach (Compose.Report.DataSet.ColumnProperties column in columns)
                {
                    detail.Columns.Add(column.Evaluate((ReportContext)reportContext));
                }

                return detail;
            }
        }
    }
}
