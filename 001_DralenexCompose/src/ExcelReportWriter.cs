using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Xml;
using Dralenex.System;

namespace Dralenex.Compose
{
    /// <summary>
    /// Exports a positioned layout as an Excel 2003 XML (SpreadsheetML) workbook: one sheet column
    /// per distinct horizontal coordinate and one sheet row per distinct vertical coordinate, as
    /// CsvReportWriter does, keeping the sizes, spans, styles and typed values of the labels. Each
    /// page break in the body starts a new worksheet named by the break's title, and the header and
    /// footer rows are repeated on every worksheet, as the PDF writer repeats them on every page.
    /// </summary>
    public class ExcelReportWriter : ReportWriter
    {
        private const string SpreadsheetNamespace = "urn:schemas-microsoft-com:office:spreadsheet";
        private const string OfficeNamespace = "urn:schemas-microsoft-com:office:office";

        private HttpBinaryWriter _Http;

        /// <summary>
        /// Font and borders of one named style. FontSize is relative: 1 is the base size.
        /// </summary>
        private class Style
        {
            public bool Bold;
            public bool Italic;
            public string Color;
            public float FontSize = 1F;
            public Dictionary<string, Border> Borders = new Dictionary<string, Border>();
        }

        private class Border
        {
            public string LineStyle;
            public int Weight;
            public string Color;
        }

        /// <summary>
        /// One written cell. Index is the 1-based sheet column; Type is the SpreadsheetML data
        /// type, or null for a cell with no data.
        /// </summary>
        private class Cell
        {
            public int Index;
            public int MergeAcross;
            public int MergeDown;
            public string StyleId;
            public string Type;
            public string Value;
        }

        private class Row
        {
            public decimal Height;
            public List<Cell> Cells = new List<Cell>();
        }

        private class Worksheet
        {
            public string Name;
            public List<Row> Rows = new List<Row>();
        }

        public ExcelReportWriter(HttpBinaryWriter http)
        {
            _Http = http;
        }

        /// <summary>
        /// downloadSize scales the sheet like an em size: 1, the default, gives 10 points per layout
        /// unit and a 10 point font, the base scale of the PDF writer.
        /// </summary>
        public void WriteLayout(XmlDocument xmlLayout, string title, decimal? downloadSize)
        {
            Dictionary<PointF, XmlNode> columns = new Dictionary<PointF, XmlNode>();
            List<decimal> horizontalBoundaries = new List<decimal>();
            List<decimal> verticalBoundaries = new List<decimal>();
            List<decimal> groupHeaderRows = new List<decimal>();
            List<decimal> bodyRows = new List<decimal>();
            List<decimal> reportRows = new List<decimal>();
            Dictionary<decimal, string> pageBreaks = new Dictionary<decimal, string>();
            Dictionary<string, Style> styles = new Dictionary<string, Style>();
            Dictionary<string, string> cellStyleIds = new Dictionary<string, string>();
            List<Worksheet> worksheets = new List<Worksheet>();

            ProcessLayout(xmlLayout, horizontalBoundaries, verticalBoundaries, groupHeaderRows, bodyRows, reportRows, pageBreaks, columns);

            horizontalBoundaries.Sort();
            verticalBoundaries.Sort();
            bodyRows.Sort();
            reportRows.Sort();

            float scale = (float)Points(downloadSize ?? 1M);

            foreach (XmlNode xmlStyle in xmlLayout.SelectNodes("//Style"))
            {
                styles[xmlStyle.Attributes["Name"].Value] = ParseStyle(xmlStyle.Attributes["Value"].Value);
            }

            // The same built-in names as in the PDF writer, which overwrite template styles.
            styles["C"] = ParseStyle("border-bottom: solid 1px #000;");
            styles["H"] = ParseStyle("font-weight: bold;"); // Header Row
            styles["T1"] = ParseStyle("border-top: solid 1px #000;"); // Totals #1
            styles["T2"] = ParseStyle("border-top: solid 1px #000; border-bottom: double 3px #000;"); // Totals #2

            // The header and footer are found as in the PDF writer: the body markers, else the
            // outermost report markers, else no header or footer.
            decimal headerTop;
            decimal footerTop;

            if (bodyRows.Count == 2)
            {
                headerTop = bodyRows[0];
                footerTop = bodyRows[1];
            }
            else if (reportRows.Count >= 2)
            {
                headerTop = reportRows[0];
                footerTop = reportRows[reportRows.Count - 1];
            }
            else
            {
                headerTop = 0;
                footerTop = verticalBoundaries.Count > 0 ? verticalBoundaries[verticalBoundaries.Count - 1] : 0;
            }

            int headerEnd = Math.Max(verticalBoundaries.IndexOf(headerTop), 0);
            int footerStart = Math.Max(verticalBoundaries.IndexOf(footerTop), headerEnd);
            int lastRow = Math.Max(verticalBoundaries.Count - 1, footerStart);

            // The first worksheet takes the title of the last break above the body (a report
            // writes one before its column titles); every break inside the body starts a sheet.
            string firstTitle = null;
            decimal firstTitleTop = -1;
            List<decimal> sheetBreaks = new List<decimal>();

            foreach (KeyValuePair<decimal, string> pageBreak in pageBreaks)
            {
                if (pageBreak.Key > headerTop && pageBreak.Key < footerTop)
                {
                    sheetBreaks.Add(pageBreak.Key);
                }
                else if (pageBreak.Key <= headerTop && pageBreak.Key > firstTitleTop)
                {
                    firstTitle = pageBreak.Value;
                    firstTitleTop = pageBreak.Key;
                }
            }

            sheetBreaks.Sort();

            List<int> sheetStarts = new List<int>();
            sheetStarts.Add(headerEnd);

            foreach (decimal sheetBreak in sheetBreaks)
            {
                sheetStarts.Add(verticalBoundaries.IndexOf(sheetBreak));
            }

            for (int sheet = 0; sheet < sheetStarts.Count; sheet++)
            {
                Worksheet worksheet = new Worksheet();
                HashSet<Point> covered = new HashSet<Point>();
                int bodyEnd = sheet + 1 < sheetStarts.Count ? sheetStarts[sheet + 1] : footerStart;

                worksheet.Name = SheetName(sheet == 0 ? firstTitle : pageBreaks[sheetBreaks[sheet - 1]], sheet + 1, worksheets);

                AddRows(worksheet, covered, 0, headerEnd, horizontalBoundaries, verticalBoundaries, columns, styles, cellStyleIds);
                AddRows(worksheet, covered, sheetStarts[sheet], bodyEnd, horizontalBoundaries, verticalBoundaries, columns, styles, cellStyleIds);
                AddRows(worksheet, covered, footerStart, lastRow, horizontalBoundaries, verticalBoundaries, columns, styles, cellStyleIds);

                worksheets.Add(worksheet);
            }

            XmlWriter xml = XmlWriter.Create(_Http.GetStream(), new XmlWriterSettings() { Encoding = new UTF8Encoding(false), Indent = true, IndentChars = "  " });

            xml.WriteStartDocument();
            xml.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
            xml.WriteStartElement("Workbook", SpreadsheetNamespace);
            xml.WriteAttributeString("xmlns", "o", null, OfficeNamespace);
            xml.WriteAttributeString("xmlns", "x", null, "urn:schemas-microsoft-com:office:excel");
            xml.WriteAttributeString("xmlns", "ss", null, SpreadsheetNamespace);

            if (title != null)
            {
                xml.WriteStartElement("DocumentProperties", OfficeNamespace);
                xml.WriteElementString("Title", OfficeNamespace, title);
                xml.WriteEndElement();
            }

            xml.WriteStartElement("Styles");
            xml.WriteStartElement("Style");
            xml.WriteAttributeString("ss", "ID", null, "Default");
            xml.WriteAttributeString("ss", "Name", null, "Normal");
            xml.WriteStartElement("Alignment");
            xml.WriteAttributeString("ss", "Vertical", null, "Center");
            xml.WriteEndElement();
            xml.WriteStartElement("Font");
            xml.WriteAttributeString("ss", "FontName", null, "Arial");
            xml.WriteAttributeString("ss", "Size", null, scale.ToString(CultureInfo.InvariantCulture));
            xml.WriteEndElement();
            xml.WriteEndElement();

            foreach (KeyValuePair<string, string> cellStyle in cellStyleIds)
            {
                WriteStyle(xml, cellStyle.Value, cellStyle.Key, styles, scale);
            }

            xml.WriteEndElement();

            foreach (Worksheet worksheet in worksheets)
            {
                xml.WriteStartElement("Worksheet");
                xml.WriteAttributeString("ss", "Name", null, worksheet.Name);
                xml.WriteStartElement("Table");

                for (int x = 0; x < horizontalBoundaries.Count - 1; x++)
                {
                    xml.WriteStartElement("Column");
                    xml.WriteAttributeString("ss", "Width", null, ((horizontalBoundaries[x + 1] - horizontalBoundaries[x]) * (decimal)scale).ToString("0.##", CultureInfo.InvariantCulture));
                    xml.WriteEndElement();
                }

                foreach (Row row in worksheet.Rows)
                {
                    xml.WriteStartElement("Row");
                    xml.WriteAttributeString("ss", "AutoFitHeight", null, "0");
                    xml.WriteAttributeString("ss", "Height", null, (row.Height * (decimal)scale).ToString("0.##", CultureInfo.InvariantCulture));

                    foreach (Cell cell in row.Cells)
                    {
                        xml.WriteStartElement("Cell");
                        xml.WriteAttributeString("ss", "Index", null, cell.Index.ToString());

                        if (cell.MergeAcross > 0)
                        {
                            xml.WriteAttributeString("ss", "MergeAcross", null, cell.MergeAcross.ToString());
                        }

                        if (cell.MergeDown > 0)
                        {
                            xml.WriteAttributeString("ss", "MergeDown", null, cell.MergeDown.ToString());
                        }

                        xml.WriteAttributeString("ss", "StyleID", null, cell.StyleId);

                        if (cell.Type != null)
                        {
                            xml.WriteStartElement("Data");
                            xml.WriteAttributeString("ss", "Type", null, cell.Type);

                            // A line break inside a label is written as a character entity, as the
                            // table writer does for its column titles.
                            string[] lines = cell.Value.Split('\n');

                            for (int i = 0; i < lines.Length; i++)
                            {
                                if (i > 0) xml.WriteCharEntity('\n');
                                xml.WriteString(lines[i]);
                            }

                            xml.WriteEndElement();
                        }

                        xml.WriteEndElement();
                    }

                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Flush();
        }

        /// <summary>
        /// Adds the sheet rows for the layout rows from rowFrom up to, but not including, rowTo.
        /// Label cells are written; nested layouts, images and markers are not. A cell spans the
        /// boundaries its width and height cover, but never past rowTo, and a position already
        /// covered by an earlier span is left out.
        /// </summary>
        private void AddRows(Worksheet worksheet, HashSet<Point> covered, int rowFrom, int rowTo,
                             List<decimal> horizontalBoundaries, List<decimal> verticalBoundaries, Dictionary<PointF, XmlNode> columns,
                             Dictionary<string, Style> styles, Dictionary<string, string> cellStyleIds)
        {
            for (int y = rowFrom; y < rowTo; y++)
            {
                Row row = new Row();
                int sheetRow = worksheet.Rows.Count;

                row.Height = verticalBoundaries[y + 1] - verticalBoundaries[y];

                for (int x = 0; x < horizontalBoundaries.Count - 1; x++)
                {
                    XmlNode column = null;
                    PointF key = new PointF((float)horizontalBoundaries[x], (float)verticalBoundaries[y]);

                    if (columns.ContainsKey(key))
                    {
                        column = columns[key];
                    }

                    if (column == null || column.FirstChild == null || column.FirstChild.Name != "Label" || covered.Contains(new Point(x, sheetRow)))
                    {
                        continue;
                    }

                    XmlNode xmlLabel = column.FirstChild;
                    Cell cell = new Cell();
                    cell.Index = x + 1;

                    int right = horizontalBoundaries.IndexOf(horizontalBoundaries[x] + Convert.ToDecimal(column.Attributes["Width"].Value));
                    int bottom = verticalBoundaries.IndexOf(verticalBoundaries[y] + Convert.ToDecimal(column.Attributes["Height"].Value));

                    cell.MergeAcross = Math.Max(right - x - 1, 0);
                    cell.MergeDown = Math.Max(Math.Min(bottom, rowTo) - y - 1, 0);

                    for (int i = 0; i <= cell.MergeDown; i++)
                    {
                        for (int j = 0; j <= cell.MergeAcross; j++)
                        {
                            covered.Add(new Point(x + j, sheetRow + i));
                        }
                    }

                    string text = xmlLabel.Attributes["Text"].Value;
                    string type = xmlLabel.Attributes["Type"] != null ? xmlLabel.Attributes["Type"].Value : null;
                    string format = xmlLabel.Attributes["Format"] != null ? xmlLabel.Attributes["Format"].Value : null;
                    string numberFormat = null;
                    decimal number;

                    cell.Type = "String";
                    cell.Value = text;

                    // Typed labels keep their value rather than the formatted text: a Float64 as a
                    // Number, which LayoutReportWriter wrote in the current culture, and a DateTime
                    // in the ISO form it wrote.
                    if (type == "Float64" && Decimal.TryParse(xmlLabel.Attributes["Value"].Value, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
                    {
                        cell.Type = "Number";
                        cell.Value = number.ToString(CultureInfo.InvariantCulture);
                        numberFormat = format != null ? ExcelFormat(format, false) : null;
                    }
                    else if (type == "DateTime")
                    {
                        cell.Type = "DateTime";
                        cell.Value = xmlLabel.Attributes["Value"].Value;
                        numberFormat = format != null ? ExcelFormat(format, true) : "General Date";
                    }
                    else if (text == "")
                    {
                        cell.Type = null;
                    }

                    XmlAttribute styleAttribute = column.Attributes["Style"] ?? xmlLabel.Attributes["Style"];
                    string styleName = styleAttribute != null && styles.ContainsKey(styleAttribute.Value) ? styleAttribute.Value : "";
                    string alignment = column.Attributes["Alignment"] != null ? column.Attributes["Alignment"].Value.ToLower() : "";
                    string verticalAlignment = column.Attributes["VerticalAlignment"] != null ? column.Attributes["VerticalAlignment"].Value.ToLower() : "";
                    string cellStyleKey = styleName + "\n" + alignment + "\n" + verticalAlignment + "\n" + (text.Contains("\n") ? "1" : "") + "\n" + numberFormat;

                    if (!cellStyleIds.ContainsKey(cellStyleKey))
                    {
                        cellStyleIds[cellStyleKey] = "s" + (cellStyleIds.Count + 1);
                    }

                    cell.StyleId = cellStyleIds[cellStyleKey];
                    row.Cells.Add(cell);
                }

                worksheet.Rows.Add(row);
            }
        }

        /// <summary>
        /// Writes the cell style made from a key of AddRows: the named style, the horizontal and
        /// vertical alignment, the wrap flag and the number format.
        /// </summary>
        private void WriteStyle(XmlWriter xml, string id, string cellStyleKey, Dictionary<string, Style> styles, float scale)
        {
            string[] parts = cellStyleKey.Split('\n');
            Style style = parts[0] != "" ? styles[parts[0]] : new Style();

            xml.WriteStartElement("Style");
            xml.WriteAttributeString("ss", "ID", null, id);

            xml.WriteStartElement("Alignment");
            switch (parts[1])
            {
                case "left": xml.WriteAttributeString("ss", "Horizontal", null, "Left"); break;
                case "center": xml.WriteAttributeString("ss", "Horizontal", null, "Center"); break;
                case "right": xml.WriteAttributeString("ss", "Horizontal", null, "Right"); break;
            }
            switch (parts[2])
            {
                case "top": xml.WriteAttributeString("ss", "Vertical", null, "Top"); break;
                case "bottom": xml.WriteAttributeString("ss", "Vertical", null, "Bottom"); break;
                default: xml.WriteAttributeString("ss", "Vertical", null, "Center"); break;
            }
            if (parts[3] != "")
            {
                xml.WriteAttributeString("ss", "WrapText", null, "1");
            }
            xml.WriteEndElement();

            if (style.Borders.Count > 0)
            {
                xml.WriteStartElement("Borders");
                foreach (KeyValuePair<string, Border> border in style.Borders)
                {
                    xml.WriteStartElement("Border");
                    xml.WriteAttributeString("ss", "Position", null, border.Key);
                    xml.WriteAttributeString("ss", "LineStyle", null, border.Value.LineStyle);
                    xml.WriteAttributeString("ss", "Weight", null, border.Value.Weight.ToString());
                    if (border.Value.Color != null)
                    {
                        xml.WriteAttributeString("ss", "Color", null, border.Value.Color);
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }

            xml.WriteStartElement("Font");
            xml.WriteAttributeString("ss", "FontName", null, "Arial");
            xml.WriteAttributeString("ss", "Size", null, Math.Round(style.FontSize * scale, 2).ToString(CultureInfo.InvariantCulture));
            if (style.Bold)
            {
                xml.WriteAttributeString("ss", "Bold", null, "1");
            }
            if (style.Italic)
            {
                xml.WriteAttributeString("ss", "Italic", null, "1");
            }
            if (style.Color != null)
            {
                xml.WriteAttributeString("ss", "Color", null, style.Color);
            }
            xml.WriteEndElement();

            if (parts[4] != "")
            {
                xml.WriteStartElement("NumberFormat");
                xml.WriteAttributeString("ss", "Format", null, parts[4]);
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        /// <summary>
        /// Turns a .NET format into an Excel one. The standard formats with a precision, such as
        /// "N2" or "d", get their Excel equivalent; custom patterns such as "#,##0.00" or
        /// "dd/MM/yyyy" read the same in Excel and are passed on unchanged.
        /// </summary>
        private string ExcelFormat(string format, bool date)
        {
            if (date)
            {
                switch (format)
                {
                    case "d": return "Short Date";
                    case "D": return "Long Date";
                    case "t": return "Short Time";
                    case "T": return "Long Time";
                    case "g":
                    case "G": return "General Date";
                }
                return format;
            }

            if (format.Length > 0 && format.Length <= 3 && "CcDdFfNnPp".IndexOf(format[0]) != -1)
            {
                int precision;
                if (!Int32.TryParse(format.Substring(1), out precision))
                {
                    // Without a precision, .NET uses two decimals, except for D, which has none.
                    precision = format.Length == 1 && Char.ToUpper(format[0]) != 'D' ? 2 : -1;
                }
                if (precision != -1)
                {
                    string decimals = precision > 0 ? "." + new string('0', precision) : "";
                    switch (Char.ToUpper(format[0]))
                    {
                        case 'C': return "\"" + NumberFormatInfo.CurrentInfo.CurrencySymbol + "\"#,##0" + decimals;
                        case 'D': return new string('0', Math.Max(precision, 1));
                        case 'F': return "0" + decimals;
                        case 'N': return "#,##0" + decimals;
                        case 'P': return "0" + decimals + "%";
                    }
                }
                else if (Char.ToUpper(format[0]) == 'D')
                {
                    return "0";
                }
            }

            return format;
        }

        /// <summary>
        /// A worksheet name drops the characters Excel does not allow and keeps at most 31
        /// characters, with a longer title shown as "..." and its last 28, as in the table writer.
        /// An empty or repeated name becomes "Sheet" and the sheet number.
        /// </summary>
        private string SheetName(string title, int sheet, List<Worksheet> worksheets)
        {
            StringBuilder name = new StringBuilder();

            foreach (char c in title ?? "")
            {
                if (c != '\\' && c != '/' && c != '?' && c != '*' && c != '[' && c != ']' && c != ':')
                {
                    name.Append(c);
                }
            }

            if (name.Length > 31)
            {
                name.Remove(0, name.Length - 28);
                name.Insert(0, "...");
            }

            foreach (Worksheet worksheet in worksheets)
            {
                if (String.Equals(worksheet.Name, name.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    name.Length = 0;
                }
            }

            return name.Length > 0 ? name.ToString() : "Sheet" + sheet;
        }

        /// <summary>
        /// A colour by name or in hex, as "#RRGGBB".
        /// </summary>
        private string ParseColor(string value)
        {
            global::System.Drawing.Color color = ColorTranslator.FromHtml(value);

            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        /// <summary>
        /// Reads the font and borders of a CSS declaration list, with the same properties the PDF
        /// writer reads. The parts of a border value may come in any order.
        /// </summary>
        private Style ParseStyle(string value)
        {
            Style result = new Style();
            Dictionary<string, string> styleProperties = new Dictionary<string, string>();

            if (value != null)
            {
                foreach (string declaration in value.Split(';'))
                {
                    if (declaration.Trim() != "")
                    {
                        string[] nameValue = declaration.Split(':');

                        styleProperties[nameValue[0].Trim().ToLower()] = nameValue[1].Trim();
                    }
                }
            }

            // Order matches the CSS shorthand (top, right, bottom, left); the index modulo the count
            // repeats shorter value lists.
            string[] borderSides = new string[] { "Top", "Right", "Bottom", "Left" };

            for (int side = 0; side < borderSides.Length; side++)
            {
                string property = "border-" + borderSides[side].ToLower();
                List<string> parts = new List<string>();

                if (styleProperties.ContainsKey("border"))
                {
                    parts.AddRange(styleProperties["border"].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                else if (styleProperties.ContainsKey(property))
                {
                    parts.AddRange(styleProperties[property].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                else
                {
                    foreach (string detail in new string[] { "-style", "-width", "-color" })
                    {
                        if (styleProperties.ContainsKey(property + detail))
                        {
                            parts.Add(styleProperties[property + detail]);
                        }
                        else if (styleProperties.ContainsKey("border" + detail))
                        {
                            string[] values = styleProperties["border" + detail].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            parts.Add(values[side % values.Length]);
                        }
                    }
                }

                Border border = new Border();

                foreach (string part in parts)
                {
                    switch (part.ToLower())
                    {
                        case "solid": border.LineStyle = "Continuous"; break;
                        case "dashed": border.LineStyle = "Dash"; break;
                        case "dotted": border.LineStyle = "Dot"; break;
                        case "double": border.LineStyle = "Double"; break;
                        case "none":
                        case "hidden": border.LineStyle = "None"; break;
                        case "groove":
                        case "ridge":
                        case "inset":
                        case "outset": border.LineStyle = "Continuous"; break;
                        case "thin": border.Weight = 1; break;
                        case "medium": border.Weight = 2; break;
                        case "thick": border.Weight = 3; break;
                        default:
                            if (Char.IsDigit(part[0]) || part[0] == '.')
                            {
                                // The PDF writer's px to pt factor of 0.75, rounded to Excel's
                                // weights of 1 to 3.
                                border.Weight = (int)Math.Min(Math.Max(Math.Round(Points(part) * 0.75M), 1M), 3M);
                            }
                            else
                            {
                                border.Color = ParseColor(part);
                            }
                            break;
                    }
                }

                if (border.LineStyle != null && border.LineStyle != "None")
                {
                    // Excel draws a double line only with a weight of 3.
                    border.Weight = border.LineStyle == "Double" ? 3 : Math.Max(border.Weight, 1);
                    result.Borders[borderSides[side]] = border;
                }
            }

            if (styleProperties.ContainsKey("font-weight") && styleProperties["font-weight"] == "bold")
            {
                result.Bold = true;
            }

            if (styleProperties.ContainsKey("font-style") && styleProperties["font-style"] == "italic")
            {
                result.Italic = true;
            }

            if (styleProperties.ContainsKey("color"))
            {
                result.Color = ParseColor(styleProperties["color"]);
            }

            if (styleProperties.ContainsKey("font-size"))
            {
                // Relative to 1.8 units, as in the PDF writer.
                result.FontSize = (float)(Points(styleProperties["font-size"]) / Points(1.8M));
            }

            return result;
        }
    }
}
