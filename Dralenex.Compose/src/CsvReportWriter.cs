/*
 * Writes a layout document as comma-separated text, one output line per grid row, with a quoted
 * field where a Label sits at a grid point and an empty field elsewhere.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Drawing;
using Dralenex.System;

namespace Dralenex.Compose
{
    public class CsvReportWriter : ReportWriter
    {
        private HttpTextWriter _Http;

        public CsvReportWriter(HttpTextWriter http)
        {
            _Http = http;
        }

        public void WriteLayout(XmlDocument xmlLayout, string title)
        {
            Dictionary<PointF, XmlNode> LabelDictionary = new Dictionary<PointF, XmlNode>();
            List<decimal> rows = new List<decimal>();
            List<decimal> columns = new List<decimal>();
            List<decimal> leftLabels = new List<decimal>();
            List<decimal> topLabels = new List<decimal>();
            List<decimal> sizeLabels = new List<decimal>();
            Dictionary<decimal, string> labelDictionary = new Dictionary<decimal, string>();
            ProcessLayout(xmlLayout, rows, columns, sizeLabels, leftLabels, topLabels, labelDictionary, LabelDictionary);
            // Both coordinate lists are sorted ascending so cells are visited in coordinate order;
            // n coordinates give n-1 passes, and fewer than two give none.
            columns.Sort();
            rows.Sort();

            for (int row = 0; row < columns.Count - 1; row++)
            {
                for (int column = 0; column < rows.Count - 1; column++)
                {
                    XmlNode xmlGroupProperty = null;

                    // The key takes the rows value as X and the columns value as Y, and must equal
                    // a stored key exactly, since PointF equality compares the float values.
                    PointF point = new PointF((float)rows[column], (float)columns[row]);
                    if (LabelDictionary.ContainsKey(point))
                        xmlGroupProperty = LabelDictionary[point];

                    if (xmlGroupProperty != null && xmlGroupProperty.FirstChild != null)
                    {
                        if (xmlGroupProperty.FirstChild.Name == "Label")
                        {
                            // Quotes inside the label text are doubled so the field stays one
                            // quoted value, e.g. text a"b is written as "a""b".
                            _Http.Write("\"" + xmlGroupProperty.FirstChild.Attributes["Text"].Value.Replace("\"", "\"\"") + "\"");
                        }
                    }
                    // A comma follows every cell, including the last one on the line.
                    _Http.Write(",");
                }
                _Http.HardNewLine();
            }
        }
    }
}
