/*
 * Writes a report as comma-separated text to an HTTP text writer. WriteReport queries and loads
 * the report data and builds the list of plain columns. It then writes an optional criteria line,
 * a header line and one line per cursor record. In both the header and each row, the detail
 * columns of groups come first and are picked by the same test, so each value lines up with its
 * heading. Every name and value passes through __Encode, which adds CSV quoting only when a field
 * needs it.
 */
using System;
using System.Text;

namespace Dralenex.Compose.RS
{
    /// <summary>
    /// Helper class that exposes methods to write the report in various formats.
    /// </summary>
    public sealed partial class TableWriter
    {
        /// <summary>
        /// Exposes methods to write the report in API.CSV format.
        /// </summary>
        public static class Csv
        {
            #region Methods
            /// <summary>
            /// Turns a cell value into a field. Null becomes an empty field, and a DateTime whose
            /// time of day is exactly midnight is written as its short date with no time part.
            /// Anything else uses ToString.
            /// </summary>
            static string __Encode(object o)
            {
                if (o == null)
                    return __Encode("");
                if (o is DateTime)
                {
                    var dt = (DateTime)o;
                    if (dt.TimeOfDay == TimeSpan.Zero)
                        return __Encode(((DateTime)o).ToShortDateString());
                }
                return __Encode(o.ToString());
            }
            static string __Encode(string s)
            {
                // Quotes the field when it has leading or trailing whitespace (Trim then changes
                // its length) or holds a comma, quote or line break, and doubles each inner quote;
                // for example say "hi" becomes "say ""hi""". Any other string passes through
                // unchanged.
                if (s.Trim().Length != s.Length || s.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) != -1)
                    return "\"" + s.Replace("\"", "\"\"") + "\"";
                return s;
            }
            /// <summary>
            /// Writes the specified criteria/values as the first line.
            /// </summary>
            public static void WriteCriteria(System.HttpTextWriter http, RS.Report.CriteriaProperties criteria, global::System.Collections.Specialized.NameValueCollection queryString)
            {
                // Nothing is written when there is no criteria, when CsvInclude is false or unset,
                // or when there are no parameters.
                if (criteria == null) return;
                if (criteria.CsvInclude != true) return;
                var parameters = new global::System.Collections.Generic.List<RS.Report.Criteria.ParameterProperties>();
                foreach (var parameter in criteria.Parameters) parameters.Add(parameter);
                if (parameters.Count == 0) return;
                var s = new StringBuilder();
                foreach (var parameter in parameters)
                {
                    // A parameter's own value wins; otherwise the request query string value of
                    // the same name is used, and empty or missing results are skipped.
                    var v = parameter.Value ?? queryString[parameter.Name];
                    if (!string.IsNullOrEmpty(v))
                    {
                        if (s.Length > 0) s.Append("; ");
                        s.Append((parameter.Label ?? parameter.Name) + " = " + v);
                    }
                }
                // When parameters exist but all are empty, the line reads #Criteria: None.
                if (s.Length == 0) s.Append("None");
                // The line starts with # and uses the criteria label, or Criteria when there is
                // none, and each parameter its label or name, e.g. #Criteria: Region = West; Size
                // = 3.
                http.Write("#" + (criteria.Label ?? "Criteria") + ": " + s.ToString());
                http.HardNewLine();
            }
            /// <summary>
            /// Writes API.CSV format.
            /// </summary>
            public static void WriteReport(System.HttpTextWriter http, TableWriter compose, System.ITemplateContext context)
            {
                // Data must be queried and loaded before the cursors and columns below are read.
                compose.Report.QueryData();
                compose.Report.LoadData();
                var rp = compose.Report;
                var rcs = new global::System.Collections.Generic.List<ReportColumn>();
                // Columns of groups without a detail come first, each mapped to the report
                // cursor's column of the same name; the Contains check keeps each column once.
                foreach (var gp in rp.Groups)
                    if (gp.Detail == null)
                        foreach (var rc in gp.Cursor.Columns)
                        {
                            var rc2 = rp.Cursor.Columns[rc.Name];
                            if (!rcs.Contains(rc2)) rcs.Add(rc2);
                        }
                // After those come all displayed columns, in sorted order, that are not already
                // listed.
                foreach (var rc in rp.Cursor.Columns.Sort())
                    if (rc.GetDisplay() && !rcs.Contains(rc)) rcs.Add(rc);
                var sb = new StringBuilder();
                foreach (var gp in rp.Groups)
                    if (gp.Detail != null)
                        foreach (var dc in gp.Detail.Columns)
                            if (dc.Value != null || rp.Cursor.Columns.Contains(dc.Name))
                            {
                                if (sb.Length > 0) sb.Append(",");
                                // Placeholders are rewritten after encoding: $GroupCode is dropped
                                // and $GroupTitle becomes _Title, so Region$GroupTitle is headed
                                // Region_Title.
                                sb.Append(__Encode(dc.Name)
                                    .Replace("$GroupCode", "").Replace("$GroupTitle", "_Title"));
                            }
                for (var i = 0; i < rcs.Count; i++)
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append(__Encode(rcs[i].Name)
                        .Replace("$GroupCode", "").Replace("$GroupTitle", "_Title"));
                }
                // The criteria line, when written, precedes the header.
                WriteCriteria(http, compose.Report.Criteria, context.HttpContext.Request.QueryString);
                http.Write(sb.ToString());
                http.HardNewLine();
                // Reset rewinds the cursor so that every record is written, starting from the
                // first.
                rp.Cursor.Reset();
                while (rp.Cursor.MoveNext())
                {
                    sb = new StringBuilder();
                    foreach (var gp in rp.Groups)
                        if (gp.Detail != null)
                            foreach (var dc in gp.Detail.Columns)
                                if (dc.Value != null)
                                {
                                    if (sb.Length > 0) sb.Append(",");
                                    // A detail column with a Value expression is evaluated on its
                                    // group's cursor; otherwise the report cursor column of the
                                    // same name is read.
                                    sb.Append(__Encode(gp.Cursor.Evaluate<object>(dc.Value)));
                                }
                                else if (rp.Cursor.Columns.Contains(dc.Name))
                                {
                                    if (sb.Length > 0) sb.Append(",");
                                    sb.Append(__Encode(rp.Cursor[rp.Cursor.Columns.IndexOf(dc.Name)]));
                                }
                    for (var i = 0; i < rcs.Count; i++)
                    {
                        if (sb.Length > 0) sb.Append(",");
                        // Plain columns are read from the report cursor by each column's Index, in
                        // the header's order.
                        sb.Append(__Encode(rp.Cursor[rcs[i].Index]));
                    }
                    http.Write(sb.ToString());
                    http.HardNewLine();
                }
                compose.Http = http;
            }
            #endregion
        }
    }
}
