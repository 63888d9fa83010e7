/*
 * Turns a report definition into a CSS stylesheet written to an HttpTextWriter. WriteReportElement
 * dispatches a nested element by its runtime type to WriteReport or WriteLayout. Layouts recurse
 * through rows and columns, and reports through groups, data set columns, titles and totals. Each
 * nested element gets a class name built by appending a suffix to its parent's. Elements
 * referenced by URL go through WriteSubReport, which runs the matching .css template instead. The
 * _AdjacentSelector flag, set once in the constructor, chooses between positional selectors
 * (first-child plus adjacent td chains) and per-column class selectors for every table rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using Dralenex.System;
using Dralenex.Compose.Report;
using Dralenex.Compose.Report.DataSet;

namespace Dralenex.Compose
{
    public class CssReportWriter : ReportWriter
    {
        /// <summary>
        /// Receives every piece of CSS text: the rule helpers, Write and WriteSubReport all append
        /// to it in call order, so the order of calls is the order of rules in the output.
        /// </summary>
        private HttpTextWriter _Http;

        public CssReportWriter(HttpTextWriter http, HttpBrowserCapabilities browser)
        {
            _Http = http;
            // Set here through the out parameter; every table selector in WriteReport branches on
            // it, so a writer emits one selector style throughout.
            CheckBrowser(browser, out _AdjacentSelector);
        }

        #region Style
        // do not make any assumptions about previously created styles
        // always create new style elements for each item in the report

        private void Property(string name, string value)
        {
            Write(name + ": " + value + ";");
        }

        /// <summary>
        /// Opens a rule block; each call must be matched by a later StyleEnd with Property calls in
        /// between, or the stylesheet's braces go out of balance.
        /// </summary>
        private void StyleBeg(string pattern)
        {
            Write(pattern + " {");
        }

        private void StyleEnd()
        {
            Write("}");
        }
        #endregion

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        private void Write(string s)
        {
            _Http.Write(s);
        }

        #region Layout
        /// <summary>
        /// Gives each row the layout's class name plus "-r" and its zero-based index, so row 2 of
        /// layout class "rep" becomes "rep-r2"; the row then extends that name per column.
        /// </summary>
        private void WriteLayout(LayoutProperties layout, ReportContext context, string reportClassName)
        {
            // rows
            for (var indexRow = 0; indexRow < layout.Rows.Count; indexRow++)
            {
                WriteLayoutRow(layout.Rows[indexRow], context, reportClassName + "-r" + indexRow);
            }
        }

        /// <summary>
        /// A rule for the column's own class is written only when at least one of the four sizing
        /// or alignment scripts is present, so a column with none produces no empty block. Height
        /// and width are evaluated in the report context and suffixed with em, so a width script
        /// yielding 10 gives "width: 10em;". A nested element is styled under the class plus "-r"
        /// (e.g. "rep-r0-c1-r"), and the URL is used only when there is no nested element.
        /// </summary>
        private void WriteLayoutColumn(Layout.ColumnProperties column, ReportContext context, string reportClassName)
        {
            if (column.Height != null || column.Width != null || column.Alignment != null || column.VerticalAlignment != null)
            {
                StyleBeg("." + reportClassName);
                if (column.Height != null)
                {
                    Property("height", ScriptInterpreter.Evaluate(column.Height, context).AsString() + "em");
                }
                if (column.Width != null)
                {
                    Property("width", ScriptInterpreter.Evaluate(column.Width, context).AsString() + "em");
                }
                if (column.Alignment != null)
                {
                    Property("text-align", ScriptInterpreter.Evaluate(column.Alignment, context).AsString());
                }
                if (column.VerticalAlignment != null)
                {
                    Property("vertical-align", ScriptInterpreter.Evaluate(column.VerticalAlignment, context).AsString());
                }
                StyleEnd();
            }
            if (column.Report != null)
            {
                WriteReportElement(column.Report, context, reportClassName + "-r");
            }
            else if (column.Url != null)
            {
                WriteSubReport(ScriptInterpreter.Evaluate(column.Url, context).AsString(), context);
            }
        }

        /// <summary>
        /// Appends "-c" and the column index, so column 1 of "rep-r0" is styled as ".rep-r0-c1".
        /// </summary>
        private void WriteLayoutRow(Layout.RowProperties row, ReportContext context, string reportClassName)
        {
            for (var indexColumn = 0; indexColumn < row.Columns.Count; indexColumn++)
            {
                WriteLayoutColumn(row.Columns[indexColumn], context, reportClassName + "-c" + indexColumn);
            }
        }
        #endregion

        #region Report
        /// <summary>
        /// Builds the report's table rules in a fixed sequence. It picks and orders groups, counts
        /// indent gutter cells, collects displayed columns and their order, and detects a collapsed
        /// aggregate group. It then writes data-row (tr.d), header-row (tr.c) and footer-row (tr.f)
        /// cell rules, and finally nested group header and footer styles. The positions computed in
        /// the early steps feed every positional selector later, so the steps depend on this order.
        /// </summary>
        protected override void WriteReport(ReportProperties report, ReportContext context, string reportClassName)
        {
            var displayColumns = new List<string>(); // list of column names to display that are not macro columns
            var allColumns = new List<string>(); // list of all column names to display
            var columnOrders = new Dictionary<string, int>(); // use to consider element property order attribute for sorting
            var columnDefaultOrders = new Dictionary<string, int>(); // use to consider elements order in XML for sorting
            var groups = new List<GroupProperties>(); // list of regular (not macro) groups to display

            #region order groups
            // With AutoGroup, only groups named in the context's Group script are used, in that
            // script's order. Each name matches case-insensitively the first group with that name,
            // and a name repeated in the list adds its group only once. With AutoGroup set but a
            // null Group entry, no groups are used.
            if (report.AutoGroup && context["Group"] != null)
            {
                foreach (string group in (List<string>) ScriptInterpreter.Evaluate((Script) context["Group"], context).AsType(typeof(List<string>)))
                {
                    foreach (GroupProperties element in report.Groups)
                    {
                        if (element.Name.Equals(group, StringComparison.OrdinalIgnoreCase))
                        {
                            if (groups.Contains(element))
                            {
                                break;
                            }
                            groups.Add(element);
                            break;
                        }
                    }
                }
            }
            else if (!report.AutoGroup)
            {
                // Without AutoGroup every group is used, sorted by Order; List.Sort is not stable,
                // so groups with equal Order may not keep their document order.
                groups = new List<GroupProperties>(report.Groups);
                groups.Sort((groupA, groupB) => groupA.Order.CompareTo(groupB.Order));
            }
            #endregion

            #region check indent
            // Each group whose Indent is unset or true adds one leading gutter cell; e.g. three
            // groups with Indent null, false and true give indent 2.
            var indent = 0;
            for (var i = 0; i < groups.Count; i++)
            {
                indent += (groups[i].Indent ?? true) ? 1 : 0;
            }
            #endregion

            #region get column and partial report data
            // Maps each column name to the first evaluated column seen with that name across all
            // data sets; later same-named columns still get their nested styles written but do not
            // replace that entry.
            var columns = new Dictionary<string, ColumnProperties.EvaluatedColumnProperties>();
            for (var reportIndex = 0; reportIndex < report.DataSets.Count; reportIndex++)
            {
                foreach (ColumnProperties column in report.DataSets[reportIndex].Columns)
                {
                    var evaluatedColumn = column.Evaluate(context);
                    // Nested styles for a column's cells are written before this report's own
                    // rules. The suffix uses the number of distinct columns collected so far and
                    // the data set index, so the first column of data set 0 gets "-d0-0".
                    if (evaluatedColumn.Report != null)
                    {
                        WriteReportElement(evaluatedColumn.Report, context, reportClassName + "-d" + allColumns.Count + "-" + reportIndex);
                    }
                    else if (evaluatedColumn.Url != null)
                    {
                        WriteSubReport(evaluatedColumn.Url.Execute<string>((IScriptClosureParameters) context.Parameters), context);
                    }

                    // A title's nested element or URL is styled the same way, under "-c" plus the
                    // distinct-column count.
                    if (evaluatedColumn.Title != null && evaluatedColumn.Title.Report != null)
                    {
                        WriteReportElement(evaluatedColumn.Title.Report, context, reportClassName + "-c" + allColumns.Count);
                    }
                    else if (evaluatedColumn.Title != null && evaluatedColumn.Title.Url != null)
                    {
                        WriteSubReport(evaluatedColumn.Title.Url.Execute<string>((IScriptClosureParameters) context.Parameters), context);
                    }

                    // Order and default order are recorded only on a name's first appearance; the
                    // default order is the one-based position of that appearance and breaks ties
                    // in the column sort.
                    if (!allColumns.Contains(evaluatedColumn.Name))
                    {
                        allColumns.Add(evaluatedColumn.Name);
                        columns[evaluatedColumn.Name] = evaluatedColumn;
                        columnOrders[evaluatedColumn.Name] = evaluatedColumn.Order;
                        columnDefaultOrders[evaluatedColumn.Name] = allColumns.Count;
                    }
                    // A name is displayed if any of its same-named occurrences has Display set.
                    if (!displayColumns.Contains(evaluatedColumn.Name) && evaluatedColumn.Display)
                    {
                        displayColumns.Add(evaluatedColumn.Name);
                    }
                }
            }
            #endregion

            #region remove invisible reports
            // Columns never displayed are dropped, so they get no cell rules and take no position
            // in the adjacent selector chains.
            var removeColumnNames = allColumns.FindAll(columnName => !displayColumns.Contains(columnName));
            foreach (string removeColumnName in removeColumnNames)
            {
                allColumns.Remove(removeColumnName);
            }
            #endregion

            #region ignore last group if report is aggregate
            GroupProperties aggregateGroup = null; // determine if last group has totals
            // An aggregate report collapses its last group into the row's cells only when every
            // displayed column defines a Total. A single column without a Total clears
            // aggregateGroup, and the report is then styled as if it were not aggregate.
            if (report.Aggregate)
            {
                if (groups.Count > 0)
                {
                    aggregateGroup = groups[groups.Count - 1];
                }
                foreach (var columnName in allColumns)
                {
                    if (columns.ContainsKey(columnName) && columns[columnName].Total == null)
                    {
                        aggregateGroup = null;
                    }
                }
            }
            #endregion

            var colspan = 0;
            // The collapsed group's own gutter is taken back out of indent, and colspan becomes
            // the number of cells the group occupies: one per detail column, or 1 with no detail.
            // E.g. indent 2 with an indented aggregate group of three detail columns gives indent
            // 1 and colspan 3.
            if (aggregateGroup != null)
            {
                if (aggregateGroup.Indent ?? true)
                {
                    indent--;
                }
                if (aggregateGroup.Detail != null)
                {
                    colspan += aggregateGroup.Detail.Columns.Count;
                }
                else
                {
                    colspan = 1;
                }
            }

            #region sort columns
            // Sorts by Order, then by first appearance; default orders are unique, so distinct
            // names never compare equal and the result does not depend on sort stability.
            allColumns.Sort(
                delegate(string columnNameA, string columnNameB)
                {
                    if (columnOrders[columnNameA] == columnOrders[columnNameB])
                    {
                        return columnDefaultOrders[columnNameA].CompareTo(columnDefaultOrders[columnNameB]);
                    }
                    return columnOrders[columnNameA].CompareTo(columnOrders[columnNameB]);
                } 
            );
            #endregion

            string selector;

            #region write data cell style
            // In adjacent mode the selector starts at the first cell and each " + td" steps one
            // cell right; e.g. indent 2 gives "table.rep tr.d td:first-child + td + td", the first
            // cell after the gutter. Otherwise it ends with "td." and each rule appends a class
            // name.
            selector = "table." + reportClassName + " tr.d td" + (_AdjacentSelector ? ":first-child" : ".");
            if (_AdjacentSelector)
            {
                for (var i = 0; i < indent; i++)
                {
                    selector += " + td";
                }
            }
            #region spanned group gutter style
            if (aggregateGroup != null)
            {
                if (aggregateGroup.Detail == null)
                {
                    // A group without detail occupies one cell, addressed by the CollapsedGroup
                    // class or by position, and its width comes from the group header's Width
                    // closure in em.
                    StyleBeg(selector + (_AdjacentSelector ? "" : "CollapsedGroup"));
                    if (aggregateGroup.Header != null && aggregateGroup.Header.Width != null)
                    {
                        Property("width", aggregateGroup.Header.Width.Execute<string>((IScriptClosureParameters) context.Parameters) + "em");
                    }
                    StyleEnd();
                    // Each styled cell advances the positional chain by one so the next rule
                    // addresses the next cell; class mode needs no advance.
                    if (_AdjacentSelector)
                    {
                        selector += " + td";
                    }
                }
                else
                {
                    // With detail columns, the group occupies one cell per detail column, each
                    // styled in order before the report's data columns.
                    for (var detailColumnIndex = 0; detailColumnIndex < aggregateGroup.Detail.Columns.Count; detailColumnIndex++)
                    {
                        var detailColumn = aggregateGroup.Detail.Columns[detailColumnIndex];
                        StyleBeg(selector + (_AdjacentSelector ? "" : detailColumn.Name));
                        if (detailColumn.Width.HasValue)
                        {
                            Property("width", detailColumn.Width + "em");
                        }
                        Property("text-align", detailColumn.Alignment ?? "left");
                        StyleEnd();
                        if (_AdjacentSelector)
                        {
                            selector += " + td";
                        }
                    }
                }
            }
            #endregion
            #region data cell style
            // Data column rules follow the gutter and group cells in sorted order; text-align
            // falls back to left when the column has no Alignment.
            foreach (var columnName in allColumns)
            {
                StyleBeg(selector + (_AdjacentSelector ? "" : columnName));
                if (columns[columnName].Width.HasValue)
                {
                    Property("width", columns[columnName].Width + "em");
                }
                Property("text-align", columns[columnName].Alignment ?? "left");
                StyleEnd();
                if (_AdjacentSelector)
                {
                    selector += " + td";
                }
            }
            #endregion
            #endregion

            #region write header cell style
            // Header rules mirror the data cell rules for tr.c rows but target the div inside each
            // cell. Their text-align is set only when a title exists and is taken from the title.
            selector = "table." + reportClassName + " tr.c td" + (_AdjacentSelector ? ":first-child" : ".");
            if (_AdjacentSelector)
            {
                for (var i = 0; i < indent; i++)
                {
                    selector += " + td";
                }
            }
            #region spanned group gutter style
            if (aggregateGroup != null)
            {
                if (aggregateGroup.Detail == null)
                {
                    StyleBeg(selector + (_AdjacentSelector ? "" : "CollapsedGroup") + " div");
                    if (aggregateGroup.Header != null && aggregateGroup.Header.Width != null)
                    {
                        Property("width", aggregateGroup.Header.Width.Execute<string>((IScriptClosureParameters) context.Parameters) + "em");
                    }
                    StyleEnd();
                    if (_AdjacentSelector)
                    {
                        selector += " + td";
                    }
                }
                else
                {
                    for (var detailColumnIndex = 0; detailColumnIndex < aggregateGroup.Detail.Columns.Count; detailColumnIndex++)
                    {
                        var detailColumn = aggregateGroup.Detail.Columns[detailColumnIndex];
                        StyleBeg(selector + (_AdjacentSelector ? "" : detailColumn.Name) + " div");
                        if (detailColumn.Width != null)
                        {
                            Property("width", detailColumn.Width + "em");
                        }
                        if (detailColumn.Title != null)
                        {
                            Property("text-align", detailColumn.Title.Alignment ?? "left");
                        }
                        StyleEnd();
                        if (_AdjacentSelector)
                        {
                            selector += " + td";
                        }
                    }
                }
            }
            #endregion
            #region header cell style
            foreach (var columnName in allColumns)
            {
                StyleBeg(selector + (_AdjacentSelector ? "" : columnName) + " div");
                if (columns[columnName].Width != null)
                {
                    Property("width", columns[columnName].Width + "em");
                }
                if (columns[columnName].Title != null)
                {
                    Property("text-align", columns[columnName].Title.Alignment ?? "left");
                }
                StyleEnd();
                if (_AdjacentSelector)
                {
                    selector += " + td";
                }
            }
            #endregion
            #endregion

            #region write footer cell style

            // Without a collapsed group, the first sorted column with a Total marks where totals
            // start; with one, totals start after its colspan cells. -1 means no column has a
            // total, and no footer rules are written.
            var totalTableIndex = -1; // determine indes of totaling table columns
            if (aggregateGroup == null)
            {
                foreach (var columnName in allColumns)
                {
                    if (columns[columnName].Total != null)
                    {
                        totalTableIndex = allColumns.IndexOf(columnName);
                        break;
                    }
                    if (totalTableIndex != -1)
                    {
                        break;
                    }
                }
            }
            else
            {
                totalTableIndex = colspan;
            }

            if (totalTableIndex != -1)
            {
                // One pass is made per possible width of the footer's leading cell, from
                // totalTableIndex to totalTableIndex plus indent. Each pass matches a cell whose
                // colspan attribute equals the pass value and steps right from it. E.g.
                // totalTableIndex 2 and indent 1 give passes for colspan 2 and 3.
                for (var tableColumn = totalTableIndex; tableColumn <= indent + totalTableIndex; tableColumn++)
                {
                    selector = "table." + reportClassName + " tr.f td" + (_AdjacentSelector ? "[colspan=\"" + tableColumn + "\"]" : ".");
                    if (_AdjacentSelector && totalTableIndex != 0)
                    {
                        selector += " + td";
                    }

                    // With a collapsed group the index starts at 0, so every displayed column is
                    // walked; otherwise it starts at the first totalled column. The chain advances
                    // for every column, totalled or not, so positions stay aligned with the cells.
                    for (var footerColumnIndex = totalTableIndex + (aggregateGroup != null ? -colspan : 0); footerColumnIndex < allColumns.Count; footerColumnIndex++)
                    {
                        if (columns[allColumns[footerColumnIndex]].Total != null)
                        {
                            StyleBeg(selector + (_AdjacentSelector ? "" : allColumns[footerColumnIndex]));
                            if (columns[allColumns[footerColumnIndex]].Width != null)
                            {
                                Property("width", columns[allColumns[footerColumnIndex]].Width + "em");
                            }
                            if (columns[allColumns[footerColumnIndex]].Total.Alignment != null)
                            {
                                Property("text-align", columns[allColumns[footerColumnIndex]].Total.Alignment);
                            }
                            else
                            {
                                Property("text-align", columns[allColumns[footerColumnIndex]].Alignment ?? "left");
                            }
                            StyleEnd();
                            // Nested total styles are written right after the cell rule, under
                            // "-t" plus the column's sorted index.
                            if (columns[allColumns[footerColumnIndex]].Total.Report != null)
                            {
                                WriteReportElement(columns[allColumns[footerColumnIndex]].Total.Report, context, reportClassName + "-t" + footerColumnIndex);
                            }
                            else if (columns[allColumns[footerColumnIndex]].Total.Url != null)
                            {
                                WriteSubReport(columns[allColumns[footerColumnIndex]].Total.Url.Execute<string>((IScriptClosureParameters) context.Parameters), context);
                            }
                        }
                        if (_AdjacentSelector)
                        {
                            selector += " + td";
                        }
                    }
                }
            }
            #endregion

            #region write group styles
            // Header and footer nested styles are written for every group except a collapsed
            // aggregate group, which is the last one; suffixes are "-h" or "-f" plus the group
            // index.
            for (var groupIndex = 0; groupIndex < groups.Count + (aggregateGroup != null ? -1 : 0); groupIndex++)
            {
                if (groups[groupIndex].Header != null)
                {
                    if (groups[groupIndex].Header.Report != null)
                    {
                        WriteReportElement(groups[groupIndex].Header.Report, context, reportClassName + "-h" + groupIndex);
                    }
                    else if (groups[groupIndex].Header.Url != null)
                    {
                        WriteSubReport(groups[groupIndex].Header.Url.Execute<string>((IScriptClosureParameters) context.Parameters), context);
                    }
                }
                if (groups[groupIndex].Footer != null)
                {
                    if (groups[groupIndex].Footer.Report != null)
                    {
                        WriteReportElement(groups[groupIndex].Footer.Report, context, reportClassName + "-f" + groupIndex);
                    }
                    else if (groups[groupIndex].Footer.Url != null)
                    {
                        WriteSubReport(groups[groupIndex].Footer.Url.Execute<string>((IScriptClosureParameters) context.Parameters), context);
                    }
                }
            }
            // A collapsed group without detail has its nested header styled under "-h-d"; a nested
            // element takes precedence over a URL.
            if (aggregateGroup != null && aggregateGroup.Detail == null && aggregateGroup.Header != null)
            {
                if (aggregateGroup.Header.Report != null)
                {
                    WriteReportElement(aggregateGroup.Header.Report, context, reportClassName + "-h-d");
                    return;
                }
                if (aggregateGroup.Header.Url != null)
                {
                    WriteSubReport(aggregateGroup.Header.Url.Execute<string>((IScriptClosureParameters) context.Parameters), context);
                    return;
                }
            }
            #endregion
        }
        #endregion

        public void WriteReportElement(ReportElementProperties reportElement, ReportContext context, string reportClassName)
        {
            // Only an element whose runtime type is exactly ReportProperties takes the report
            // path; every other element is cast to LayoutProperties, and the cast throws for any
            // type that is not one.
            if (reportElement.GetType() == typeof(ReportProperties))
            {
                WriteReport((ReportProperties) reportElement, context, reportClassName);
                return;
            }
            WriteLayout((LayoutProperties) reportElement, context, reportClassName);
        }

        public void WriteSubReport(string url, ITemplateContext context)
        {
            // Every ".html" in the URL is replaced by ".css", e.g. "sales.html" becomes
            // "sales.css"; the executed template's Http text is then appended unchanged to this
            // stylesheet.
            _Http.Write(TemplateInterpreter.ExecuteUrl<RootTemplateProperties>(url.Replace(".html", ".css"), context).Http);
        }
    }
}
