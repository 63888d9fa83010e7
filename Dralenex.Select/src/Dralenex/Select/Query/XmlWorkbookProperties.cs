/*
 * Turns an XML spreadsheet file into a query result with one row per worksheet: each row gives the
 * sheet's name, row count and column count. The Interpreter checks the path settings and builds a
 * fixed three-column schema. It takes the child column templates, or defaults matching that
 * schema, and hands both to a DataBufferBuilder. It then reads the worksheet elements and loads
 * one row per sheet between BeginLoadData and EndLoadData. EndLoadData writes Results and
 * ResultsIndex back onto the same properties object, which Execute returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PostSharp.Aspects;
using Dralenex.System;

namespace Dralenex.Select.Query
{
    [Template("Select.Query/XmlWorkbook")]
    [TemplateChildren(typeof(XmlWorkbook.ColumnProperties))]
    public sealed class XmlWorkbookProperties : QueryElementProperties
    {
        [RequiredTemplateAttribute]
        public string Path;
        [RequiredTemplateAttribute]
        public string FileName;
        /// <summary>
        /// Execute fills this from the child column templates; when none are given, it holds one
        /// column per fixed source column.
        /// </summary>
        public List<XmlWorkbook.ColumnProperties> Columns;
        
        public sealed class Interpreter : TemplateInterpreter<XmlWorkbookProperties>
        {
            // template interpreter
            
            public override XmlWorkbookProperties Execute(Template template, XmlWorkbookProperties xmlWorkbook, ITemplateContext context)
            {
                // Null or empty settings are rejected before any file access.
                if (string.IsNullOrEmpty(xmlWorkbook.Path)) { throw new ApplicationException("Path is empty."); }
                if (string.IsNullOrEmpty(xmlWorkbook.FileName)) { throw new ApplicationException("FileName is empty."); }
                
                if (!global::System.IO.Directory.Exists(xmlWorkbook.Path)) { throw new ApplicationException("Path '" + xmlWorkbook.Path + "' does not exist."); }
                // FileName is passed to GetFiles as a search pattern, so this check passes when
                // any file in Path matches it; the file opened later is Path and FileName combined
                // literally.
                if (global::System.IO.Directory.GetFiles(xmlWorkbook.Path, xmlWorkbook.FileName).Length == 0) { throw new ApplicationException("File '" + xmlWorkbook.FileName + "' does not exist in path '" + xmlWorkbook.Path + "'."); }
                
                // extract schema
                
                List<string> sourceColumns = new List<string>(new string [] { "WorksheetName",
                                                                              "RowCount",
                                                                              "ColumnCount" });
                // Runs parallel to sourceColumns: entry i is the type of column i, so
                // WorksheetName is String and both counts are Number.
                List<DataType> dataTypes = new List<DataType>(new DataType[] { (DataType)"String",
                                                                               (DataType)"Number",
                                                                               (DataType)"Number" });
                
                xmlWorkbook.Columns = new List<XmlWorkbook.ColumnProperties>(ExecuteChildren<XmlWorkbook.ColumnProperties>(template, context));
                
                // With no declared columns, the output exposes all three fields under their source
                // names.
                if (xmlWorkbook.Columns.Count == 0)
                {
                    foreach (string column in sourceColumns)
                    {
                        xmlWorkbook.Columns.Add(new XmlWorkbook.ColumnProperties { Name = column });
                    }
                }
                
                Util.DataBufferBuilder dataBufferBuilder = new Util.DataBufferBuilder(sourceColumns, dataTypes, xmlWorkbook.Columns.ConvertAll(v => (ColumnProperties)v), xmlWorkbook.DefaultSelect, xmlWorkbook.AutoSelect, xmlWorkbook.AutoFilter, xmlWorkbook.AutoSort, xmlWorkbook.RowFilter, xmlWorkbook.Group, xmlWorkbook.TransposeColumns, xmlWorkbook.UserAccessCriteriaType, context);
                
                // From here on, sourceColumns holds only the names the builder keeps, and the
                // flags below decide which values each row carries.
                sourceColumns = new List<string>(dataBufferBuilder.TrimSourceColumns());
                
                // Names are compared ignoring case; each value is appended only when its flag is
                // set, always in the order name, row count, column count.
                bool includeWorksheetName = sourceColumns.FindIndex(s => s.Equals("WorksheetName", StringComparison.OrdinalIgnoreCase)) != -1;
                bool includeRowCount = sourceColumns.FindIndex(s => s.Equals("RowCount", StringComparison.OrdinalIgnoreCase)) != -1;
                bool includeColumnCount = sourceColumns.FindIndex(s => s.Equals("ColumnCount", StringComparison.OrdinalIgnoreCase)) != -1;
                
                // extract data
                
                dataBufferBuilder.BeginLoadData(xmlWorkbook.SampleOnly, xmlWorkbook.SampleSize);
                
                // With SchemaOnly the file is never parsed, yet EndLoadData still runs, so Results
                // carries the schema with no rows.
                if (!xmlWorkbook.SchemaOnly) // load data
                {
                    global::System.Xml.XmlDocument xmlDocument = new global::System.Xml.XmlDocument();
                    // A null resolver stops the loader from fetching external resources such as
                    // DTDs.
                    xmlDocument.XmlResolver = null;
                    using (StreamReader streamReader = new StreamReader(global::System.IO.Path.Combine(xmlWorkbook.Path, xmlWorkbook.FileName)))
                    {
                        // The file is read as text and NUL characters are removed first, because
                        // XML does not allow them and LoadXml would throw on them.
                        xmlDocument.LoadXml(streamReader.ReadToEnd().Replace("\0", ""));
                    }
                    
                    global::System.Xml.XmlNamespaceManager namespaceManager = new global::System.Xml.XmlNamespaceManager(xmlDocument.NameTable);
                    
                    // Binds the ss prefix so the XPath queries below can match elements of the
                    // spreadsheet namespace.
                    namespaceManager.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
                    
                    foreach (global::System.Xml.XmlNode worksheetNode in xmlDocument.DocumentElement.SelectNodes("/ss:Workbook/ss:Worksheet", namespaceManager))
                    {
                        List<object> row = new List<object>();
                        
                        if (includeWorksheetName)
                        {
                            // The sheet's ss:Name attribute becomes the first value of the row.
                            row.Add(worksheetNode.Attributes["ss:Name"].Value);
                        }
                        
                        if (includeRowCount || includeColumnCount)
                        {
                            global::System.Xml.XmlNode worksheetTableNode = worksheetNode.SelectSingleNode("ss:Table", namespaceManager);
                            
                            if (worksheetTableNode != null)
                            {
                                if (includeRowCount)
                                {
                                    // The expanded count attribute wins when present: a table with
                                    // ExpandedRowCount="10" but three Row elements yields 10, and
                                    // without the attribute it yields 3.
                                    if (worksheetTableNode.Attributes["ss:ExpandedRowCount"] != null)
                                    {
                                        row.Add(Convert.ToInt32(worksheetTableNode.Attributes["ss:ExpandedRowCount"].Value));
                                    }
                                    else
                                    {
                                        row.Add(worksheetTableNode.SelectNodes("ss:Row", namespaceManager).Count);
                                    }
                                }
                                
                                if (includeColumnCount)
                                {
                                    // Uses the same rule for columns: ExpandedColumnCount when
                                    // present, otherwise the number of Column elements.
                                    if (worksheetTableNode.Attributes["ss:ExpandedColumnCount"] != null)
                                    {
                                        row.Add(Convert.ToInt32(worksheetTableNode.Attributes["ss:ExpandedColumnCount"].Value));
                                    }
                                    else
                                    {
                                        row.Add(worksheetTableNode.SelectNodes("ss:Column", namespaceManager).Count);
                                    }
                                }
                            }
                            else
                            {
                                // A sheet with no Table element reports 0 for each requested
                                // count, which keeps the row as wide as the kept columns.
                                if (includeRowCount)
                                {
                                    row.Add(0);
                                }

                                if (includeColumnCount)
                                {
                                    row.Add(0);
                                }
                            }
                        }

                        // The row is normalized with the query's Trim setting before it reaches
                        // the builder.
                        DataSource.NormalizeRow(row, xmlWorkbook.Trim);
                        
                        // A false return from LoadData ends the scan, so later worksheets are not
                        // read.
                        if (!dataBufferBuilder.LoadData(row.ToArray()))
                        {
                            break;
                        }
                    }
                }
                
                // Writes the finished buffer and its index straight into the output fields of the
                // properties object.
                dataBufferBuilder.EndLoadData(out xmlWorkbook.Results,
                                              out xmlWorkbook.ResultsIndex);
                
                return xmlWorkbook;
            }
        }
    }
}
