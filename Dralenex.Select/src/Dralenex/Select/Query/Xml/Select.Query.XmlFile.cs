/*
 * Turns XML, given inline or read from a file, into rows: each node that an XPath expression
 * selects becomes one row. Each column is read from an attribute of that node, and one column can
 * optionally hold the node itself. Execute builds the headings and their String types from child
 * Column templates, creates the DataBufferBuilder and parses the document. It then registers any
 * namespace prefixes for the XPath and loads one row per selected node between BeginLoadData and
 * EndLoadData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Dralenex.Select.Util;
using Dralenex.Select.Query.Xml;
using Dralenex.System;

namespace Dralenex.Select.Query.Xml
{
    /// <summary>
    /// Column element for Xml queries, with nothing added to the base column.
    /// </summary>
    [Template("Select.Query.Xml/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    public sealed class XmlColumnProperties : ColumnProperties
    {
    }
}

namespace Dralenex.Select.Query
{
    [Template("Select.Query/Xml")]
    [TemplateChildren(typeof(XmlColumnProperties))]
    public sealed class XmlProperties : QueryElementProperties
    {
        [OptionalTemplateAttribute]
        public string Xml;

        [OptionalTemplateAttribute]
        public string Path;

        [OptionalTemplateAttribute]
        public string FileName;

        public string PathAndFileName;

        [RequiredTemplateAttribute]
        public string XPath;

        /// <summary>
        /// Heading whose value is the selected node's XPathNavigator rather than an attribute
        /// value.
        /// </summary>
        [OptionalTemplateAttribute]
        public string XmlColumnName;

        /// <summary>
        /// Namespace URIs paired by position with DefaultNamespacePrefixes; each entry needs a
        /// prefix at the same index.
        /// </summary>
        [OptionalTemplateAttribute]
        public List<string> DefaultNamespaces;

        [OptionalTemplateAttribute]
        public List<string> DefaultNamespacePrefixes;

        public List<XmlColumnProperties> Columns;

        public class Interpreter : TemplateInterpreter<XmlProperties>
        {
            public override XmlProperties Execute(Template template, XmlProperties xml, ITemplateContext context)
            {
                xml.Columns = new List<XmlColumnProperties>(ExecuteChildren<XmlColumnProperties>(template, context));

                if (xml.Columns.Count == 0)
                    throw new ApplicationException("At least one column must be defined.");

                List<ColumnProperties> columns = new List<ColumnProperties>();
                List<string> headings = new List<string>();
                List<DataType> dataTypes = new List<DataType>();

                foreach (XmlColumnProperties xmlColumn in xml.Columns)
                {
                    // Only columns with a null Value become headings, keyed by SourceName or else
                    // Name, and a repeated key is added once; every column goes to the buffer,
                    // headed or not. Example: a column 'id' and a column 'Title' with SourceName
                    // 'title' give the headings id and title.
                    if (xmlColumn.Value == null)
                        if (!headings.Contains(xmlColumn.SourceName ?? xmlColumn.Name))
                        {
                            headings.Add(xmlColumn.SourceName ?? xmlColumn.Name);
                            dataTypes.Add(DataType.String);
                        }

                    columns.Add(xmlColumn);
                }

                // xml column name must always be added to headings and dataTypes
                if (xml.XmlColumnName != null && !headings.Contains(xml.XmlColumnName))
                {
                    headings.Add(xml.XmlColumnName);
                    dataTypes.Add(DataType.String);
                }

                DataBufferBuilder buffer = new DataBufferBuilder(
                    headings,
                    dataTypes,
                    columns,
                    xml.DefaultSelect,
                    xml.AutoSelect,
                    xml.AutoFilter,
                    xml.AutoSort,
                    xml.RowFilter,
                    xml.Group,
                    xml.TransposeColumns,
                    xml.UserAccessCriteriaType,
                    context);

                XPathDocument document;
                // DTDs are parsed, while the null XmlResolver keeps external resources from being
                // resolved.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };

                // Inline Xml is used when set; Path and FileName are read only when it is null.
                if (xml.Xml != null)
                    using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml.Xml), settings))
                        document = new XPathDocument(xmlReader);

                else
                {
                    xml.PathAndFileName = global::System.IO.Path.Combine(xml.Path, xml.FileName);
                    using (StreamReader reader = new StreamReader(xml.PathAndFileName))
                    using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                        document = new XPathDocument(xmlReader);
                }

                buffer.BeginLoadData(xml.SampleOnly, xml.SampleSize);

                // With SchemaOnly the document is still parsed, but no XPath runs and no rows are
                // loaded.
                if (!xml.SchemaOnly)
                {
                    XPathNavigator navigator = document.CreateNavigator();
                    XmlNamespaceManager namespaceManager = new XmlNamespaceManager(navigator.NameTable);

                    if (xml.DefaultNamespaces != null)
                        for (int i = 0; i < xml.DefaultNamespaces.Count; i++)
                            namespaceManager.AddNamespace(xml.DefaultNamespacePrefixes[i], xml.DefaultNamespaces[i]);

                    XPathNodeIterator iterator = navigator.Select(xml.XPath, namespaceManager);

                    // Each selected node fills values in heading order. The XmlColumnName heading
                    // gets the navigator itself, and every other heading gets the attribute of
                    // that name, looked up with the node's BaseURI as the namespace argument.
                    // Example: an item element with attributes id 7 and title A, under the
                    // headings id and title, gives 7 and A.
                    while (iterator.MoveNext())
                    {
                        object[] values = new object[headings.Count];

                        for (int i = 0; i < headings.Count; i++)
                            if (headings[i] == xml.XmlColumnName)
                                values[i] = iterator.Current;
                            else                            
                                values[i] = iterator.Current.GetAttribute(headings[i], iterator.Current.BaseURI);

                        DataSource.NormalizeRow(values, xml.Trim);

                        // A false return stops the scan before the remaining nodes.
                        if (!buffer.LoadData(values, xml.IgnoreTypeConversionErrors))
                            break;
                    }
                }

                buffer.EndLoadData(out xml.Results, out xml.ResultsIndex);

                return xml;
            }
        }
    }
}
