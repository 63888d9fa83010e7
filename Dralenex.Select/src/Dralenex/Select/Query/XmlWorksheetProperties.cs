/*
 * Reads one named worksheet of an XML spreadsheet file into a query result, with one row per Row
 * element. Each row holds every declared column's cell value together with its cell position and
 * named-cell name. The Interpreter makes two passes through DataBufferBuilder. The first expands
 * the declared columns into value, _Index and _NamedRange triples, follows them with Row_Index,
 * Row_NamedRange and Row_ColumnCount, and loads the parsed rows. The second reads those results
 * back through a DataCursor, adds Row_RowsBefore and Row_RowsAfter gap counts computed from
 * neighbouring Row_Index values, and loads them into a fresh builder. Results and ResultsIndex end
 * up holding the second pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using PostSharp.Aspects;
using Dralenex.System;

namespace Dralenex.Select.Query
{
    [Template("Select.Query/XmlWorksheet")]
    [TemplateChildren(typeof(XmlWorksheet.ColumnProperties))]
    public sealed class XmlWorksheetProperties : QueryElementProperties
    {
        [RequiredTemplateAttribute]
        public string Path;
        [RequiredTemplateAttribute]
        public string FileName;
        [RequiredTemplateAttribute]
        public string WorksheetName;
        public List<XmlWorksheet.ColumnProperties> Columns;
        
        public sealed class Interpreter : TemplateInterpreter<XmlWorksheetProperties>
        {
            // template interpreter
            
            public override XmlWorksheetProperties Execute(Template template, XmlWorksheetProperties xmlWorksheet, ITemplateContext context)
            {
                if (string.IsNullOrEmpty(xmlWorksheet.Path)) { throw new ApplicationException("Path is empty."); }
                if (string.IsNullOrEmpty(xmlWorksheet.FileName)) { throw new ApplicationException("FileName is empty."); }
                // Null or empty settings are rejected before the directory is touched.
                if (string.IsNullOrEmpty(xmlWorksheet.WorksheetName)) { throw new ApplicationException("WorksheetName is empty."); }
                
                if (!global::System.IO.Directory.Exists(xmlWorksheet.Path)) { throw new ApplicationException("Path '" + xmlWorksheet.Path + "' does not exist."); }
                // FileName acts as a GetFiles search pattern here, while the file opened below is
                // Path and FileName combined literally.
                if (global::System.IO.Directory.GetFiles(xmlWorksheet.Path, xmlWorksheet.FileName).Length == 0) { throw new ApplicationException("File '" + xmlWorksheet.FileName + "' does not exist in path '" + xmlWorksheet.Path + "'."); }
                
                // extract schema and data
                
                global::System.Xml.XmlDocument xmlDocument = new global::System.Xml.XmlDocument();
                // A null resolver keeps the loader from fetching external resources such as DTDs.
                xmlDocument.XmlResolver = null;
                
                using (StreamReader streamReader = new StreamReader(global::System.IO.Path.Combine(xmlWorksheet.Path, xmlWorksheet.FileName)))
                {
                    // NUL characters are stripped from the text because XML does not allow them
                    // and LoadXml would fail on them.
                    xmlDocument.LoadXml(streamReader.ReadToEnd().Replace("\0", ""));
                }
                
                global::System.Xml.XmlNamespaceManager namespaceManager = new global::System.Xml.XmlNamespaceManager(xmlDocument.NameTable);
                namespaceManager.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
                
                global::System.Xml.XmlNode sourceWorksheetNode = null;
                
                foreach (global::System.Xml.XmlNode worksheetNode in xmlDocument.SelectNodes("/ss:Workbook/ss:Worksheet", namespaceManager))
                {
                    // Both names are trimmed and compared case-sensitively; the first matching
                    // worksheet is used, and later sheets with the same name are ignored.
                    if (worksheetNode.Attributes["ss:Name"].Value.Trim() == xmlWorksheet.WorksheetName.Trim())
                    {
                        sourceWorksheetNode = worksheetNode;
                        break;
                    }
                }
                
                if (sourceWorksheetNode == null)
                {
                    throw new ApplicationException("Worksheet does not exist.");
                }
                
                // An empty column list is an error here; unlike the workbook query, there is no
                // fallback set of columns.
                xmlWorksheet.Columns = new List<XmlWorksheet.ColumnProperties>(ExecuteChildren<XmlWorksheet.ColumnProperties>(template, context));
                
                if (xmlWorksheet.Columns.Count == 0)
                {
                    throw new ApplicationException("At least one column must be defined.");
                }
                
                /*
                 * Some special columns require Index and NamedRange values specific to the current column.
                 * For example, if a Debit column is defined, the position within the worksheet will occur
                 * in the Debit_Index column, and the name of the Named Range in the Debit_NamedRange column.
                 */
                
                List<ColumnProperties> initialColumns = new List<ColumnProperties>();
                
                foreach (Dralenex.Select.Query.XmlWorksheet.ColumnProperties column in xmlWorksheet.Columns)
                {
                    // SourceName, when set, is the name used to recognise derived columns and to
                    // match named cells; otherwise Name is used.
                    string sourceName = column.SourceName ?? column.Name;
                    
                    // Add well-behaved columns.
                    
                    if (!sourceName.EndsWith("_Index") &&
                        !sourceName.EndsWith("_NamedRange") &&
                        sourceName != "Row_ColumnCount" &&
                        sourceName != "Row_RowsBefore" &&
                        sourceName != "Row_RowsAfter" &&
                        column.Value == null)
                    {
                        // Only columns backed by cells get a triple; derived names and columns
                        // with a fixed Value are left out. The two added entries are named from
                        // Name, so a Debit column yields Debit, Debit_Index, Debit_NamedRange.
                        initialColumns.Add(column);
                        
                        initialColumns.Add(new ColumnProperties { Name = column.Name + "_Index",
                                                                  Type = "Number" });
                        
                        initialColumns.Add(new ColumnProperties { Name = column.Name + "_NamedRange",
                                                                  Type = "String" });
                    }
                }
                
                // The three row-level columns always close the list, so declaring Debit and Credit
                // gives two triples followed by Row_Index, Row_NamedRange and Row_ColumnCount,
                // nine entries in all.
                initialColumns.Add(new ColumnProperties { Name = "Row_Index",
                                                          Type = "Number" });

                initialColumns.Add(new ColumnProperties { Name = "Row_NamedRange",
                                                          Type = "String" });
                
                initialColumns.Add(new ColumnProperties { Name = "Row_ColumnCount",
                                                          Type = "Number" });
                
                for (int i = 0; i < initialColumns.Count; i++)
                {
                    // A declared column whose source name equals a synthesized name replaces it in
                    // place, so a user-defined Debit_Index or Row_ColumnCount keeps its own
                    // settings at the same position in the layout.
                    Dralenex.Select.Query.XmlWorksheet.ColumnProperties column = xmlWorksheet.Columns.Find(delegate (Dralenex.Select.Query.XmlWorksheet.ColumnProperties candidate) { return (candidate.SourceName ?? candidate.Name) == initialColumns[i].Name; });
                    
                    if (column != null && initialColumns[i] != column)
                    {
                        initialColumns[i] = column;
                    }
                }
                
                /*
                 * Think of Columns as a collections of predicates, which specify what to do with rows found
                 * in the source. Some columns refer to actual data found in cells of the source. Others
                 * refer to values that are independent to the source, such as static fields or conditional
                 * fields whose value is derived from one or more column values.
                 */
                
                List<string> sourceColumns = new List<string>();
                List<DataType> dataTypes = new List<DataType>();
                
                foreach (ColumnProperties column in initialColumns)
                {
                    // Columns with a fixed Value are not read from the file, so they get no source
                    // column or type; a missing Type defaults to String.
                    if (column.Value == null)
                    {
                        sourceColumns.Add(column.SourceName ?? column.Name);
                        dataTypes.Add((DataType)(column.Type ?? "String"));
                    }
                }
                
                Util.DataBufferBuilder dataBufferBuilder = new Util.DataBufferBuilder(sourceColumns, dataTypes, initialColumns, xmlWorksheet.DefaultSelect, xmlWorksheet.AutoSelect, xmlWorksheet.AutoFilter, xmlWorksheet.AutoSort, xmlWorksheet.RowFilter, xmlWorksheet.Group, xmlWorksheet.TransposeColumns, xmlWorksheet.UserAccessCriteriaType, context);
                
                // The rest of the first pass uses the trimmed list: its length sizes each row, and
                // its last three slots receive the row-level values.
                sourceColumns = new List<string>(dataBufferBuilder.TrimSourceColumns());
                
                dataBufferBuilder.BeginLoadData(xmlWorksheet.SampleOnly, xmlWorksheet.SampleSize);
                
                // One-based position of the current source row; it advances after each loaded row
                // and is reset by a Row's ss:Index attribute.
                int sourceRowIndex = 1;
                
                if (!xmlWorksheet.SchemaOnly)
                {
                    // Only Row elements under the sheet's Table are read; a schema-only query
                    // skips them but still runs both passes with no data.
                    foreach (global::System.Xml.XmlNode sourceRowNode in sourceWorksheetNode.SelectNodes("ss:Table/ss:Row", namespaceManager))
                    {
                        object[] row = new object[sourceColumns.Count];
                        
                        if (sourceRowNode.Attributes["ss:Index"] != null)
                        {
                            // ss:Index sets the row number outright, so rows without it that
                            // follow ss:Index="7" count on as 8, 9 and so on.
                            sourceRowIndex = Convert.ToInt32(sourceRowNode.Attributes["ss:Index"].Value);
                        }
                        
                        // The first NamedCell under any cell of the row supplies the
                        // Row_NamedRange value.
                        global::System.Xml.XmlNode rowNamedCell = sourceRowNode.SelectSingleNode("ss:Cell/ss:NamedCell", namespaceManager);
                        
                        // columnCount is the triple number that places values at slot columnCount
                        // * 3; columnOffset counts the declared columns that found a matching cell
                        // and becomes Row_ColumnCount.
                        int columnCount = 0;
                        int columnOffset = 0;
                        
                        foreach (Dralenex.Select.Query.XmlWorksheet.ColumnProperties column in xmlWorksheet.Columns)
                        {
                            string outputName = column.SourceName ?? column.Name;
                            // Cell positions restart at 1 for each column, and a cell's ss:Index
                            // jumps the position the same way it does for rows.
                            int cellIndex = 1;
                            
                            // Uses the same test as the layout loop, so each qualifying column
                            // advances columnCount once and stays aligned with its triple even
                            // when no cell matches, which leaves that triple null.
                            if (column.Value == null && !outputName.EndsWith("_Index") && !outputName.EndsWith("_NamedRange") && outputName != "Row_ColumnCount" && outputName != "Row_RowsBefore" && outputName != "Row_RowsAfter")
                            {
                                foreach (global::System.Xml.XmlNode sourceColumnNode in sourceRowNode.SelectNodes("ss:Cell", namespaceManager))
                                {
                                    if (sourceColumnNode.Attributes["ss:Index"] != null)
                                    {
                                        cellIndex = Convert.ToInt32(sourceColumnNode.Attributes["ss:Index"].Value);
                                    }
                                    
                                    global::System.Xml.XmlNode columnNamedCell = sourceColumnNode.SelectSingleNode("ss:NamedCell", namespaceManager);
                                    
                                    // A cell matches by position or by a NamedCell whose name
                                    // equals SourceName; since positions count up from 1, an Index
                                    // left at 0 matches only through a named cell unless a cell
                                    // carries ss:Index="0".
                                    if (cellIndex == column.Index || (columnNamedCell != null && columnNamedCell.Attributes["ss:Name"] != null && columnNamedCell.Attributes["ss:Name"].Value == column.SourceName))
                                    {
                                        // Type decides the conversion and defaults to String.
                                        DataType dataType = (DataType)(column.Type ?? "String");
                                        
                                        global::System.Xml.XmlNode cellValueNode = sourceColumnNode.SelectSingleNode("ss:Data", namespaceManager);
                                        
                                        // A cell without a Data element leaves the value slot null
                                        // but still records its position and name.
                                        if (cellValueNode != null)
                                        {
                                            try
                                            {
                                                if (dataType == DataType.Number)
                                                {
                                                    decimal number;
                                                        
                                                    // TryParse uses the current culture, and text that
                                                    // does not parse becomes null instead of failing the
                                                    // load.
                                                    if (decimal.TryParse(cellValueNode.InnerText, out number))
                                                    {
                                                        row[columnCount * 3] = number;
                                                    }
                                                    else
                                                    {
                                                        row[columnCount * 3] = null;
                                                    }
                                                }
                                                else if (dataType == DataType.Date)
                                                {
                                                    DateTime date;
                                                        
                                                    // Only the round-trip "o" pattern and the spreadsheet
                                                    // pattern with milliseconds are accepted; any other
                                                    // text becomes null.
                                                    if (DateTime.TryParseExact(cellValueNode.InnerText, new[] { "o", "yyyy-MM-ddTHH:mm:ss.fff" }, null, global::System.Globalization.DateTimeStyles.None, out date))
                                                    {
                                                        row[columnCount * 3] = date;
                                                    }
                                                    else
                                                    {
                                                        row[columnCount * 3] = null;
                                                    }
                                                }
                                                else
                                                {
                                                    row[columnCount * 3] = cellValueNode.InnerText;
                                                }
                                            }
                                            catch (FormatException)
                                            {
                                                row[columnCount * 3] = null;
                                            }
                                        }
                                    
                                        // The slot after the value holds the cell's one-based
                                        // position, and the next slot holds the named cell's name
                                        // or null.
                                        row[columnCount * 3 + 1] = cellIndex;
                                        row[columnCount * 3 + 2] = columnNamedCell != null ? columnNamedCell.Attributes["ss:Name"].Value : null;
                                        
                                        columnOffset++;
                                        
                                        // Only the first matching cell is taken for a column.
                                        break;
                                    }
                                    
                                    cellIndex++;
                                }
                                
                                columnCount++;
                            }
                        }
                        
                        // The last three slots carry the row's position, the row-level named range
                        // and the number of matched columns; for example, row 4 with both Debit
                        // and Credit found yields 4, the name or null, and 2.
                        row[sourceColumns.Count - 3] = sourceRowIndex; // set row index
                        row[sourceColumns.Count - 2] = rowNamedCell != null ? rowNamedCell.Attributes["ss:Name"].Value : null; // set row named range name
                        row[sourceColumns.Count - 1] = columnOffset; // set row column count
                        
                        DataSource.NormalizeRow(row, xmlWorksheet.Trim);
                        
                        // A false return stops reading, and sourceRowIndex then keeps the value of
                        // the rejected row instead of advancing.
                        if (!dataBufferBuilder.LoadData(row))
                        {
                            break;
                        }
                        
                        sourceRowIndex++;
                    }
                }

                // Ends the first pass; its results are read back below to compute the gaps between
                // rows.
                dataBufferBuilder.EndLoadData(out xmlWorksheet.Results,
                                              out xmlWorksheet.ResultsIndex);
                
                // discover actual row count
                
                DataCursor cursor = new DataCursor(xmlWorksheet.Results, xmlWorksheet.ResultsIndex);
                
                // Positions the cursor on the first result row; a RowNumber of -1 means there is
                // no row, and then the second pass loads nothing.
                cursor.MoveNext();
                
                decimal rowsBefore = 0;
                
                sourceColumns.Add("Row_RowsBefore");
                dataTypes.Add(DataType.Number);
                
                sourceColumns.Add("Row_RowsAfter");
                dataTypes.Add(DataType.Number);
                
                // The second builder gets the widened source list but is built on the declared
                // columns rather than initialColumns.
                dataBufferBuilder = new Util.DataBufferBuilder(sourceColumns, dataTypes, xmlWorksheet.Columns.ConvertAll(v => (ColumnProperties)v), xmlWorksheet.DefaultSelect, xmlWorksheet.AutoSelect, xmlWorksheet.AutoFilter, xmlWorksheet.AutoSort, xmlWorksheet.RowFilter, xmlWorksheet.Group, xmlWorksheet.TransposeColumns, xmlWorksheet.UserAccessCriteriaType, context);
                
	            dataBufferBuilder.BeginLoadData(xmlWorksheet.SampleOnly, xmlWorksheet.SampleSize);
	            
	            if (cursor.RowNumber != -1)
	            do
	            {
	                // Each row copies every cursor column and adds two slots for the gap counts.
	                object[] row = new object[cursor.Columns.Count + 2];
	                
	                for (int i = 0; i < row.Length - 2; i++)
	                {
	                    row[i] = cursor[i];
	                }
                    
	                // Length - 5 is the cursor's third-from-last column, the same offset from the
	                // end where the first pass stored Row_Index. RowsBefore is that index minus
	                // the previous index minus 1, so indexes 3 and 7 give 2 and then 3.
	                row[row.Length - 2] = Convert.ToDecimal(row[row.Length - 5]) - rowsBefore - 1;
	                // Keeps this row's index as the base for its RowsAfter and for the next row's
	                // RowsBefore.
	                rowsBefore = Convert.ToDecimal(row[row.Length - 5]);
	                
	                cursor.MoveNext();
	                
	                // After MoveNext the cursor is on the next row, or RowNumber is -1 when this
	                // was the last row.
	                if (cursor.RowNumber == -1)
	                {
                        // The last row's RowsAfter uses the counter left by the first pass: when
                        // row 7 was the last loaded, the counter is 8, which gives 0. The LoadData
                        // result is not checked because the loop ends here anyway.
                        row[row.Length - 1] = (decimal)sourceRowIndex - rowsBefore - 1;
	                    
	                    DataSource.NormalizeRow(row, xmlWorksheet.Trim);
	                    
	                    dataBufferBuilder.LoadData(row);

	                    break;
	                }

                    // RowsAfter is the next row's index minus this row's index minus 1, so indexes
                    // 3 then 7 give the first row 3.
                    row[row.Length - 1] = Convert.ToDecimal(cursor[row.Length - 5]) - rowsBefore - 1;
	                
                    DataSource.NormalizeRow(row, xmlWorksheet.Trim);
                    
	                if (!dataBufferBuilder.LoadData(row))
	                    break;
	            } while (true);
                
                // This second EndLoadData overwrites the first pass's Results and ResultsIndex.
                dataBufferBuilder.EndLoadData(out xmlWorksheet.Results,
                                              out xmlWorksheet.ResultsIndex);
                
                return xmlWorksheet;
            }
        }
    }
}
