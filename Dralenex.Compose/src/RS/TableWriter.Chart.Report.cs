/*
 * Renders a chart report as nested HTML blocks: a docked container, a header, a scrolling body of
 * chart iframes and a footer. WriteReport first queries and loads the report data, then sorts the
 * cursor's columns into roles by their chart setting. Those roles decide the layout: one iframe
 * per distinct value of the first "Chart" column, otherwise one per Y column when a "Series"
 * column exists, otherwise a single iframe. Each iframe points back at the current request path
 * with a ".cht" resource extension. The header and footer writers are shared helpers that both
 * call WriteCriteria with their own section name.
 */
using System;
using System.Collections.Generic;

using Dralenex;
using Dralenex.System;

namespace Dralenex.Compose.RS
{
    partial class TableWriter
    {
        public static partial class Chart
        {
            /// <summary>
            /// Emits the whole chart page into http; the opening and closing div writes must stay
            /// paired because the header, body and footer are nested inside the compose-chart
            /// container.
            /// </summary>
            public static void WriteReport(HttpHtmlWriter http, TableWriter compose, ITemplateContext context)
            {
                ReportProperties report = compose.Report;

                // QueryData runs before LoadData so that the cursor read below holds the loaded
                // rows and columns.
                report.QueryData();
                report.LoadData();

                // Chart

                http.Write("<div id=\"" + http.NodeIndex.Add("-compose-chart", new string[] { "dock" }) + "\" class=\"compose-chart dock dock-fill\" style=\"overflow: hidden\">");

                // Header

                WriteReportHeader(http, compose.Report, context);

                // Body

                http.Write("<div class=\"dock-fill\" style=\"overflow: auto\">");

                // Only the first column marked for each of these three roles is kept; later
                // columns with the same marking are ignored.
                ReportColumn xColumn = null;
                ReportColumn seriesColumn = null;
                ReportColumn label = null;

                // Y columns can be many, while columns marked with any other value except "None"
                // become fallback candidates for the value axis.
                List<ReportColumn> yColumns = new List<ReportColumn>();
                List<ReportColumn> columns = new List<ReportColumn>();

                foreach (ReportColumn reportColumn in report.Cursor.Columns)
                {
                    // The chart setting is compared case-insensitively, so "chart", "Series" and
                    // "y" all match their branches.
                    string chart = reportColumn.GetChart();

                    if (String.Equals(chart, "Chart", StringComparison.OrdinalIgnoreCase))
                    {
                        if (xColumn == null)
                        {
                            xColumn = reportColumn;
                        }
                    }
                    else if (String.Equals(chart, "Series", StringComparison.OrdinalIgnoreCase))
                    {
                        if (seriesColumn == null)
                        {
                            seriesColumn = reportColumn;
                        }
                    }
                    else if (String.Equals(chart, "X", StringComparison.OrdinalIgnoreCase))
                    {
                        if (label == null)
                        {
                            label = reportColumn;
                        }
                    }
                    else if (String.Equals(chart, "Y", StringComparison.OrdinalIgnoreCase))
                    {
                        yColumns.Add(reportColumn);
                    }
                    else if (!String.Equals(chart, "None", StringComparison.OrdinalIgnoreCase))
                    {
                        columns.Add(reportColumn);
                    }
                }

                // With no explicit Y column, only the first Number-typed candidate is promoted, so
                // the fallback always yields zero or one value column.
                if (yColumns.Count == 0)
                {
                    foreach (ReportColumn reportColumn in columns)
                    {
                        if (reportColumn.GetDataType() == DataType.Number)
                        {
                            yColumns.Add(reportColumn);
                            break;
                        }
                    }
                }

                // A "Chart" column splits the report into one chart per distinct value found in
                // that column across all rows.
                if (xColumn != null)
                {
                    HashSet<ScriptValue> seriesKeys = new HashSet<ScriptValue>();

                    // Reset rewinds the cursor so the MoveNext loop reads every row from the
                    // start.
                    report.Cursor.Reset();
                    while (report.Cursor.MoveNext())
                    {
                        // The HashSet drops duplicate values, for example rows holding A, B, A
                        // give two charts.
                        seriesKeys.Add(new ScriptValue(report.Cursor[xColumn.Index]));
                    }

                    ScriptValue[] seriesKeyArray = new ScriptValue[seriesKeys.Count];
                    seriesKeys.CopyTo(seriesKeyArray);
                    // Sorting gives the iframes a stable order by value instead of the set's
                    // enumeration order.
                    Array.Sort(seriesKeyArray);

                    foreach (ScriptValue seriesKey in seriesKeyArray)
                    {
                        // Each iframe reuses the current path and query with the ".cht" extension,
                        // and the quoted value in the Chart parameter selects which slice the
                        // chart request draws.
                        Url imageUrl = new Url(context.HttpContext.Request.Url.PathAndQuery);
                        imageUrl.ResourceExtension = ".cht";
                        imageUrl.QueryString["Chart"] = seriesKey.Quote();

                        // The CSS class comes from the lowercased chart type, with "Line" used
                        // when none is set, so a ChartType of "Bar" gives
                        // "compose-chart-bar-chart".
                        http.Write("<div><iframe class=\"compose-chart-" + (report.ChartType ?? "Line").ToLower() + "-chart\" src=\"" + imageUrl.ToString(false, true, true) + "\" scrolling=\"no\" frameborder=\"0\" marginheight=\"0\" marginwidth=\"0\"></iframe></div>");
                    }
                }
                else if (seriesColumn != null)
                {
                    // In this branch each Y column gets its own chart, and the chart is identified
                    // by the column name rather than by a data value.
                    foreach (ReportColumn yColumn in yColumns)
                    {
                        Url imageUrl = new Url(context.HttpContext.Request.Url.PathAndQuery);
                        imageUrl.ResourceExtension = ".cht";
                        imageUrl.QueryString["Chart"] = yColumn.Name;

                        http.Write("<div><iframe class=\"compose-chart-" + (report.ChartType ?? "Line").ToLower() + "-chart\" src=\"" + imageUrl.ToString(false, true, true) + "\" scrolling=\"no\" frameborder=\"0\" marginheight=\"0\" marginwidth=\"0\"></iframe></div>");
                    }
                }
                else
                {
                    // Single Chart

                    Url imageUrl = new Url(context.HttpContext.Request.Url.PathAndQuery);
                    // Without a Chart parameter the request covers the whole report in one chart.
                    imageUrl.ResourceExtension = ".cht";

                    http.Write("<div><iframe class=\"compose-chart-" + (report.ChartType ?? "Line").ToLower() + "-chart\" src=\"" + imageUrl.ToString(false, true, true) + "\" scrolling=\"no\" frameborder=\"0\" marginheight=\"0\" marginwidth=\"0\"></iframe></div>");
                }

                http.Write("</div>"); // .dock-fill

                // Footer

                WriteReportFooter(http, compose.Report, context);

                http.Write("</div>"); // .compose-chart

                compose.Http = http;
            }

            /// <summary>
            /// A null Footer setting counts as shown; only an explicit false hides the footer with
            /// display: none, and the footer is still written to the page.
            /// </summary>
            public static void WriteReportFooter(HttpHtmlWriter http, ReportProperties report, ITemplateContext context)
            {
                http.Write("<div id=\"-compose-chart-footer\" class=\"compose-chart-footer dock-bottom\" style=\"overflow: hidden"
                    + ((report.Footer ?? true) ? "" : "; display: none") + "\">");

                WriteCriteria(http, report, context, "Footer");

                http.Write("<div class=\"compose-chart-version\" style=\"width: 100%\">");
                // The run stamp uses the server's local clock and the "g" short date-time pattern
                // of the current culture, HTML-encoded.
                http.Write("<span class=\"compose-chart-version\">Run: " + HttpUtility.HtmlEncode(DateTime.Now.ToString("g")) + "</span>");
                // The version span is added only when both the version and its label are present.
                if (report.Version != null && report.Version.Label != null)
                {
                    http.Write("<span class=\"compose-chart-version\">&nbsp;&nbsp;" + HttpUtility.HtmlEncode(report.Version.Label) + "</span>");
                }
                http.Write("</div>"); // .compose-chart-version

                http.Write("</div>"); // .compose-chart-footer
            }

            /// <summary>
            /// Like the footer, the header is hidden only when Header is explicitly false.
            /// </summary>
            public static void WriteReportHeader(HttpHtmlWriter http, ReportProperties report, ITemplateContext context)
            {
                http.Write("<div id=\"-compose-chart-header\" class=\"compose-chart-header dock-top\" style=\"overflow: hidden"
                    + ((report.Header ?? true) ? "" : "; display: none") + "\">");

                // When the report has no title, the writer's Description is used instead, and
                // either value is HTML-encoded.
                http.Write("<div class=\"compose-chart-title\">" + HttpUtility.HtmlEncode(report.Title ?? http.Description) + "</div>");

                WriteCriteria(http, report, context, "Header");

                http.Write("</div>"); // .compose-chart-header
            }
        }
    }
}
