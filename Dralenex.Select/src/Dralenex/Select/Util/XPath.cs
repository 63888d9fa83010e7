/*
 * Pulls one string out of an XML column of a row of values. The constructor records the column
 * name, the XPath text and which node property to return. Prepare must then be called with the
 * row's column names to find the column's index. Select is then called once per row. It parses the
 * cell's XML on first use, writes the resulting navigator back into the row, and returns the
 * chosen property of the first matching node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace Dralenex.Select.Util
{
    public class XPath
    {
        /// <summary>
        /// Names the node property that Select returns; the constructor maps a case-insensitive
        /// string onto these members.
        /// </summary>
        public enum XPathValue
        {
            Value,
            InnerXml,
            OuterXml,
            Name,
            LocalName,
            NamespaceURI,
            NodeType
        }

        #region -- Fields --

        private String _SourceName;
        /// <summary>
        /// Position of the source column in the row; it stays -1 until Prepare finds a matching
        /// name, and while it is -1 Select returns null.
        /// </summary>
        private Int32 _SourceIndex;
        private String _XPath;
        private XPathValue _XPathValue;

        /// <summary>
        /// The navigator that the cached expression was compiled against; Select recompiles only
        /// when a row hands it a different navigator.
        /// </summary>
        private XPathNavigator _XPathNavigator;
        private XPathExpression _XPathExpression;

        #endregion

        #region -- SourceName --

        public String SourceName
        {
            // Joins the column name and the XPath with a slash; for example, column Data and path
            // item/@id give Data/item/@id.
            get { return _SourceName + "/" + _XPath; }
        }

        #endregion

        #region -- Constructors --

        public XPath(String sourceName, String xpath, String xpathValue)
        {
            _SourceName = sourceName;
            _SourceIndex = -1;
            _XPath = xpath;
            // An unrecognized string matches no branch and leaves the field at its default, which
            // is also Value because Value is the first enum member.
            if (xpathValue != null)
            {
                if (xpathValue.Equals("Value", StringComparison.OrdinalIgnoreCase))
                    _XPathValue = XPathValue.Value;
                else if (xpathValue.Equals("InnerXml", StringComparison.OrdinalIgnoreCase))
                    _XPathValue = XPathValue.InnerXml;
                else if (xpathValue.Equals("OuterXml", StringComparison.OrdinalIgnoreCase))
                    _XPathValue = XPathValue.OuterXml;
                else if (xpathValue.Equals("Name", StringComparison.OrdinalIgnoreCase))
                    _XPathValue = XPathValue.Name;
                else if (xpathValue.Equals("LocalName", StringComparison.OrdinalIgnoreCase))
                    _XPathValue = XPathValue.LocalName;
                else if (xpathValue.Equals("NamespaceURI", StringComparison.OrdinalIgnoreCase))
                    _XPathValue = XPathValue.NamespaceURI;
                else if (xpathValue.Equals("NodeType", StringComparison.OrdinalIgnoreCase))
                    _XPathValue = XPathValue.NodeType;
            }
            else
            {
                _XPathValue = XPathValue.Value;
            }
        }

        #endregion

        #region -- Prepare --

        /// <summary>
        /// Locates the index of the source column among the given source names
        /// </summary>
        public void Prepare(IEnumerable<String> sourceNames)
        {
            Int32 i = 0;
            // Names are compared exactly and case-sensitively; if a name appears twice, the break
            // makes the first match win.
            foreach (String name in sourceNames)
            {
                if (_SourceName == name)
                {
                    _SourceIndex = i;
                    break;
                }
                i++;
            }
        }

        #endregion

        #region -- Select --

        /// <summary>
        /// Selects the value identified by the XPath structure from the source row
        /// </summary>
        public String Select(Object[] sourceRow)
        {
            if (_SourceIndex >= 0)
            {
                if (sourceRow[_SourceIndex] != null)
                {
                    // A string cell is parsed once and replaced in the row by its navigator, so
                    // other selectors on the same row and column reuse that document.
                    if (!(sourceRow[_SourceIndex] is XPathNavigator))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.DtdProcessing = DtdProcessing.Parse;
                        // Inline DTDs are still parsed, but with no resolver, DTDs and entities
                        // referenced by URI are not fetched.
                        settings.XmlResolver = null;
                        using (XmlReader reader = XmlReader.Create(new StringReader((String)sourceRow[_SourceIndex]), settings))
                        {
                            XPathDocument doc = new XPathDocument(reader);
                            sourceRow[_SourceIndex] = doc.CreateNavigator();
                        }
                    }

                    XPathNavigator nav = (XPathNavigator)sourceRow[_SourceIndex];
                    if (nav != _XPathNavigator)
                    {
                        _XPathNavigator = nav;
                        _XPathExpression = _XPathNavigator.Compile(_XPath);
                    }
                    
                    // Only the first matching node in document order is used; any further matches
                    // are ignored.
                    XPathNavigator result = _XPathNavigator.SelectSingleNode(_XPathExpression);
                    if (result != null)
                    {
                        switch (_XPathValue)
                        {
                            case XPathValue.Value:
                                return result.Value;
                            case XPathValue.InnerXml:
                                return result.InnerXml;
                            case XPathValue.OuterXml:
                                return result.OuterXml;
                            case XPathValue.Name:
                                return result.Name;
                            case XPathValue.LocalName:
                                return result.LocalName;
                            case XPathValue.NodeType:
                                return result.NodeType.ToString();
                            case XPathValue.NamespaceURI:
                                return result.NamespaceURI;
                            default:
                                return result.Value;
                        }
                    }
                }
            }
            // Reached when the column was not found by Prepare, the cell is null, or the
            // expression matched no node.
            return null;
        }

        #endregion
    }
}
