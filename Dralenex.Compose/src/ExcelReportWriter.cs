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
    /// Exports a positioned layout as an Excel 2003 XML (SpreadsheetML) workbook of one worksheet:
    /// one sheet row per distinct vertical coordinate and one sheet column per distinct horizontal
    /// coordinate, as CsvReportWriter does. Each label becomes a cell that spans the columns and rows
    /// its size covers; a Float64 or DateTime label keeps its value as a Number or DateTime.
    /// </summary>
    public class ExcelReportWriter : ReportWriter
    {
        private const string SpreadsheetNamespace = "urn:schemas-microsoft-com:office:spreadsheet";

        private HttpBinaryWriter _Http;

        public ExcelReportWriter(HttpBinaryWriter http)
        {
            _Http = http;
        }

        /// <summary>
        /// downloadSize scales the column widths and row heights like an em size: 1, the default,
        /// gives 10 points per layout unit. The title is not written.
        /// </summary>
        public void WriteLayout(XmlDocument xmlLayout, string title, decimal? downloadSize)
        {
            Dictionary<PointF, XmlNode> columns = new Dictionary<PointF, XmlNode>();
            List<decimal> horizontalBoundaries = new List<decimal>();
            List<decimal> verticalBoundaries = new List<decimal>();
            ProcessLayout(xmlLayout, horizontalBoundaries, verticalBoundaries, new List<decimal>(), new List<decimal>(), new List<decimal>(), new Dictionary<decimal, string>(), columns);
            horizontalBoundaries.Sort();
            verticalBoundaries.Sort();

            decimal scale = Points(downloadSize ?? 1M);
            XmlWriter xml = XmlWriter.Create(_Http.GetStream(), new XmlWriterSettings() { Encoding = new UTF8Encoding(false) });

            xml.WriteStartDocument();
            xml.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
            xml.WriteStartElement("Workbook", SpreadsheetNamespace);
            xml.WriteAttributeString("xmlns", "ss", null, SpreadsheetNamespace);

            // Excel shows a DateTime cell as a date only with a date format.
            xml.WriteStartElement("Styles");
            xml.WriteStartElement("Style");
            xml.WriteAttributeString("ss", "ID", null, "d");
            xml.WriteStartElement("NumberFormat");
            xml.WriteAttributeString("ss", "Format", null, "General Date");
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();

            xml.WriteStartElement("Worksheet");
            xml.WriteAttributeString("ss", "Name", null, "Sheet1");
            xml.WriteStartElement("Table");

            for (int x = 0; x < horizontalBoundaries.Count - 1; x++)
            {
                xml.WriteStartElement("Column");
                xml.WriteAttributeString("ss", "Width", null, ((horizontalBoundaries[x + 1] - horizontalBoundaries[x]) * scale).ToString("0.##", CultureInfo.InvariantCulture));
                xml.WriteEndElement();
            }

            // As in CsvReportWriter, the last coordinate only closes the final row or column, and
            // each cell is found by exact coordinate match. Only label cells are written.
            for (int y = 0; y < verticalBoundaries.Count - 1; y++)
            {
                xml.WriteStartElement("Row");
                xml.WriteAttributeString("ss", "Height", null, ((verticalBoundaries[y + 1] - verticalBoundaries[y]) * scale).ToString("0.##", CultureInfo.InvariantCulture));

                for (int x = 0; x < horizontalBoundaries.Count - 1; x++)
                {
                    XmlNode column = null;
                    PointF point = new PointF((float)horizontalBoundaries[x], (float)verticalBoundaries[y]);
                    if (columns.ContainsKey(point))
                        column = columns[point];

                    if (column == null || column.FirstChild == null || column.FirstChild.Name != "Label")
                        continue;

                    XmlNode xmlLabel = column.FirstChild;
                    int right = horizontalBoundaries.IndexOf(horizontalBoundaries[x] + Convert.ToDecimal(column.Attributes["Width"].Value));
                    int bottom = verticalBoundaries.IndexOf(verticalBoundaries[y] + Convert.ToDecimal(column.Attributes["Height"].Value));
                    string type = xmlLabel.Attributes["Type"] != null ? xmlLabel.Attributes["Type"].Value : null;
                    string dataType = "String";
                    string value = xmlLabel.Attributes["Text"].Value;
                    decimal number;

                    // Typed labels keep their value rather than the formatted text: a Float64 as a
                    // Number, which LayoutReportWriter wrote in the current culture, and a DateTime
                    // in the ISO form it wrote.
                    if (type == "Float64" && Decimal.TryParse(xmlLabel.Attributes["Value"].Value, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
                    {
                        dataType = "Number";
                        value = number.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (type == "DateTime")
                    {
                        dataType = "DateTime";
                        value = xmlLabel.Attributes["Value"].Value;
                    }

                    xml.WriteStartElement("Cell");
                    xml.WriteAttributeString("ss", "Index", null, (x + 1).ToString());
                    if (right - x > 1)
                        xml.WriteAttributeString("ss", "MergeAcross", null, (right - x - 1).ToString());
                    if (bottom - y > 1)
                        xml.WriteAttributeString("ss", "MergeDown", null, (bottom - y - 1).ToString());
                    if (dataType == "DateTime")
                        xml.WriteAttributeString("ss", "StyleID", null, "d");
                    xml.WriteStartElement("Data");
                    xml.WriteAttributeString("ss", "Type", null, dataType);
                    xml.WriteString(value);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
            }

            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Flush();
        }
    }
}
