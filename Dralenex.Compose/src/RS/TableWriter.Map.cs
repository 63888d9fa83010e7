/*
 * Renders a report as an HTML map page. WriteReport queries and loads the report data, registers
 * scripts and stylesheets, then writes a wrapper holding the header, the map list and the footer,
 * in that order. The header and footer each call WriteCriteria with their own location name, so
 * each shows the parameters placed there, with values taken from fixed settings or the request
 * query string. WriteMap walks the report cursor once and writes one list item per row that has
 * coordinates, with an optional link, a label and a formatted value. The two FormatValue overloads
 * turn cell values into display text, and WriteMap uses the one that takes a format string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Forms;
using Dralenex;
using DralenexSystem = Dralenex.System;
using Dralenex.Compose.RS.Report;

namespace Dralenex.Compose.RS
{
    public sealed partial class TableWriter
    {
        /// <summary>
        /// Stateless group of rendering routines; every call gets the writer, the report and the
        /// context as arguments.
        /// </summary>
        internal static class Map
        {
            #region Public methods

            /// <summary>
            /// dataType is not used; formatting is left entirely to ScriptValue.
            /// </summary>
            private static string FormatValue(DralenexSystem.DataType dataType, object value, string format)
            {
                // What a null or empty format produces is left to ScriptValue.Format.
                return new DralenexSystem.ScriptValue(value).Format(format);
            }

            /// <summary>
            /// Numbers are rounded to decimalPlaces, which defaults to 0. Format "#" puts negatives
            /// in parentheses, for example -1234.5 with 0 places gives "(1,234)". Format "%"
            /// multiplies by 100 first, so 0.125 with 1 place gives "12.5%".
            /// </summary>
            private static string FormatValue(DralenexSystem.DataType dataType, object value, string numberFormat, int? decimalPlaces)
            {
                // Collects the output; a branch that appends nothing leaves it empty, and an empty
                // result is returned as "".
                StringBuilder value2 = new StringBuilder();

                // An empty string counts as null, so an empty number shows "-" and an empty date
                // or boolean shows nothing.
                if (value is string && string.IsNullOrEmpty((string)value))
                    value = null;

                if (dataType == DralenexSystem.DataType.Number)
                {
                    if (value == null)
                        value2.Append("-");

                    else if (value is decimal || value is int)
                    {
                        // An int is converted to decimal so both types share one rounding and
                        // formatting path; other numeric types such as double take the plain
                        // ToString branch below.
                        if (!(value is decimal))
                            value = Convert.ToDecimal(value);

                        // The sign is captured before "#" negates the value, so the closing
                        // parenthesis can still be added at the end.
                        bool negative = (decimal)value < 0;

                        if (numberFormat == "#")
                        {
                            if (negative)
                            {
                                value2.Append("(");
                                value = ((decimal)value) * -1;
                            }
                        }

                        // Scaling happens before rounding, so decimalPlaces counts digits of the
                        // percentage and not of the raw fraction.
                        if (numberFormat == "%")
                            value = ((decimal)value) * 100;

                        // Math.Round on a decimal rounds half to even, so 2.5 with 0 places gives
                        // "2", and 1234.567 with 2 places gives 1234.57, written as "1,234.57" by
                        // pattern "#,##0.00"; Math.Round accepts only 0 to 28 places.
                        value2.Append(Math.Round((decimal)value, decimalPlaces ?? 0).ToString("#,##0" + ((decimalPlaces ?? 0) <= 0 ? "" : "." + new string('0', decimalPlaces ?? 0))));

                        if (numberFormat == "%")
                            value2.Append("%");

                        if (numberFormat == "#")
                        {
                            if (negative)
                                value2.Append(")");
                        }
                    }
                    else
                        value2.Append(value.ToString());
                }
                else if (dataType == DralenexSystem.DataType.Date)
                {
                    if (value != null)
                    {
                        // The cast requires a DateTime, and any other type throws
                        // InvalidCastException; "d" and "g" follow the current culture.
                        DateTime dt = (DateTime)value;
                        // Midnight values show as a short date only; any other time adds hours and
                        // minutes.
                        if (dt.TimeOfDay == TimeSpan.Zero)
                            value2.Append(((DateTime)value).ToString("d"));
                        else
                            value2.Append(((DateTime)value).ToString("g"));
                    }
                }
                else if (dataType == DralenexSystem.DataType.Boolean)
                {
                    // The value must be a bool, because the cast throws for any other type.
                    if (value != null)
                        value2.Append(((bool)value) ? "Y" : "N");
                }
                else if (value != null)
                    value2.Append(value);

                // Null dates, booleans and other empty values reach this point with nothing
                // appended.
                if (value2.Length > 0)
                    return value2.ToString();

                return "";
            }

            /// <summary>
            /// Writes the criteria for one location as a single encoded line. It writes nothing
            /// when no parameter is placed there, and shows "None" when every matching parameter is
            /// empty.
            /// </summary>
            public static void WriteCriteria(DralenexSystem.HttpHtmlWriter http, ReportProperties report, DralenexSystem.ITemplateContext context, string location)
            {
                // A report with no criteria gets no criteria line in the header or the footer.
                CriteriaProperties criteria = report.Criteria;
                if (criteria == null)
                    return;

                List<Report.Criteria.ParameterProperties> displayParameters = new List<Report.Criteria.ParameterProperties>();
                foreach (Report.Criteria.ParameterProperties parameter in criteria.Parameters)
                {
                    // A parameter with no Location of its own uses DefaultLocation, and the match
                    // against "Header" or "Footer" is an exact, case-sensitive string comparison.
                    if ((parameter.Location ?? criteria.DefaultLocation) == location)
                        displayParameters.Add(parameter);
                }

                // Returning here keeps an empty criteria div out of the page.
                if (displayParameters.Count == 0)
                    return;

                StringBuilder value = new StringBuilder();
                foreach (Report.Criteria.ParameterProperties parameter in displayParameters)
                {
                    // A fixed parameter Value takes priority over the request query string.
                    string parameterValue = parameter.Value ?? context.HttpContext.Request.QueryString[parameter.Name];
                    // Empty values are skipped, and the separator goes only between written
                    // entries, so two filled parameters give "Status = Open; Region = West".
                    if (!string.IsNullOrEmpty(parameterValue))
                    {
                        if (value.Length > 0)
                            value.Append("; ");
                        value.Append((parameter.Label ?? parameter.Name) + " = " + parameterValue);
                    }
                }
                if (value.Length == 0)
                    value.Append("None");

                // The label, the names and the query-string values are HTML-encoded together as
                // one string.
                http.Write("<div class=\"report-criteria\">" + DralenexSystem.HttpUtility.HtmlEncode((criteria.Label ?? "Criteria") + ": " + value.ToString()) + "</div>");
            }

            public static void WriteMap(DralenexSystem.HttpHtmlWriter http, ReportProperties report, DralenexSystem.ITemplateContext context)
            {
                // Both divs fill their container, and the markers are written as a plain list
                // whose items carry their data in attributes.
                http.Write("<div class=\"report-map\" style=\"width: 100%; height: 100%\">");
                http.Write("<div id=\"map\" style=\"width: 100%; height: 100%\">");

                http.Write("<ul>");

                // The check comes after the opening markup has been written, so that markup is
                // already out when the exception is thrown.
                if (report.Cursor.RowCount > 500)
                    throw new DralenexSystem.UserException("InvalidMap", "The data you requested to map contains too many points. Map are limited to 500 or fewer rows.");

                int labelColumn;
                if (report.MapLabelColumnName != null)
                    labelColumn = report.Cursor.Columns[report.MapLabelColumnName].Index;
                else
                {
                    // Without MapLabelColumnName, the label is the first displayed column in
                    // sorted order. It falls back to index 0 if none are displayed.
                    labelColumn = 0;
                    // The label falls to the first displayed column in the order Sort returns, not
                    // the first column in the cursor.
                    foreach (ReportColumn c in report.Cursor.Columns.Sort())
                    {
                        if (c.GetDisplay())
                        {
                            labelColumn = c.Index;
                            break;
                        }
                    }
                }

                // The value -1 means no value column and is checked before a value is written.
                int valueColumn = -1;
                if (report.MapValueColumnName != null)
                    valueColumn = report.Cursor.Columns[report.MapValueColumnName].Index;

                // The coordinate columns must be named exactly "Latitude" and "Longitude".
                if (!report.Cursor.Columns.Contains("Latitude") || !report.Cursor.Columns.Contains("Longitude"))
                    throw new DralenexSystem.UserException("InvalidMap", "The data you requested to map does not contain latitude/longitude columns.");
                int latitudeColumn = report.Cursor.Columns["Latitude"].Index;
                int longitudeColumn = report.Cursor.Columns["Longitude"].Index;

                // Resetting first makes the loop start at the first row whatever position the
                // cursor was left in.
                report.Cursor.Reset();
                while (report.Cursor.MoveNext())
                {
                    // Rows missing either coordinate are skipped without a marker.
                    if (report.Cursor[latitudeColumn] != null && report.Cursor[longitudeColumn] != null)
                    {
                        http.Write("<li");

                        // The link comes from the label column's settings and is evaluated against
                        // the current row, then prefixed with the application root for data-href.
                        DralenexSystem.ScriptClosure link = report.Cursor.Columns[labelColumn].GetLink(report.Cursor.GetDataSet(0));
                        if (link != null)
                            http.Write(" data-href=\"" + DralenexSystem.HttpUtility.HtmlEncode(DralenexSystem.Root.AppendPath(report.Cursor.Evaluate<string>(link))) + "\"");

                        // Coordinates are written through ToString without FormatValue, so they
                        // keep their raw form.
                        http.Write(" data-latitude=\"" + DralenexSystem.HttpUtility.HtmlEncode(report.Cursor[latitudeColumn].ToString()) + "\"");
                        http.Write(" data-longitude=\"" + DralenexSystem.HttpUtility.HtmlEncode(report.Cursor[longitudeColumn].ToString()) + "\"");
                        // Every marker gets the same icon path.
                        http.Write(" data-icon=\"" + DralenexSystem.Root.AppendPath("/images/government.png") + "\"");
                        http.Write(">");

                        // Convert.ToString turns a null label into an empty string.
                        http.Write(DralenexSystem.HttpUtility.HtmlEncode(Convert.ToString(report.Cursor[labelColumn])));
                        
                        if (valueColumn != -1)
                        {
                            // The title comes from the column named by MapValueColumnName, while
                            // the value is read through the resolved index.
                            http.Write(" (" + DralenexSystem.HttpUtility.HtmlEncode(report.Cursor.Columns[report.MapValueColumnName].GetTitle().Text) + " = ");
                            // The column's own data type and format string are handed to the
                            // three-argument FormatValue.
                            http.Write(DralenexSystem.HttpUtility.HtmlEncode(FormatValue(report.Cursor.Columns[valueColumn].GetDataType(), report.Cursor[valueColumn], report.Cursor.Columns[valueColumn].GetFormat())));
                            http.Write(")");
                        }
                    }
                }

                // Closes the list and then the two divs opened at the start of WriteMap.
                http.Write("</ul>");

                http.Write("</div>");
                http.Write("</div>");
            }

            public static void WriteReport(DralenexSystem.HttpHtmlWriter http, TableWriter compose, DralenexSystem.ITemplateContext context)
            {
                // The query and data load run before any markup is written, so a failure there
                // leaves no partial page.
                compose.Report.QueryData();
                compose.Report.LoadData();
                ReportProperties report = compose.Report;

                // These calls only register the resources with the writer, which decides where
                // they are placed in the page.
                http.AddScript("/yui/build/selector/selector-min.js");
                http.AddScript("/dralenex-compose-map.js");
                http.AddScript("/custom-compose.js");
                http.AddScript("http://maps.google.com/maps/api/js?sensor=false");
                http.AddLink("/dralenex-compose-map.css", "stylesheet", "text/css");
                // The YUI 2 layout also needs id "report" on the wrapper.
                http.AddLink("/custom-compose.css", "stylesheet", "text/css");            http.Write("<div" + (http.YuiVersion == 2 ? " id=\"report\"" : "") + " class=\"report\" style=\"width: 100%; height: 100%; overflow: hidden\">");
                // If WriteMap throws, the header is already written and the wrapper div and footer
                // are never written.
                WriteReportHeader(http, compose.Report, context);
                WriteMap(http, compose.Report, context);
                WriteReportFooter(http, compose.Report, context);
                http.Write("</div>");
                // The writer is stored on the TableWriter only after all output has been written.
                compose.Http = http;
            }

            public static void WriteReportFooter(DralenexSystem.HttpHtmlWriter http, ReportProperties report, DralenexSystem.ITemplateContext context)
            {
                http.Write("<div class=\"report-footer\" style=\"width: 100%; overflow: hidden\">");
                // Only the parameters placed at "Footer", directly or through DefaultLocation,
                // appear here.
                WriteCriteria(http, report, context, "Footer");
                http.Write("<table style=\"width: 100%\">");
                http.Write("<tr>");
                http.Write("<td class=\"report-version\" style=\"width: 100%\">");
                // The run time is the server's local time at rendering, in the "g" short date and
                // time form.
                http.Write("<span class=\"report-version\">Run: " + DralenexSystem.HttpUtility.HtmlEncode(DateTime.Now.ToString("g")) + "</span>");
                if (report.Version != null && report.Version.Label != null)
                    http.Write("<span class=\"report-version\">&nbsp;&nbsp;" + DralenexSystem.HttpUtility.HtmlEncode(report.Version.Label) + "</span>");
                // Neither the table cells nor the row is closed; the closing table tag ends them.
                http.Write("<td class=\"report-statistics\">");
                // With 12345 rows and 2.34 seconds this reads "12,345 rows in 2.3 seconds".
                http.Write("<span class=\"report-statistics\">" + report.RowsProcessed.ToString("#,##0") + " rows in " + report.ElapsedTime.TotalSeconds.ToString("0.0") + " seconds</span>");
                http.Write("</table>");
                http.Write("</div>");
            }

            public static void WriteReportHeader(DralenexSystem.HttpHtmlWriter http, ReportProperties report, DralenexSystem.ITemplateContext context)
            {
                http.Write("<div class=\"report-header\" style=\"width: 100%; overflow: hidden\">");
                // The title is HTML-encoded and shown after the fixed prefix "Map of ".
                http.Write("<div class=\"report-title\">Map of " + DralenexSystem.HttpUtility.HtmlEncode(report.Title) + "</div>");
                // Only the parameters placed at "Header" appear here.
                WriteCriteria(http, report, context, "Header");
                http.Write("</div>");
            }
            #endregion
        }
    }
}
