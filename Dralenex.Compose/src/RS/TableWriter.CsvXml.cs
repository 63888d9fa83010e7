/*
 * Writes a report as XML: a Dataset element holding one Row element per cursor record, with one
 * child element per column. Columns are chosen and ordered as in the CSV writer. Each column name
 * is first mapped to an element name by __EncodeColumnName, and the mapping is kept in a
 * dictionary keyed by the original name. The XmlWriter buffers into a StringBuilder with its own
 * declaration turned off. A fixed declaration line goes to the HTTP writer first, and the buffered
 * document follows after a flush.
 */
using System;
using System.Text;
using System.Xml;

namespace Dralenex.Compose.RS
{
    /// <summary>
    /// Helper class that exposes methods to write the report in various formats.
    /// </summary>
    public sealed partial class TableWriter
    {
        /// <summary>
        /// Exposes methods to write the report in its CsvXml format.
        /// </summary>
        internal static class CsvXml
        {
            #region Methods
            /// <summary>
            /// Builds an element name by turning a first character that is not a letter, and any
            /// later character that is not a letter or digit, into an underscore; for example 2nd
            /// Qtr becomes _nd_Qtr. The name must not be empty, because the first character is read
            /// unconditionally.
            /// </summary>
            static string __EncodeColumnName(string s)
            {
                char c;
                var sb = new StringBuilder();
                c = s[0];
                sb.Append(!Char.IsLetter(c) ? '_' : c);
                for (var i = 1; i < s.Length; i++)
                {
                    c = s[i];
                    sb.Append(!Char.IsLetterOrDigit(c) ? '_' : c);
                }
                return sb.ToString();
            }
            /// <summary>
            /// Writes API.CSVXML format.
            /// </summary>
            public static void WriteReport(System.HttpTextWriter http, TableWriter compose, System.ITemplateContext context)
            {
                compose.Report.QueryData();
                compose.Report.LoadData();
                var rp = compose.Report;
                var rcs = new global::System.Collections.Generic.List<ReportColumn>();
                foreach (var gp in rp.Groups)
                    if (gp.Detail == null)
                        foreach (var rc in gp.Cursor.Columns)
                        {
                            var rc2 = rp.Cursor.Columns[rc.Name];
                            if (!rcs.Contains(rc2)) rcs.Add(rc2);
                        }
                rp.Cursor.Columns.Sort();
                foreach (var rc in rp.Cursor.Columns.Sort())
                    if (rc.GetDisplay() && !rcs.Contains(rc)) rcs.Add(rc);
                // Keyed by the original column name, with placeholders rewritten before encoding,
                // so Region$GroupTitle maps to Region_Title; a repeated name just maps again to
                // the same result.
                var dictionary = new global::System.Collections.Generic.Dictionary<string, string>();
                foreach (var gp in rp.Groups)
                    if (gp.Detail != null)
                        foreach (var dc in gp.Detail.Columns)
                            dictionary[dc.Name] = __EncodeColumnName(dc.Name.Replace("$GroupCode", "").Replace("$GroupTitle", "_Title"));
                for (var i = 0; i < rcs.Count; i++)
                    dictionary[rcs[i].Name] = __EncodeColumnName(rcs[i].Name.Replace("$GroupCode", "").Replace("$GroupTitle", "_Title"));

                var sb = new StringBuilder();
                var xml = XmlWriter.Create(sb,
                    new XmlWriterSettings { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true });
                // Written by hand because OmitXmlDeclaration suppresses the writer's own
                // declaration.
                http.Write("<?xml version=\"1.0\"?>");
                http.HardNewLine();
                xml.WriteStartDocument();
                xml.WriteStartElement("Dataset");
                rp.Cursor.Reset();
                while (rp.Cursor.MoveNext())
                {
                    xml.WriteStartElement("Row");
                    foreach (var gp in rp.Groups)
                        if (gp.Detail != null)
                            foreach (var dc in gp.Detail.Columns)
                            {
                                // Unlike the CSV writer, every detail column gets an element. Its
                                // value is the Value expression on the group cursor, else the
                                // report cursor column of that name, else null.
                                object value = null;
                                if (dc.Value != null)
                                    value = gp.Cursor.Evaluate<object>(dc.Value);
                                else if (rp.Cursor.Columns.Contains(dc.Name))
                                    value = rp.Cursor[rp.Cursor.Columns.IndexOf(dc.Name)];
                                xml.WriteStartElement(dictionary[dc.Name]);
                                // WriteValue is called only for non-null values, so a null value
                                // leaves an empty element.
                                if (value != null)
                                    xml.WriteValue(value);
                                xml.WriteEndElement();
                            }
                    for (var i = 0; i < rcs.Count; i++)
                    {
                        var value = rp.Cursor[rcs[i].Index];
                        xml.WriteStartElement(dictionary[rcs[i].Name]);
                        if (value != null)
                            xml.WriteValue(value);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.WriteEndDocument();
                // Flush pushes the buffered output into sb before sb is copied to the HTTP writer.
                xml.Flush();
                http.Write(sb.ToString());
                compose.Http = http;
            }
            #endregion
        }
    }
}
