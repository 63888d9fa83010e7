/*
 * Renders report columns as HTML fragments. Each handler implements IHtmlColumn, which supplies a
 * title, a header cell, a detail cell and a footer cell. HtmlMarginColumn draws group header and
 * footer text from the group's settings, evaluated on the group cursor. HtmlDataColumn formats row
 * values and totals from its ReportColumn, and HtmlLinkColumn draws one link per row from an
 * expression. Cells are written through a Write(http, ...) helper, while titles go through
 * Html.Write with an Indent value that opens or closes a nesting level. Colors, links, targets and
 * tooltips pass through __Encode before they reach attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Dralenex.Compose.RS
{
    /// <summary>
    /// Helper class that exposes methods to write the report in various formats.
    /// </summary>
    public sealed partial class TableWriter
    {
        internal partial class Html : System.IHttpResponse, System.IRequiresQueryString
        {
            /// <summary>This class formats all <see cref="MarginColumn"/> cell values as HTML.
            /// </summary>
            public partial class HtmlMarginColumn : MarginColumn, IHtmlColumn
            {
                /// <summary>
                /// Writes HTML for an individual column footer.
                /// </summary>
                public void WriteFooter(System.HttpTextWriter http, Page page, RS.Report.GroupProperties group,
                    bool grandTotal, decimal width, int indent, string iframe)
                {
                    // Text, color and link are expressions evaluated on the group cursor; an unset
                    // Bold or Italic counts as false.
                    var pValue = group.Cursor.Evaluate<string>(group.Footer.Text);
                    var boBold = group.Footer.Bold ?? false;
                    var pColor = group.Cursor.Evaluate<string>(group.Footer.Color);
                    var boItalic = group.Footer.Italic ?? false;
                    var pLink = group.Cursor.Evaluate<string>(group.Footer.Link);
                    // The cell width is given in em, so a width of 12 gives width: 12em.
                    Write(http, "<div class=\"-f\" style=\"width: " + width + "em;\">");
                    Write(http, "<p>", false);
                    if (boBold)
                        Write(http, "<b>", false);
                    if (boItalic)
                        Write(http, "<i>", false);
                    if (pLink != null)
                        Write(http, "<a href=\"" + __Encode(pLink) + "\">", false);
                    // The span class is -gt for the grand total and -st for any other group.
                    Write(http, "<span class=\"-" + (grandTotal ? "gt" : "st") + "\"");
                    // Each indent level adds half an em, so indent 3 gives padding-left: 1.5em.
                    // The style attribute is left open so that a color can be appended before the
                    // closing quote.
                    Write(http, " style=\"padding-left: " + indent * 0.5 + "em", false);
                    if (pColor != null)
                        Write(http, "; color: " + __Encode(pColor), false);
                    Write(http, "\">", false);
                    // A null text writes <br>, so the empty cell still keeps one line of height.
                    if (pValue != null)
                        Write(http, __Encode(pValue), false);
                    else
                        Write(http, "<br>");
                    Write(http, "</span>");
                    // The closing tags mirror the openings in reverse order: link, then italic,
                    // then bold.
                    if (pLink != null)
                        Write(http, "</a>", false);
                    if (boItalic)
                        Write(http, "</i>", false);
                    if (boBold)
                        Write(http, "</b>", false);
                    Write(http, "</div>");
                }
                /// <summary>
                /// Writes HTML for an individual column header.
                /// </summary>
                public void WriteHeader(System.HttpTextWriter http, Page page, RS.Report.GroupProperties group, decimal width,
                    int indent, string iframe)
                {
                    // Uses the same expression settings as the footer, but reads them from the
                    // group's Header properties.
                    var pValue = group.Cursor.Evaluate<string>(group.Header.Text);
                    var boBold = group.Header.Bold ?? false;
                    var pColor = group.Cursor.Evaluate<string>(group.Header.Color);
                    var boItalic = group.Header.Italic ?? false;
                    var pLink = group.Cursor.Evaluate<string>(group.Header.Link);
                    // The header puts an h1 inside a div whose width is given in em, as the footer
                    // does.
                    Write(http, "<div class=\"-h\" style=\"width: " + width + "em;\">");
                    Write(http, "<h1>", false);
                    // Here the span is opened before bold and italic, so those tags, and any link,
                    // nest inside it.
                    Write(http, "<span");
                    Write(http, " style=\"padding-left: " + indent * 0.5 + "em", false);
                    if (pColor != null)
                        Write(http, "; color: " + __Encode(pColor), false);
                    Write(http, "\">", false);
                    if (boBold)
                        Write(http, "<b>", false);
                    if (boItalic)
                        Write(http, "<i>", false);
                    if (pLink != null)
                    {
                        // A link starting with / is made application-relative through
                        // System.Root.AppendPath before it is encoded.
                        if (pLink.StartsWith("/"))
                            pLink = System.Root.AppendPath(pLink);
                        Write(http, "<a href=\"" + __Encode(pLink) + "\">", false);
                    }
                    if (pValue != null)
                        Write(http, __Encode(pValue), false);
                    else
                        Write(http, "<br>");
                    if (pLink != null)
                        Write(http, "</a>", false);
                    if (boItalic)
                        Write(http, "</i>", false);
                    if (boBold)
                        Write(http, "</b>", false);
                    // The span closes after the inner tags, followed by the heading and the outer
                    // div.
                    Write(http, "</span>", false);
                    Write(http, "</h1></div>", false);
                }
                /// <summary>
                /// Writes HTML for an individual column title.
                /// </summary>
                public void WriteTitle(Html html) { html.Write(""); }
            }
            /// <summary>This class formats all but <see cref="MarginColumn"/> and <see cref="LinkColumn"/> cell values as
            /// HTML.</summary>
            public class HtmlDataColumn : DataColumn, IHtmlColumn
            {
                #region Private data
                /// <summary>
                /// Set once by the constructor; WriteDetail reads Report.EvaluateLinks from it.
                /// </summary>
                Context _Context;
                #endregion
                #region Constructors
                /// <summary>
                /// Initializes an instance of this class.
                /// </summary>
                /// <param name="context"></param>
                /// <param name="reportColumn"></param>
                public HtmlDataColumn(Context context, ReportColumn reportColumn) : base(reportColumn)
                {
                    _Context = context;
                }
                #endregion
                #region Properties
                /// <summary>
                /// Defers writing the detail, header and footer.
                /// </summary>
                public bool Defer
                {
                    // Delegates to the report column's GetDefer setting.
                    get { return ReportColumn.GetDefer(); }
                }
                /// <summary>
                /// Builds one cell from three builders: sb2 collects the opening markup, sb3 the
                /// closing markup and sb the result. Each closing tag is inserted at the front of
                /// sb3 so that closings mirror openings. For example, bold and italic with a color
                /// and no link give &lt;p&gt;&lt;b&gt;&lt;i&gt;&lt;span style="color: …"&gt; and
                /// &lt;/span&gt;&lt;/i&gt;&lt;/b&gt;&lt;/p&gt;. Values are formatted by
                /// System.ScriptValue using the format string.
                /// </summary>
                string _FormatValue(System.DataType dataType, object value, string pre, string post, bool? bold, string color,
                    bool? italic, string format, string link, int yuiVersion)
                {
                    var sb = new global::System.Text.StringBuilder();
                    var sb2 = new global::System.Text.StringBuilder();
                    var sb3 = new global::System.Text.StringBuilder();
                    // An empty string is treated like null.
                    if (value is string && string.IsNullOrEmpty((string)value))
                        value = null;
                    sb2.Append("<p>");
                    sb3.Append("</p>");
                    sb2.Append(pre);
                    // pre opens just inside <p> and post closes just before </p>, so both sit
                    // outside bold, italic and link.
                    sb3.Insert(0, post);
                    if (bold ?? false)
                    {
                        sb2.Append("<b>");
                        sb3.Insert(0, "</b>");
                    }
                    if (italic ?? false)
                    {
                        sb2.Append("<i>");
                        sb3.Insert(0, "</i>");
                    }
                    if (link != null)
                    {
                        if (link.StartsWith("/"))
                            link = System.Root.AppendPath(link);
                        // A link starting with # is written into data-href instead of href.
                        if (link.StartsWith("#"))
                            sb2.Append("<a data-href=\"" + __Encode(link) + "\"");
                        else
                            sb2.Append("<a href=\"" + __Encode(link) + "\"");
                        // With a link, the color goes on the anchor itself and no extra span is
                        // added.
                        if (color != null)
                            sb2.Append(" style=\"color: " + __Encode(color) + "\"");
                        sb2.Append(">");
                        sb3.Insert(0, "</a>");
                    }
                    else if (color != null)
                    {
                        sb2.Append("<span style=\"color: " + __Encode(color) + "\">");
                        sb3.Insert(0, "</span>");
                    }
                    else if (yuiVersion == 3)
                    {
                        sb2.Append("<span>");
                        sb3.Insert(0, "</span>");
                    }
                    sb.Append(sb2.ToString());
                    // A list value is written item by item, each formatted and followed by <br>.
                    if (value is global::System.Collections.Generic.List<object>)
                        foreach (var item in (global::System.Collections.Generic.List<object>)value)
                        {
                            sb.Append(__Encode(new System.ScriptValue(item).Format(format)) + "<br>");
                        }
                    else
                    {
                        sb.Append(__Encode(new System.ScriptValue(value).Format(format)));
                        // For a non-negative int or decimal whose format renders -1 ending in ), a
                        // <s>)</s> is added after the value, matching the closing parenthesis of
                        // negative values.
                        if (value is decimal || value is int)
                            if (Convert.ToDecimal(value) >= 0 &&
                                new System.ScriptValue(-1).Format(format).EndsWith(")"))
                            {
                                // With a link, sb3 starts with </a>, so a Replace limited to its
                                // first four characters puts the marker right after the link's
                                // closing tag; without a link it goes at the very front.
                                if (link != null)
                                    sb3.Replace("</a>", "</a><s>)</s>", 0, 4);
                                else
                                    sb3.Insert(0, "<s>)</s>");
                            }
                    }
                    sb.Append(sb3.ToString());
                    return (sb.Length > 0) ? sb.ToString() : "<p><br>";
                }
                /// <summary>
                /// This variant takes a number format and decimal places instead of a format string
                /// and handles each data type separately, while building the wrapper markup the
                /// same way as the overload above.
                /// </summary>
                string _FormatValue(System.DataType dataType, object value, string pre, string post, bool? bold, string color,
                    bool? italic, string numberFormat, int? decimalPlaces, string link, int yuiVersion)
                {
                    var sb = new global::System.Text.StringBuilder();
                    var sb2 = new global::System.Text.StringBuilder();
                    var sb3 = new global::System.Text.StringBuilder();
                    if (value is string && string.IsNullOrEmpty((string)value))
                        value = null;
                    sb2.Append("<p>");
                    sb3.Append("</p>");
                    sb2.Append(pre);
                    sb3.Insert(0, post);
                    if (bold ?? false)
                    {
                        sb2.Append("<b>");
                        sb3.Insert(0, "</b>");
                    }
                    if (italic ?? false)
                    {
                        sb2.Append("<i>");
                        sb3.Insert(0, "</i>");
                    }
                    if (link != null)
                    {
                        if (link.StartsWith("/"))
                            link = System.Root.AppendPath(link);
                        if (link.StartsWith("#"))
                            sb2.Append("<a data-href=\"" + __Encode(link) + "\"");
                        else
                            sb2.Append("<a href=\"" + __Encode(link) + "\"");
                        if (color != null)
                            sb2.Append(" style=\"color: " + __Encode(color) + "\"");
                        sb2.Append(">");
                        sb3.Insert(0, "</a>");
                    }
                    else if (color != null)
                    {
                        sb2.Append("<span style=\"color: " + __Encode(color) + "\">");
                        sb3.Insert(0, "</span>");
                    }
                    else if (yuiVersion == 3)
                    {
                        sb2.Append("<span>");
                        sb3.Insert(0, "</span>");
                    }
                    // For numbers, a format of exactly 0 writes non-null values with plain
                    // ToString and leaves null cells empty. Any other format, null included,
                    // writes a null value as - and rounds int or decimal values.
                    if (dataType == System.DataType.Number)
                    {
                        if (numberFormat != "0")
                            if (value == null)
                            {
                                sb.Append(sb2.ToString());
                                sb.Append("-");
                                sb.Append(sb3.ToString());
                            }
                            else if (value is decimal || value is int)
                            {
                                sb.Append(sb2.ToString());
                                if (!(value is decimal))
                                    value = Convert.ToDecimal(value);
                                // The sign is recorded before the value is changed, so the later
                                // steps still know it was negative.
                                var bo = (decimal)value < 0;
                                // With format #, negatives are shown in parentheses without the
                                // sign: -1234.5 with 2 places gives (1,234.50).
                                if (numberFormat == "#")
                                    if (bo)
                                    {
                                        sb.Append("(");
                                        value = (decimal)value * -1;
                                    }
                                // With format %, the value is scaled by 100 and followed by a %
                                // sign. For example, 0.125 with no places becomes 12.5, which
                                // rounds to even as 12 and is shown as 12%.
                                if (numberFormat == "%")
                                    value = (decimal)value * 100;
                                // The pattern is #,##0 plus a point and one zero per decimal
                                // place, so 2 places use #,##0.00, and null places count as 0.
                                // Rounding to even sends 2.5 to 2 and 3.5 to 4.
                                sb.Append(Math.Round((decimal)value, decimalPlaces ?? 0, MidpointRounding.ToEven)
                                    .ToString("#,##0" + ((decimalPlaces ?? 0) > 0 ? "." + new string('0', decimalPlaces ?? 0) : "")));
                                if (numberFormat == "%")
                                    sb.Append("%");
                                if (numberFormat == "#")
                                    if (bo)
                                        sb.Append(")");
                                // Non-negative values under # get the same ) marker as in the
                                // other overload, placed after </a> when there is a link.
                                if (numberFormat == "#" && !bo)
                                    if (link != null)
                                        sb3.Replace("</a>", "</a><s>)</s>", 0, 4);
                                    else
                                        sb3.Insert(0, "<s>)</s>");
                                sb.Append(sb3.ToString());
                            }
                            else
                            {
                                // A number cell holding a value of another type is written with
                                // ToString.
                                sb.Append(sb2.ToString());
                                sb.Append(value.ToString());
                                sb.Append(sb3.ToString());
                            }
                        else if (value != null)
                        {
                            sb.Append(sb2.ToString());
                            sb.Append(value.ToString());
                            sb.Append(sb3.ToString());
                        }
                    }
                    else if (dataType == System.DataType.Date)
                    {
                        // A date at exactly midnight shows only the date (d), and a value whose
                        // date is DateTime.MinValue shows only the time (t); anything else shows
                        // both (g). A non-null value here must be a DateTime for the cast.
                        if (value != null)
                        {
                            sb.Append(sb2.ToString());
                            var dt = (DateTime)value;
                            if (dt.TimeOfDay == TimeSpan.Zero)
                                sb.Append(__Encode(dt.ToString("d")));
                            else if (dt.Date == DateTime.MinValue)
                                sb.Append(__Encode(dt.ToString("t")));
                            else
                                sb.Append(__Encode(dt.ToString("g")));
                            sb.Append(sb3.ToString());
                        }
                    }
                    else if (dataType == System.DataType.Boolean)
                    {
                        if (value != null)
                        {
                            sb.Append(sb2.ToString());
                            // Booleans are shown as Y or N.
                            sb.Append((bool)value ? "Y" : "N");
                            sb.Append(sb3.ToString());
                        }
                    }
                    else if (value != null)
                    {
                        sb.Append(sb2.ToString());
                        if (value is global::System.Collections.Generic.List<object>)
                            foreach (var item in (global::System.Collections.Generic.List<object>)value)
                            {
                                sb.Append(__Encode(item) + "<br>");
                            }
                        else
                            sb.Append(__Encode(value));
                        sb.Append(sb3.ToString());
                    }
                    // When nothing was appended, as with a null date, boolean or other value, or a
                    // null number under format 0, the cell falls back to <p><br>.
                    return (sb.Length > 0) ? sb.ToString() : "<p><br>";
                }
                #endregion
                #region Methods
                /// <summary>
                /// Writes HTML for an individual column detail.
                /// </summary>
                public void WriteDetail(System.HttpTextWriter http, Page page, int style, decimal totalWidth, string iframe)
                {
                    // Bold, italic and format come straight from the report column, while the
                    // color is an expression evaluated on the page row.
                    var boBold = ReportColumn.GetBold();
                    var pColor = page.Evaluate<string>(ReportColumn.GetColor());
                    var boItalic = ReportColumn.GetItalic();
                    var pFormat = ReportColumn.GetFormat();
                    // Under YUI 2, or when the report evaluates links, the link expression is
                    // evaluated for the row. Otherwise, outside the builder iframe (compared
                    // case-insensitively), a column with a link gets # plus the one-based row
                    // number, so RowNumber 2 gives #3, which _FormatValue writes as data-href.
                    // Inside the builder no link is written.
                    var pLink = (http.YuiVersion == 2 || _Context.Report.EvaluateLinks)
                            ? page.Evaluate<string>(ReportColumn.GetLink(page.GetDataSet(ReportColumn.Index)))
                            : !string.Equals(iframe, "builder", StringComparison.OrdinalIgnoreCase) && ReportColumn.GetLink(page.GetDataSet(ReportColumn.Index)) != null
                             ? "#" + (page.RowNumber + 1)
                             : null;
                    // The cell value is read from the page at the column's Index and formatted by
                    // the overload that takes a format string.
                    Write(http, _FormatValue(ReportColumn.GetDataType(), page[ReportColumn.Index], null, null, boBold,
                        pColor, boItalic, pFormat, pLink, http.YuiVersion));
                }
                /// <summary>
                /// Writes HTML for an individual column footer.
                /// </summary>
                public void WriteFooter(System.HttpTextWriter http, Page page, RS.Report.GroupProperties group, bool grandTotal,
                    decimal width, int indent, string iframe)
                {
                    // Only columns with a total get a value in the footer.
                    var dtlTotal = ReportColumn.GetTotal();
                    if (dtlTotal != null)
                    {
                        var boBold = ReportColumn.GetBold();
                        var pColor = group.Cursor.Evaluate<string>(dtlTotal.Color);
                        var boItalic = ReportColumn.GetItalic();
                        var pFormat = ReportColumn.GetFormat();
                        var pLink = group.Cursor.Evaluate<string>(dtlTotal.Link);
                        // The total amount comes from the group cursor and is wrapped in a span of
                        // class -gtl or -stl through the pre and post arguments, which sit outside
                        // bold, italic and link.
                        Write(http, _FormatValue(ReportColumn.GetDataType(), group.Cursor.GetTotalAmount(ReportColumn), "<span class=\"-" + (grandTotal ? "gt" : "st") + "l\">", "</span>", boBold,
                            pColor, boItalic, pFormat, pLink, http.YuiVersion));
                    }
                    else
                        Write(http, "<p><span class=\"-" + (grandTotal ? "gt" : "st") + "\"><br></span>");
                }
                /// <summary>
                /// Writes HTML for an individual column header.
                /// </summary>
                public void WriteHeader(System.HttpTextWriter http, Page page, RS.Report.GroupProperties group, decimal width,
                    int indent, string iframe)
                {
                    // Data columns leave the group header cell blank.
                    Write(http, "<h1><br></h1>");
                }
                /// <summary>
                /// Writes HTML for an individual column title.
                /// </summary>
                public void WriteTitle(Html html)
                {
                    // The defaults are left alignment, plain text, no link or tooltip, and the
                    // column name as text; each non-null setting of the column's title overrides
                    // its default.
                    string alignment = "left";
                    bool bold = false;
                    bool italic = false;
                    string color = null;
                    string link = null;
                    string tooltip = null;
                    var text = ReportColumn.Name;
                    var title = ReportColumn.GetTitle();
                    if (title != null)
                    {
                        alignment = title.Alignment ?? alignment;
                        bold = title.Bold ?? bold;
                        italic = title.Italic ?? italic;
                        color = title.Color ?? color;
                        link = title.Link ?? link;
                        tooltip = title.Tooltip ?? tooltip;
                        text = title.Text ?? text;
                    }
                    if (link != null)
                        if (link.StartsWith("/"))
                            link = System.Root.AppendPath(link);
                    // The outer div takes its class from html.CssClass and its alignment from the
                    // title; the Indent.Indent here is matched by Indent.Unindent on each closing
                    // div.
                    html.Write("<div class=\"" + html.CssClass("column-title") + "\" style=\"text-align: " + __Encode(alignment)
                        + "\">", Indent.Indent);
                    html.Write("<div>", Indent.Indent);
                    // The text is encoded first and each | then becomes a line break, so Net|Sales
                    // shows on two lines. A link makes the element an anchor, otherwise it is a
                    // span, and the color and tooltip go on it as style and title.
                    html.Write((bold ? "<b>" : "") + (italic ? "<i>" : "")
                        + "<" + (link != null ? "a href=\"" + __Encode(link) + "\"" : "span")
                            + (color != null ? " style=\"color: " + __Encode(color) + "\"" : "")
                            + (tooltip != null ? " title=\"" + __Encode(tooltip) + "\"" : "")
                            + ">" + __Encode(text).Replace("|", "<br>") + "</" + (link != null ? "a" : "span") + ">"
                        + (italic ? "</i>" : "") + (bold ? "</b>" : ""));
                    html.Write("</div>", Indent.Unindent);
                    html.Write("</div>", Indent.Unindent);
                }
                #endregion
            }
            /// <summary>
            /// This class formats all <see cref="LinkColumn"/> cell values as HTML.
            /// </summary>
            public class HtmlLinkColumn : IHtmlColumn
            {
                #region Private data
                /// <summary>
                /// The link settings read for each cell and for the title: URL expression, target,
                /// text, title text and title URL.
                /// </summary>
                RS.Report.LinkProperties _Link;
                #endregion
                #region Constructors
                /// <summary>
                /// Initializes an instance of this class.
                /// </summary>
                public HtmlLinkColumn(RS.Report.LinkProperties link)
                {
                    _Link = link;
                }
                #endregion
                #region Properties
                /// <summary>
                /// Reports whether to defer writing the detail, header and footer.
                /// </summary>
                public bool Defer { get { return false; } }
                /// <summary>
                /// Reports whether to include the width in its parent's width calculation when scrolling.
                /// </summary>
                public bool Scrollable { get { return true; } }
                /// <summary>Indicates the width of this column.</summary>
                public decimal Width { get { return _Link.Width ?? 3; } }
                /// <summary>
                /// Reports whether any child column includes a total.
                /// </summary>
                public bool Total { get { return false; } }
                #endregion
                #region Methods
                /// <summary>
                /// Writes HTML for an individual column detail.
                /// </summary>
                public void WriteDetail(System.HttpTextWriter http, Page page, int style, decimal totalWidth,
                    string iframe)
                {
                    // The URL is evaluated for each row, and a null, empty or whitespace result
                    // writes an empty cell.
                    var pLink = page.Evaluate<string>(_Link.Url);
                    if (!string.IsNullOrWhiteSpace(pLink))
                    {
                        if (pLink.StartsWith("/"))
                            pLink = System.Root.AppendPath(pLink);
                        // The target attribute is added only when one is set; the link text is the
                        // fixed Text setting, encoded.
                        Write(http, "<p>" +
                            "<a class=\"-link\" href=\"" + __Encode(pLink) + "\""
                            + (_Link.Target != null ? " target=\"" + __Encode(_Link.Target) + "\"" : "")
                            + ">" + __Encode(_Link.Text) + "</a>" + "<br>");
                    }
                    else
                        Write(http, "<p><br>");
                }
                /// <summary>
                /// Writes HTML for an individual column footer.
                /// </summary>
                public void WriteFooter(System.HttpTextWriter http, Page page, RS.Report.GroupProperties group,
                    bool grandTotal, decimal width, int indent, string iframe)
                {
                    // Link columns show no totals or group text, so their footer and header cells
                    // are blank.
                    Write(http, "<p><span class=\"-" + (grandTotal ? "gt" : "st") + "\"><br></span>");
                }
                /// <summary>
                /// Writes HTML for an individual column header.
                /// </summary>
                public void WriteHeader(System.HttpTextWriter http, Page page, RS.Report.GroupProperties group, decimal width,
                    int indent, string iframe)
                {
                    Write(http, "<h1><br></h1>");
                }
                /// <summary>
                /// Writes HTML for an individual column title.
                /// </summary>
                public void WriteTitle(Html html)
                {
                    // A title is written only when both the title text and the title URL are set
                    // and the URL yields a non-null result; otherwise an empty string is written.
                    if (_Link.TitleText != null && _Link.TitleUrl != null)
                    {
                        // A clone of the title URL closure is prepared and executed, so the stored
                        // closure itself is never run here.
                        var title = ((System.ScriptClosure)_Link.TitleUrl.Clone()).PrepareAndExecute<string>();
                        if (title != null)
                        {
                            if (title.StartsWith("/"))
                                title = System.Root.AppendPath(title);
                            // Unlike data column titles, this title div is drawn without a border.
                            html.Write("<div class=\"" + html.CssClass("column-title") + "\" style=\"border: none\">",
                                Indent.Indent);
                            html.Write("<a class=\"-link\" href=\"" + __Encode(title) + "\""
                                + (_Link.Target != null ? " target=\"" + __Encode(_Link.Target) + "\"" : "")
                                + ">" + __Encode(_Link.TitleText) + "</a>");
                            html.Write("</div>", Indent.Unindent);
                        }
                        else
                            html.Write("");
                    }
                    else
                        html.Write("");
                }
                #endregion
            }
            /// <summary>
            /// Encapsulates the prefixed imperative for an HTML column handler.
            /// </summary>
            public interface IHtmlColumn : IColumn
            {
                /// <summary>
                /// Defers writing the detail, header and footer.
                /// </summary>
                bool Defer { get; }
                /// <summary>
                /// Writes HTML for an individual column title.
                /// </summary>
                void WriteTitle(Html html);
                /// <summary>
                /// Writes HTML for an individual column detail.
                /// </summary>
                void WriteDetail(System.HttpTextWriter http, Page page, int style, decimal totalWidth, string iframe);
                /// <summary>
                /// Writes HTML for an individual column footer.
                /// </summary>
                void WriteFooter(System.HttpTextWriter http, Page page, RS.Report.GroupProperties group, bool grandTotal,
                    decimal width, int indent, string iframe);
                /// <summary>
                /// Writes HTML for an individual column header.
                /// </summary>
                void WriteHeader(System.HttpTextWriter http, Page page, RS.Report.GroupProperties group, decimal width,
                    int indent, string iframe);
            }
            /// <summary>
            /// Passed to Html.Write with the title markup: Indent with an opening div and Unindent
            /// with each closing one.
            /// </summary>
            public enum Indent
            {
                None = 0,
                Indent = 1,
                Unindent = 2,
            }
        }
    }
}
