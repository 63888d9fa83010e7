/*
 * Turns a report definition and its data sets into a sequence of output hook calls, and turns an
 * XML table layout into absolute positions and boundary lists. WriteReport chooses groups and sort
 * columns, fetches each data set through a URL with a Sort parameter, and merges the cursors one
 * row at a time in sort order with NextDataSet. CheckGroupValues compares each row with the stored
 * group values to find group breaks, and one running-total dictionary per group level is cleared
 * from the changed level inward. The empty virtual hooks (ReportBeg, ColumnTitles, GroupHeaders,
 * DetailRow, GroupFooters, PageBreak and the others) are where a subclass writes output. On the
 * layout side, ProcessLayout numbers rows and columns while allowing for spans, sizes them with
 * GetWidth and GetHeight, records boundaries with SetPositions, and then passes styles down to
 * descendants.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Net.Mail;
using System.Net.Mime;
using System.Drawing;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using Dralenex.System;
using Dralenex.Select;
using Dralenex.Compose.Report;
using Dralenex.Compose.Report.DataSet;
using ceTe.DynamicPDF.Exceptions;
using System.Windows.Forms;
using DataSet = Dralenex.Compose.Report.DataSet;
using Group = Dralenex.Compose.Report.Group;

namespace Dralenex.Compose
{
    public class ReportWriter
    {   
        protected bool _AdjacentSelector;
        /// <summary>
        /// When true, WriteReport collapses every group except the last into the detail row and
        /// writes no group headers or footers.
        /// </summary>
        protected bool _DataOnly;


        #region Layout

        /// <summary>
        /// Reads a CSS size as a number: em and ex values go through Points(decimal) and are
        /// multiplied by 10, while px and pt values are used unchanged. For example, "1.5em" gives
        /// 15 and "12pt" gives 12.
        /// </summary>
        public decimal Points(string cssSize)
        {
            // Replace strips every occurrence of both suffixes, not only the trailing one, before
            // the rest is parsed.
            if (cssSize.EndsWith("ex") || cssSize.EndsWith("em")) return Points(Convert.ToDecimal(cssSize.Replace("em", "").Replace("ex", "")));
            return Convert.ToDecimal(cssSize.Replace("px", "").Replace("pt", ""));
        }

        /// <summary>
        /// Same parsing as the overload above, but to a given scale. For em/ex, the value is
        /// multiplied by scale. For px/pt, the value is rescaled by scale divided by Points(1),
        /// which is 10. So "2em" at scale 12 gives 24, and "20px" at scale 12 gives 20 × 1.2 = 24.
        /// </summary>
        public decimal Points(string cssSize, float scale)
        {
            if (cssSize.EndsWith("ex") || cssSize.EndsWith("em")) return Points(Convert.ToDecimal(cssSize.Replace("em", "").Replace("ex", "")), scale);
            // The ratio is computed in float before it is converted back to decimal, so the factor
            // has only float precision.
            return Convert.ToDecimal(cssSize.Replace("px", "").Replace("pt", "")) * (decimal)((float)scale / (float)Points(1));
        }

        /// <summary>
        /// Uses 10 as the default scale, so one em equals 10 in the units returned here.
        /// </summary>
        public decimal Points(decimal emSize)
        {
            return Points(emSize, 10f);
        }
      
        public decimal Points(decimal emSize, float scale)
        {
            return (decimal)scale * emSize;
        }

        /// <summary>
        /// Sets adjacentSelector to false only for a non-null browser reported as "IE" with a major
        /// version of 6 or lower. A null browser, or any other browser, gets true.
        /// </summary>
        protected void CheckBrowser(HttpBrowserCapabilities browser, out bool adjacentSelector)
        {
            if ((browser != null) && (browser.Browser == "IE") && (browser.MajorVersion <= 6))
            {
                adjacentSelector = false;
            }
            else
            {
                adjacentSelector = true;
            }     
        }
        #endregion

        #region Report Writing

        /// <summary>
        /// Finds the outermost group whose value has changed between the stored group values and
        /// the current row. It scans groups in their sorted order, then each group's columns, and
        /// returns the first group index with a difference, or -1 if every column matches. Example:
        /// with stored Region "East" and City "A", a row with "East" and "B" returns 1.
        /// </summary>
        protected int CheckGroupValues(int currentDataSet, ReportContext context, List<GroupProperties> groups, Hashtable[] groupValues)
        {
            for (int i = 0; i < groups.Count; i++)
            {                        
                foreach (Group.ColumnProperties column in groups[i].Columns)
                {                    
                    // A column counts as changed when at least one side is non-null and the two
                    // differ. That covers stored null against a current value, a stored value
                    // against a current null (Equals with null is false), and two values that fail
                    // Equals. Two nulls never count as a change.
                    if ((groupValues[i][column.Name] != null || context[column.Name] != null) &&
                        ((groupValues[i][column.Name] == null && context[column.Name] != null) ||
                        (context[column.Name] != null && groupValues[i][column.Name] == null)||
                        !groupValues[i][column.Name].Equals(context[column.Name])))
                    {
                        return i;
                    }
                }                       
            }
            
            return -1;       
        }

        /// <summary>
        /// Copies the current row's value of every group column into that group's Hashtable, so the
        /// next CheckGroupValues call compares against this row.
        /// </summary>
        protected void LoadGroupValues(ReportContext context, List<GroupProperties> groups, Hashtable[] groupValues)
        {            
            for (int i = 0; i < groups.Count; i++)
            {                               
                foreach (Group.ColumnProperties column in groups[i].Columns)
                {
                    groupValues[i][column.Name] = context[column.Name];
                }
            }
        }

        /// <summary>
        /// Adds the current row to the running totals of every group level, so each level holds the
        /// sum since that level was last cleared. Only columns with a Total and no Total.Report
        /// take part. A missing key starts at 0 before the row is added.
        /// </summary>
        protected void UpdateTotals(List<GroupProperties> groups, Dictionary<string, decimal>[] totals, 
            Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties> columns, ReportContext context)
        {
            for (int i = 0; i < groups.Count; i++)
            {               
                foreach (DataSet.ColumnProperties.EvaluatedColumnProperties column in columns.Values)
                {
                    if (column.Total != null && column.Total.Report == null)
                    {
                        if (!totals[i].ContainsKey(column.Name))
                        {
                            totals[i][column.Name] = 0;
                        }
                        // A Total with an AggregateValue script adds the script's decimal result,
                        // evaluated with the level's group name and the row parameters, instead of
                        // the raw column value.
                        if (column.Total.AggregateValue != null)
                        {
                            totals[i][column.Name] += column.Total.AggregateValue.Execute<decimal>(new TotalParameters(groups[i].Name, context.Parameters));
                        }
                        else
                        {                            
                            object currentValue = context[column.Name];                              
                            if (currentValue != null)
                            {
                                // A decimal value is added directly. Any other value is parsed
                                // from its string form, and a value that does not parse is skipped
                                // rather than counted as zero or raising an error.
                                if (currentValue.GetType() == typeof(decimal))
                                {
                                    totals[i][column.Name] += (decimal)currentValue;
                                }
                                else
                                {
                                    decimal totalValue;
                                    if(decimal.TryParse(currentValue.ToString().ToString(), out totalValue))
                                    {
                                         totals[i][column.Name] += totalValue;
                                    }
                                }
                            }
                        }
                    }    
                }    
            }   
        }

        /// <summary>
        /// Creates a zero entry at every group level for each column that has a Total in at least
        /// one data set, so footers and aggregate rows find the key even before any row has been
        /// added.
        /// </summary>
        protected void InitializeTotalValues(List<string> columnNames, Dictionary<string, decimal>[] totals, List<Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties>> columns)
        {
            foreach (string columnName in columnNames)
            {
                if (columns.Find(dictionary => dictionary.ContainsKey(columnName) && dictionary[columnName].Total != null) != null)
                {
                    for (int i = 0; i < totals.Length; i++)
                    {
                        totals[i][columnName] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the totals of the changed level and every level inside it, leaving outer levels
        /// running. For example, with three levels and groupIndex 1, levels 1 and 2 go back to 0
        /// and level 0 keeps its sum. Only keys that already exist are reset, and the values are
        /// changed in place.
        /// </summary>
        protected void ClearTotalValues(List<string> columnNames, Dictionary<string, decimal>[] totals, int groupIndex)
        {
            for (int i = groupIndex; i < totals.Length; i++)
            {               
                foreach (string columnName in columnNames)
                {
                    if (totals[i].ContainsKey(columnName))
                    {
                        totals[i][columnName] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether any data set still has a current row. A null cursor (a data set with no
        /// URL) and a cursor whose RowNumber is -1 both count as exhausted.
        /// </summary>
        protected bool MoreData(List<DataCursor> cursors)
        {
            foreach (DataCursor cursor in cursors)
            {
                if (cursor != null && cursor.RowNumber != -1)
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Chooses which data set supplies the next row by comparing the current rows of all live
        /// cursors on the sort columns in order. Each sort column narrows the candidate list left
        /// by the previous one, and the method returns as soon as one candidate is left. Example:
        /// if two sets both have Date 5 on an ascending Date sort, both stay, and a second Name
        /// column then picks the set whose Name sorts first. Cursors are not advanced here.
        /// </summary>
        protected int NextDataSet(List<DataCursor> cursors, List<SortColumn> sortColumns, List<ReportContext> contexts)
        {
            List<int>[] nextCursors = new List<int>[sortColumns.Count];
            object value = null;
            object bestValue = null;

            for (int i = 0; i < sortColumns.Count; i++)
            {
                nextCursors[i] = new List<int>();             
                value = null;
                bool found = false;

                // For the first sort column, every cursor is a candidate. For each later column,
                // only the survivors of the previous column are candidates, looked up through k.
                for (int j = 0; j < (i == 0 ? cursors.Count : nextCursors[i - 1].Count); j++)
                {
                    int k = i == 0 ? j : nextCursors[i - 1][j];
                    if (cursors[k] != null && cursors[k].RowNumber != -1)
                    {
                        // Despite its name, bestValue holds the value of the cursor being
                        // examined, while value holds the value currently leading.
                        bestValue = contexts[k][sortColumns[i].Name];
                        if (!found)
                        {
                            nextCursors[i].Add(k); 
                            value = bestValue;
                            found = true;
                        }
                        else if ((bestValue == null && value == null) || 
                            (bestValue != null && ((IComparable)bestValue).CompareTo(value) == 0))
                        {
                            // Equal values, including two nulls, are kept together so that a later
                            // sort column can decide between them.
                            nextCursors[i].Add(k);
                        }
                        else if((sortColumns[i].Direction == SortDirection.Ascending && (bestValue == null || ((IComparable)bestValue).CompareTo(value) < 0)) ||
                            (sortColumns[i].Direction == SortDirection.Descending && (value == null || ((IComparable)value).CompareTo(bestValue) < 0)))
                        {                               
                            // A strictly better value replaces all earlier candidates. In
                            // ascending order, a null or smaller candidate wins. In descending
                            // order, a larger candidate wins, and so does any candidate when the
                            // leading value is null.
                            nextCursors[i].Clear();
                            nextCursors[i].Add(k); 
                            value = bestValue;                       
                        }
                    }
                }

                // A single remaining candidate settles the choice without looking at the rest of
                // the sort columns.
                if (nextCursors[i].Count == 1)
                {
                    return nextCursors[i][0];
                }
            }

            // Still tied after every sort column: the first live candidate, in data set order, is
            // chosen.
            for (int i = 0; i < nextCursors[sortColumns.Count - 1].Count; i++)
            {
                if (cursors[nextCursors[sortColumns.Count - 1][i]].RowNumber != -1)
                {
                    return nextCursors[sortColumns.Count - 1][i];
                }
            }
            
            // Reached only when no candidate is live.
            return -1;
        }

        /// <summary>
        /// Appends a Sort query parameter listing the sort columns, comma-separated and in order,
        /// to the data set URL. It returns baseUrl unchanged when sortColumns is null. Example:
        /// "data?x=1" with sort columns A (source name "a_col") and B gives
        /// "data?x=1&amp;Sort=a_col,B".
        /// </summary>
        protected string SelectUrl(string baseUrl, Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties> columns, List<SortColumn> sortColumns)
        {
            StringBuilder result = new StringBuilder();
            result.Append(baseUrl);
            
            if (sortColumns != null)
            {
                // Starts the query string with "?" when there is none yet. Otherwise it adds "&"
                // unless the URL already ends with one.
                if (!baseUrl.Contains("?"))
                {
                    result.Append("?");
                }
                else if(!baseUrl.EndsWith("&"))
                {
                    result.Append("&");
                }
                result.Append("Sort=");

                List<string> sortColumnNames = new List<string>();
                foreach (SortColumn sortColumn in sortColumns)
                {                    
                    // A column's SourceName, when it is defined for this data set, is sent in
                    // place of the report column name.
                    if (columns != null && columns.ContainsKey(sortColumn.Name) && columns[sortColumn.Name].SourceName != null)
                    {
                        sortColumnNames.Add(columns[sortColumn.Name].SourceName);
                    }
                    else
                    {
                        sortColumnNames.Add(sortColumn.Name);
                    }
                }   
                
                for (int i = 0; i < sortColumnNames.Count; i++)
                {
                    if (i > 0)
                    {
                        result.Append(",");
                    }
                    result.Append(sortColumnNames[i]);
                }
            }        
    
            return result.ToString();
        }

        #endregion

        #region Layout

        /// <summary>
        /// Makes every column index one consistent width across all rows of a layout and returns
        /// the total width. Single-span cells at an index are widened to the largest single-span
        /// width at that index. Multi-span cells then get the sum of the widths of the indexes they
        /// cover. The method needs the Index attributes that ProcessLayout assigns.
        /// </summary>
        private decimal ExpandWidth(XmlNode layout)
        { 
            decimal width = 0;
            Dictionary<int,decimal> columnWidths = new Dictionary<int,decimal>();

            int columnCount = 1;          
            // Probes upward from index 1 and stops at the first index that no Column carries.
            // Index 0 is always included by the loop below.
            while (layout.SelectSingleNode("Row/Column[@Index=" + columnCount + "]") != null)
            {            
                columnCount++;
            }            

            // The loop runs up to and including columnCount. That index has no cells on its own,
            // so it adds a width of 0 unless spanned cells reach it.
            for (int i = 0; i <= columnCount; i++)
            {   
                decimal maxWidth = 0;

                foreach (XmlNode column in layout.SelectNodes("Row/Column[@Index=" + i + "]"))
                {    
                    if((column.Attributes["ColumnSpan"] == null || column.Attributes["ColumnSpan"].Value == "1") 
                        && Math.Max(maxWidth, Convert.ToDecimal(column.Attributes["Width"].Value)) > maxWidth)
                    {
                        maxWidth = Math.Max(maxWidth, Convert.ToDecimal(column.Attributes["Width"].Value));
                    }
                }

                // Example: cells at index 0 with widths 3 and 5 both become 5. ColumnSpan counts
                // as single only when it is absent or the exact string "1".
                foreach (XmlNode column in layout.SelectNodes("Row/Column[@Index=" + i + "]"))
                {
                    if(column.Attributes["ColumnSpan"] == null || column.Attributes["ColumnSpan"].Value == "1")
                    {
                        column.Attributes["Width"].Value = maxWidth.ToString();
                    }
                }

                columnWidths[i] = maxWidth;
                width += maxWidth;
            }           
            
            // Example: a cell at index 0 with ColumnSpan 2, where index 0 is 5 wide and index 1 is
            // 4 wide, gets Width 9. This runs after every single-span width is known, so the sums
            // use the final widths.
            for(int i = 0; i <= columnCount; i++)
            {
                foreach (XmlNode column in layout.SelectNodes("Row/Column[@Index=" + i + "]"))
                {
                    if(column.Attributes["ColumnSpan"] != null && column.Attributes["ColumnSpan"].Value != "1")
                    {
                        decimal totalWidth = 0;
                        for(int j = 0; j < Convert.ToInt32(column.Attributes["ColumnSpan"].Value); j++)
                        {
                            totalWidth += columnWidths[i + j];
                        }    
                        
                        column.Attributes["Width"].Value = totalWidth.ToString();
                    }
                }
            }

            return width;
        }

        /// <summary>
        /// Gives every single-span cell its row's Height, then gives each cell with a RowSpan the
        /// sum of the heights of the rows it covers, looked up by row Index. Example: RowSpan 2
        /// starting in a row 1.5 high, followed by a row 2.75 high, gives 4.25.
        /// </summary>
        private void ExpandHeight(XmlNode layout)
        { 
            Dictionary<int, decimal> rowHeights = new Dictionary<int, decimal>();

            foreach (XmlNode row in layout.SelectNodes("Row"))
            {    
                decimal rowHeight = Convert.ToDecimal(row.Attributes["Height"].Value);

                foreach (XmlNode column in row.SelectNodes("Column"))
                {
                    if((column.Attributes["RowSpan"] == null || column.Attributes["RowSpan"].Value == "1"))
                    {
                        column.Attributes["Height"].Value = rowHeight.ToString();
                    }
                }

                // Heights are stored by row Index rather than by position, so RowSpan sums depend
                // on the Index values that ProcessLayout assigned.
                rowHeights[Convert.ToInt32(row.Attributes["Index"].Value)] = rowHeight;
            }  
            
            foreach(XmlNode row in layout.SelectNodes("Row"))
            {
                int rowIndex = Convert.ToInt32(row.Attributes["Index"].Value);

                foreach (XmlNode column in row.SelectNodes("Column"))
                {
                    if(column.Attributes["RowSpan"] != null && column.Attributes["RowSpan"].Value != "1")
                    {
                        decimal totalHeight = 0;
                        for(int i = 0; i < Convert.ToInt32(column.Attributes["RowSpan"].Value); i++)
                        {
                            totalHeight += rowHeights[rowIndex + i];
                        }    
                        
                        column.Attributes["Height"].Value = totalHeight.ToString();
                    }
                }
            }
        }
           
        /// <summary>
        /// Prepares a layout document for output. It moves style nodes to the document root,
        /// numbers rows and columns, turns "|" in labels into line breaks, sizes everything,
        /// records positions and boundaries into the caller's collections, and passes styles down
        /// to descendants. Order matters: widths need the Index attributes, heights need the
        /// labels' line breaks, and SetPositions reads the final Width and Height values.
        /// </summary>
        public void ProcessLayout(XmlDocument xmlLayout, 
            List<decimal> horizontalBoundaries, List<decimal> verticalBoundaries, 
            List<decimal> groupHeaderBoundaries, List<decimal> bodyBoundaries, List<decimal> reportBoundaries,
            Dictionary<decimal, string> pageBreaks, Dictionary<PointF, XmlNode> columns)
        {
            int maxColumnIndex = 0;

            // Style and Stylesheet children are detached from their Column and appended to the
            // document element, so a Column's FirstChild is its content when sizing and
            // positioning run.
            foreach (XmlNode styleNode in xmlLayout.SelectNodes("//Column/Style | //Column/Stylesheet"))
            {
                styleNode.ParentNode.RemoveChild(styleNode);
                xmlLayout.DocumentElement.AppendChild(styleNode);
            }

            XmlNode xmlLayoutNode = xmlLayout.SelectSingleNode("/Compose/Layout");

            // "//Layout" selects every Layout element in the document, nested tables included, not
            // only descendants of xmlLayoutNode. Each table is numbered on its own.
            foreach (XmlNode tableNode in xmlLayoutNode.SelectNodes("//Layout"))
            {
                int index = 0;
                // For each column index, the number of rows, including the current one, that a
                // cell from an earlier row still covers. Spans carry only from row to row within
                // this table.
                Dictionary<int, int> rowSpans = new Dictionary<int, int>();

                foreach (XmlNode rowNode in tableNode.SelectNodes("Row"))
                {
                    if (rowNode.Attributes["Index"] == null)
                    {
                        rowNode.Attributes.Append(xmlLayout.CreateAttribute("Index"));
                    }

                    rowNode.Attributes["Index"].Value = index.ToString();
                    int columnIndex = 0;                    

                    foreach (XmlNode columnNode in rowNode.SelectNodes("Column"))
                    {
                        // Slots still covered by a RowSpan from an earlier row are skipped.
                        // Example: if row 0 has cell A with RowSpan 2 at index 0, the first cell
                        // of row 1 gets index 1.
                        while (rowSpans.ContainsKey(columnIndex) && rowSpans[columnIndex] > 0)
                        {
                            columnIndex++;
                        }

                        if (columnNode.Attributes["Index"] == null)
                        {
                            columnNode.Attributes.Append(xmlLayout.CreateAttribute("Index"));
                        }

                        columnNode.Attributes["Index"].Value = columnIndex.ToString();

                        if (columnNode.Attributes["RowSpan"] != null)
                        {
                            // A RowSpan is recorded at the cell's starting index only. The other
                            // indexes it covers through ColumnSpan are not marked.
                            rowSpans[columnIndex] = Convert.ToInt32(columnNode.Attributes["RowSpan"].Value);
                        }

                        maxColumnIndex = Math.Max(columnIndex, maxColumnIndex);

                        if (columnNode.Attributes["ColumnSpan"] != null)
                        {
                            // A ColumnSpan of n moves the next cell n slots to the right. Together
                            // with the increment below, n − 1 + 1 = n.
                            columnIndex += Convert.ToInt32(columnNode.Attributes["ColumnSpan"].Value) - 1;
                        }

                        columnIndex++;
                    }

                    // Counts down the row spans after each row, up to and including
                    // maxColumnIndex, so a span at the highest index seen so far is also
                    // decremented here.
                    for (int spanIndex = 0; spanIndex <= maxColumnIndex; spanIndex++)
                    {
                        if (rowSpans.ContainsKey(spanIndex) && rowSpans[spanIndex] > 0)
                        {
                            rowSpans[spanIndex]--;
                        }
                    }

                    index++;
                }               
            }
      
            // "|" in label text becomes a line break. GetHeight counts lines and GetWidth measures
            // each line, so this must happen before sizing.
            foreach (XmlNode label in xmlLayoutNode.SelectNodes("//Label"))
            {
                label.Attributes["Text"].Value = label.Attributes["Text"].Value.Replace("|", "\n");
            }

            // Width goes first and fills in Width attributes from the leaves upward. Height then
            // does the same for Height, and SetPositions depends on both.
            GetWidth(xmlLayoutNode);          

            GetHeight(xmlLayoutNode);
          
            SetPositions(xmlLayoutNode, 0, 0, 
                horizontalBoundaries, verticalBoundaries, groupHeaderBoundaries, bodyBoundaries, reportBoundaries, pageBreaks, 
                columns);       

            InheritStyles(xmlLayoutNode);                
        }

        /// <summary>
        /// Depth-first copy of the Style attribute: a child without its own Style takes its
        /// parent's. The copy happens before recursing, so a style flows down through any number of
        /// levels until a node sets its own.
        /// </summary>
        public void InheritStyles(XmlNode parent)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                if (parent.Attributes["Style"] != null && child.Attributes["Style"] == null)
                {
                    child.Attributes.Append(child.OwnerDocument.CreateAttribute("Style"));
                    child.Attributes["Style"].Value = parent.Attributes["Style"].Value;
                }

                InheritStyles(child);
            }
        }

        /// <summary>
        /// Walks a numbered, sized table row by row from (tableX, tableY). It records each cell at
        /// its top-left point, and adds its left and right edges to horizontalBoundaries and its
        /// top and bottom edges to verticalBoundaries, without duplicates. It recurses into nested
        /// layouts, which share the same collections. Marker cells add their row's y to the group
        /// header, body or report boundary lists, or to pageBreaks.
        /// </summary>
        public void SetPositions(XmlNode table, decimal tableX, decimal tableY, List<decimal> horizontalBoundaries, 
            List<decimal> verticalBoundaries, List<decimal> groupHeaderBoundaries, List<decimal> bodyBoundaries, List<decimal> reportBoundaries, 
            Dictionary<decimal, string> pageBreaks, Dictionary<PointF, XmlNode> columns)
        {
            Dictionary<int, int> rowSpans = new Dictionary<int, int>();

            decimal x;
            decimal y = tableY;
            // The width of each column index is taken from the first single-span cell found at
            // that index. It is used to step x across slots covered by row spans.
            Dictionary<int, decimal> baseColumnWidths = new Dictionary<int, decimal>();
            Dictionary<int, decimal> baseRowHeights = new Dictionary<int, decimal>();

            foreach (XmlNode row in table.SelectNodes("Row"))
            {                
                baseRowHeights[Convert.ToInt32(row.Attributes["Index"].Value)] = Convert.ToDecimal(row.Attributes["Height"].Value);

                foreach (XmlNode column in row.SelectNodes("Column"))
                {
                    if (column.Attributes["ColumnSpan"] == null || column.Attributes["ColumnSpan"].Value == "1")
                    {
                        int index = Convert.ToInt32(column.Attributes["Index"].Value);
                        if(!baseColumnWidths.ContainsKey(index))
                        {
                            baseColumnWidths[index] = Convert.ToDecimal(column.Attributes["Width"].Value);
                        }
                    }
                }
            }

            foreach (XmlNode row in table.SelectNodes("Row"))
            {            
                x = tableX;
                int columnIndex = 0;

                foreach (XmlNode columnNode in row.SelectNodes("Column"))
                {
                    // Slots covered by a RowSpan from an earlier row are skipped, and x is
                    // advanced by each skipped slot's width, so the cell lands to the right of the
                    // spanning cell.
                    while (rowSpans.ContainsKey(columnIndex) && rowSpans[columnIndex] > 0)
                    {
                        x += baseColumnWidths[columnIndex];
                        columnIndex++;                       
                    }
                    
                    // Keyed by the float position. A nested layout whose first cell sits at the
                    // same point, with no alignment offset, replaces this entry, because the
                    // recursion below runs after this assignment.
                    columns[new PointF((float)x, (float)y)] = columnNode;

                    // Boundary lists are built in encounter order, not sorted, and only new values
                    // are added.
                    if (!horizontalBoundaries.Contains(x))
                    {
                        horizontalBoundaries.Add(x);
                    }

                    if (columnNode.Attributes["Width"] != null)
                    {   
                        decimal offsetX = x + Convert.ToDecimal(columnNode.Attributes["Width"].Value);

                        if (!horizontalBoundaries.Contains(offsetX))
                        {
                            horizontalBoundaries.Add(offsetX);
                        }
                    }

                    if (!verticalBoundaries.Contains(y))
                    {
                        verticalBoundaries.Add(y);
                    }

                    if (columnNode.Attributes["Height"] != null)
                    {                  
                        decimal offsetY = y + Convert.ToDecimal(columnNode.Attributes["Height"].Value);

                        if (!verticalBoundaries.Contains(offsetY))
                        {
                            verticalBoundaries.Add(offsetY);
                        }
                    }

                    if (columnNode.Attributes["RowSpan"] != null)
                    {
                        rowSpans[columnIndex] = Convert.ToInt32(columnNode.Attributes["RowSpan"].Value);
                    }
                 
                    // Only the first child decides the cell's role: a nested Layout, a section
                    // marker, or a page break. Other content adds nothing beyond the boundaries
                    // already recorded.
                    if (columnNode.FirstChild != null)
                    {
                        if (columnNode.FirstChild.Name == "Layout")
                        {
                            decimal offsetX = 0;
                            decimal offsetY = 0;

                            XmlNode childNode = columnNode.FirstChild;

                            if (columnNode.Attributes["Alignment"] != null)
                            {
                                switch (columnNode.Attributes["Alignment"].Value.ToLower())
                                {
                                    case "center":
                                        // Example: a cell 10 wide holding a table 6 wide gets
                                        // offset 2 when centred and 4 when right-aligned. Any
                                        // other alignment value leaves offset 0.
                                        offsetX += (Convert.ToDecimal(columnNode.Attributes["Width"].Value) - Convert.ToDecimal(childNode.Attributes["Width"].Value)) / 2;
                                        break;
                                    case "right":
                                        offsetX += Convert.ToDecimal(columnNode.Attributes["Width"].Value) - Convert.ToDecimal(childNode.Attributes["Width"].Value);
                                        break;
                                }
                            }

                            if (columnNode.Attributes["VerticalAlignment"] != null)
                            {
                                switch (columnNode.Attributes["VerticalAlignment"].Value.ToLower())
                                {
                                    case "middle":
                                        offsetY += (Convert.ToDecimal(columnNode.Attributes["Height"].Value) - Convert.ToDecimal(childNode.Attributes["Height"].Value)) / 2;
                                        break;
                                    case "bottom":
                                        offsetY += Convert.ToDecimal(columnNode.Attributes["Height"].Value) - Convert.ToDecimal(childNode.Attributes["Height"].Value);
                                        break;
                                }
                            }

                            // The nested table is positioned with absolute coordinates, so its
                            // boundaries and cells go into the same collections as the outer
                            // table.
                            SetPositions(childNode, x + offsetX, y + offsetY, horizontalBoundaries, verticalBoundaries, 
                                groupHeaderBoundaries, bodyBoundaries, reportBoundaries, pageBreaks, columns);
                        }
                        else if (columnNode.FirstChild.Name == "GroupHeaderBeg" || columnNode.FirstChild.Name == "GroupHeaderEnd")
                        {
                            // Begin and end markers both add the row's y. These lists use Add
                            // without a duplicate check, so a repeated y appears again.
                            groupHeaderBoundaries.Add(y);
                        }
                        else if (columnNode.FirstChild.Name == "BodyBeg" || columnNode.FirstChild.Name == "BodyEnd")
                        {
                            bodyBoundaries.Add(y);
                        }
                        else if (columnNode.FirstChild.Name == "ReportBeg" || columnNode.FirstChild.Name == "ReportEnd")
                        {
                            reportBoundaries.Add(y);
                        }
                        else if (columnNode.FirstChild.Name == "PageBreak")
                        {
                            XmlAttribute titleAttribute = columnNode.FirstChild.Attributes["Title"];
                            // One page break per y value: a later marker in the same row replaces
                            // the earlier title, which is null when the Title attribute is absent.
                            pageBreaks[y] = titleAttribute != null ? titleAttribute.Value : null;
                        }
                    }

                    if (columnNode.Attributes["ColumnSpan"] != null)
                    {
                        columnIndex += Convert.ToInt32(columnNode.Attributes["ColumnSpan"].Value) - 1;
                    }

                    columnIndex++;
                    x += Convert.ToDecimal(columnNode.Attributes["Width"].Value);
                }

                // Row spans are counted down after each row, but only for indexes below the number
                // of distinct single-span column indexes found above.
                for (int rowSpanIndex = 0; rowSpanIndex < baseColumnWidths.Count; rowSpanIndex++)
                {
                    if (rowSpans.ContainsKey(rowSpanIndex) && rowSpans[rowSpanIndex] > 0)
                    {
                        rowSpans[rowSpanIndex]--;
                    }
                }

                // Every row advances y by its own Height, including rows partly covered by a
                // RowSpan from above.
                y += Convert.ToDecimal(row.Attributes["Height"].Value);
            }
        }

        /// <summary>
        /// Computes heights bottom-up and writes them back as Height attributes formatted to two
        /// decimals. A Layout sums its rows, a Row takes its tallest cell, a Column takes its first
        /// child, and a Label grows with its line count. An existing Height acts as a minimum.
        /// Elements with other names get 0 unless they already carry a Height.
        /// </summary>
        public decimal GetHeight(XmlNode element)
        {
            decimal height = 0;

            switch (element.Name)
            {
                case "Layout":
                    foreach (XmlNode row in element.ChildNodes)
                    {
                        height += GetHeight(row);
                    }
                    break;
                case "Row":
                    foreach (XmlNode column in element.ChildNodes)
                    {
                        height = Math.Max(height, GetHeight(column));
                    }
                    break;
                case "Column":
                    if (element.FirstChild != null)
                    {
                        height = GetHeight(element.FirstChild);
                    }
                    break;
                case "Label":
                    // Example: a label with three lines gives 1.5 + 1.25 × 2 = 4.00.
                    height = 1.5m + 1.25m * (element.Attributes["Text"].Value.Split('\n').Length - 1);
                    break;
            }

            // ExpandHeight runs after the rows have been measured, because it reads the Height
            // attributes those calls just wrote.
            if (element.Name == "Layout")
            {
                ExpandHeight(element);
            }

            // An explicit Height is never shrunk. The result is the larger of the measured and
            // declared heights.
            if (element.Attributes["Height"] != null)
            {
                height = Math.Max(height, Convert.ToDecimal(element.Attributes["Height"].Value));
            }
            else
            {
                element.Attributes.Append(element.OwnerDocument.CreateAttribute("Height"));
            }

            element.Attributes["Height"].Value = height.ToString("0.00");

            return height;
        }

        /// <summary>
        /// Computes widths bottom-up and writes them back as Width attributes formatted to two
        /// decimals. A Row sums its cells, a Column takes its first child, and a Label takes its
        /// widest line. A Layout's width comes from ExpandWidth after its rows are sized. An
        /// existing Width acts as a minimum.
        /// </summary>
        public decimal GetWidth(XmlNode element)
        {
            decimal width = 0;
                       
            switch (element.Name)
            {
                case "Layout":
                    foreach (XmlNode row in element.ChildNodes)
                    {
                        // The row widths are not summed here. The calls are made so that every
                        // cell gets its Width attribute before ExpandWidth reads those attributes.
                        GetWidth(row);
                    }
                    break;
                case "Row":
                    foreach (XmlNode column in element.ChildNodes)
                    {
                        width += GetWidth(column);
                    }
                    break;
                case "Column":
                    // A Column that already has a Width and holds a Label keeps its declared
                    // width. The label is not measured, and the label element gets no Width
                    // attribute.
                    if (element.FirstChild != null && (element.FirstChild.Name != "Label" || element.Attributes["Width"] == null))
                    {
                        width = GetWidth(element.FirstChild);
                    }
                    break;
                case "Label":
                    string[] lines = element.Attributes["Text"].Value.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        // Each line is measured in pixels in Helvetica 10 and divided by 14.
                        // Example: lines measuring 70 and 42 pixels give max(5, 3) = 5.00.
                        width = Math.Max(width, (decimal)TextRenderer.MeasureText(line, new Font("Helvetica", 10)).Width / 14m);
                    }
                    break;
            }
            
            if (element.Name == "Layout")
            {
                // For a Layout, the aligned sum of per-index widths from ExpandWidth replaces the
                // 0 left by the switch.
                width = ExpandWidth(element);
            }

            if (element.Attributes["Width"] != null)
            {
                width = Math.Max(width, Convert.ToDecimal(element.Attributes["Width"].Value));
            }
            else
            {
                element.Attributes.Append(element.OwnerDocument.CreateAttribute("Width"));
            }

            element.Attributes["Width"].Value = width.ToString("0.00");

            return width;
        }

        #endregion

        /// <summary>
        /// Runs a whole report. The read phase chooses groups, page-break level and sort order,
        /// evaluates each data set's columns, and opens a cursor per data set. The write phase then
        /// merges rows across data sets in sort order and, on each group break, emits aggregate
        /// rows, footers, page breaks and headers through the virtual hooks. groupValues and totals
        /// hold one entry per group level and are shared by every step.
        /// </summary>
        protected virtual void WriteReport(ReportProperties report, ReportContext context, string reportClassName)
        {
            List<string> columnNames = new List<string>();
            Dictionary<string, int> columnOrders = new Dictionary<string, int>();
            Dictionary<string, int> columnDefaultOrders = new Dictionary<string, int>();
            List<GroupProperties> groups = new List<GroupProperties>();
            List<ReportContext> contexts = new List<ReportContext>();            
            List<DataCursor> cursors = new List<DataCursor>();
            List<SortColumn> sortColumns = new List<SortColumn>();

            #region Read Report

            // With AutoGroup, only groups named in the context's Group list are used, ordered by
            // their position in that list. With AutoGroup but no Group value, the report has no
            // groups.
            if (report.AutoGroup && context["Group"] != null)
            {
                foreach (GroupProperties group in report.Groups)
                {
                    // The group name is placed inside quotes in the script text, and the contains
                    // check is evaluated by ScriptInterpreter against the report context.
                    if ((ScriptInterpreter.Evaluate((Script)("{List.Contains(Group, '" + group.Name + "')}"), context).AsBool() ?? false) && !groups.Contains(group))
                    {
                        group.Order = ScriptInterpreter.Evaluate((Script)("{List.IndexOf(Group, '" + group.Name + "')}"), context).AsInt() ?? 0;
                        groups.Add(group);
                    }
                }
            }
            else if (!report.AutoGroup)
            {
                groups = new List<GroupProperties>(report.Groups);
            }

            // Group order decides nesting: index 0 is the outermost level, and group break indexes
            // refer to this sorted list.
            groups.Sort((groupA, groupB) => groupA.Order.CompareTo(groupB.Order));

            // Used as a running sort order. Starting at Int32.MinValue gives group columns, then
            // the AutoSort columns, orders below any data set column with a larger SortOrder.
            int pageBreakOrder = Int32.MinValue;
            int pageBreakGroup = -1;
            foreach (GroupProperties group in groups)
            {
                // The loop keeps the last qualifying group, so when several groups request page
                // breaks, the innermost one sets pageBreakGroup.
                if(report.AutoPageBreak && (ScriptInterpreter.Evaluate((Script)("{List.Contains(PageBreak, '" + group.Name + "')}"), context).AsBool() ?? false) || !report.AutoPageBreak && group.PageBreak)
                {
                    pageBreakGroup = groups.IndexOf(group);
                }

                foreach (Group.ColumnProperties column in group.Columns)
                {
                    // Relies on Find returning a default SortColumn with a null Name when nothing
                    // matches, so each column is added only the first time.
                    if (sortColumns.Find(sortColumn => sortColumn.Name == column.Name).Name == null)
                    {
                        sortColumns.Add(new SortColumn(column.Name, column.SortDescending == true ? SortDirection.Descending : SortDirection.Ascending, pageBreakOrder++));
                    }
                }
            }

            // In aggregate mode, a synthetic innermost "Detail" group is added. Its columns are
            // filled in below with every column that has no total, so each distinct combination of
            // those values produces one aggregated row.
            if (report.Aggregate)
            {
                groups.Add(new GroupProperties() { Name = "Detail", Indent = false, Columns = new List<Group.ColumnProperties>() });
            }
            
            int detailIndentations = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                // Counts groups whose Indent is true or unset, because an unset Indent counts as
                // indented. Collapsed groups are subtracted later.
                detailIndentations += groups[i].Indent ?? true ? 1 : 0;
            }
        
            // With AutoSort, the columns named in the context's Sort list follow the group columns
            // in sort priority, skipping names already present.
            if (report.AutoSort && context["Sort"] != null)
            {
                foreach (string columnName in (List<string>)((ScriptValue)context["Sort"]).AsType(typeof(List<string>)))
                {
                    if(sortColumns.Find(sortColumn => sortColumn.Name == columnName).Name == null)
                    {
                        sortColumns.Add(new SortColumn(columnName, pageBreakOrder++));
                    }               
                }
            }

            // One totals dictionary per group level: totals[0] belongs to the outermost group and
            // the last one to the innermost.
            Dictionary<string, decimal>[] totals = new Dictionary<string,decimal>[groups.Count];
            for(int i = 0; i < groups.Count; i++)
            {
                totals[i] = new Dictionary<string, decimal>();
            }

            List<Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties>> columns = 
                new List<Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties>>();
            List<string> displayColumns = new List<string>();

            // Columns are evaluated per data set. columnNames keeps the union in first-seen order,
            // while columns[i] maps names to the evaluated columns of data set i.
            for (int i = 0; i < report.DataSets.Count; i++)
            {
                columns.Add(new Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties>());

                foreach (Dralenex.Compose.Report.DataSet.ColumnProperties column in report.DataSets[i].Columns)
                {
                    Dralenex.Compose.Report.DataSet.ColumnProperties.EvaluatedColumnProperties evaluatedColumn = column.Evaluate(context);

                    if(!columnNames.Contains(evaluatedColumn.Name))
                    {                        
                        columnNames.Add(evaluatedColumn.Name);
                        columnOrders[evaluatedColumn.Name] = evaluatedColumn.Order;
                        // The default order is the 1-based position of first appearance, used as a
                        // tie-breaker when Order values are equal.
                        columnDefaultOrders[evaluatedColumn.Name] = columnNames.Count;                       
                    }

                    columns[columns.Count - 1][evaluatedColumn.Name] = evaluatedColumn;

                    if (!displayColumns.Contains(evaluatedColumn.Name) && evaluatedColumn.Display)
                    {
                        displayColumns.Add(evaluatedColumn.Name);
                    }

                    if (sortColumns.Find(sortColumn => sortColumn.Name == evaluatedColumn.Name).Name == null)
                    {
                        sortColumns.Add(new SortColumn(evaluatedColumn.Name, evaluatedColumn.SortOrder));
                    }
                }
                   
                // Sorts by SortColumn.Order, then by the column's Order, then by first appearance.
                // It is re-sorted after each data set, so the Sort parameter sent with data set i
                // reflects the columns of sets 0 to i.
                sortColumns.Sort((sortA, sortB) => {
                    return sortA.Order == sortB.Order ?
                        !columnOrders.ContainsKey(sortA.Name) || !columnOrders.ContainsKey(sortB.Name) || columnOrders[sortA.Name] == columnOrders[sortB.Name] ?                        
                        !columnDefaultOrders.ContainsKey(sortA.Name) || !columnDefaultOrders.ContainsKey(sortB.Name) ? 0 : columnDefaultOrders[sortA.Name].CompareTo(columnDefaultOrders[sortB.Name]) :
                        columnOrders[sortA.Name].CompareTo(columnOrders[sortB.Name]) :                    
                        sortA.Order.CompareTo(sortB.Order);
                });

                // The data set URL template is expanded with the report parameters. The Sort
                // parameter is added only when AutoSort is on, and ExecuteUrl fetches the results
                // that back the cursor.
                if (report.DataSets[i].Url != null)
                {
                    SelectProperties result
                        = TemplateInterpreter.ExecuteUrl<SelectProperties>(SelectUrl(report.DataSets[i].Url.Execute<string>(context.Parameters), columns[columns.Count - 1], report.AutoSort ? sortColumns : null), context);
                    cursors.Add(new DataCursor(result.Results, result.ResultsIndex));
                }
                else
                {
                    // A data set without a URL gets a null cursor. MoreData and NextDataSet treat
                    // it as having no rows.
                    cursors.Add(null);
                }

                // Each data set's context exposes its evaluated columns, its cursor, and the
                // innermost totals dictionary (or null when there are no groups) on top of the
                // report parameters.
                contexts.Add(new ReportContext(new DataSetParameters(columns[columns.Count - 1], cursors[cursors.Count - 1], totals.Length > 0 ? totals[totals.Length - 1] : null, context.Parameters), context));
                // Moves each cursor forward and past rows its filters reject before any rows are
                // compared.
                MoveNext(report.DataSets[i], cursors[i], contexts[i], columnNames);
            }

            // reportGroups lists the groups collapsed into the detail area. With _DataOnly, that
            // is every group but the last. In aggregate mode, it is the group just outside the
            // synthetic Detail group.
            List<GroupProperties> reportGroups = new List<GroupProperties>();
            if (_DataOnly)
            {
                for (int i = 0; i < groups.Count - 1; i++)
                {
                    reportGroups.Add(groups[i]);
                }
            }
            else if (report.Aggregate)
            {
                if (groups.Count > 1)
                {
                    reportGroups.Add(groups[groups.Count - 2]);
                }

                // The synthetic group's columns become every column with no Total in any data set.
                // Finding even one such column empties reportGroups, so a group stays collapsed
                // only when every column is totalled.
                GroupProperties aggregateGroup = groups[groups.Count - 1];
                aggregateGroup.Columns = new List<Group.ColumnProperties>();                
                foreach (string columnName in columnNames)
                {
                    if(columns.Find(dictionary => dictionary.ContainsKey(columnName) && dictionary[columnName].Total != null) == null)
                    {
                        aggregateGroup.Columns.Add(new Group.ColumnProperties() { Name = columnName });

                        reportGroups.Clear();
                    }
                }                
            }

            // Columns not displayed by any data set are removed from columnNames here, after they
            // have already served for grouping and row filtering.
            List<string> hiddenColumns = columnNames.FindAll(columnName => !displayColumns.Contains(columnName));
            foreach (string columnName in hiddenColumns)
            {
                columnNames.Remove(columnName);
            }

            // Names the level that aggregate rows report under: the single collapsed group, or
            // "Detail" otherwise.
            string currentGroupName = "Detail";
            if (reportGroups.Count == 1)
            {
                currentGroupName = reportGroups[0].Name;
            }

            // Every group column starts as null, so CheckGroupValues finds a change on the first
            // row unless the values are loaded below.
            Hashtable[] groupValues = new Hashtable[groups.Count];
            for (int i = 0; i < groups.Count; i++)
            {
                groupValues[i] = new Hashtable();
                foreach (Group.ColumnProperties column in groups[i].Columns)
                {
                    groupValues[i][column.Name] = null;
                }
            }
            ReportContext groupContext = new ReportContext(new GroupParameters(groupValues, context.Parameters), context);

            // Each collapsed group removes one indentation if it is indented, and adds its Detail
            // column count, or 1, to the width of header rows.
            int reportGroupColumnCount = 0;
            foreach (GroupProperties group in reportGroups)
            {
                if (group.Indent ?? true)
                {
                    detailIndentations--;
                }

                if (group.Detail != null)
                {
                    reportGroupColumnCount += group.Detail.Columns.Count;
                }
                else
                {
                    reportGroupColumnCount++;
                }
            }

            // NextDataSet does not advance any cursor, so this only reads the first row to be
            // written and stores its group values. The first row therefore does not count as a
            // group break.
            int newGroup = NextDataSet(cursors, sortColumns, contexts);
            if(newGroup != -1)
            {
                LoadGroupValues(contexts[newGroup], groups, groupValues);
            }

            InitializeTotalValues(columnNames, totals, columns);

            // The final display order is by column Order, then by first appearance. Every name has
            // entries in both dictionaries because they were recorded together.
            columnNames.Sort((columnNameA, columnNameB) => {
                return columnOrders[columnNameA] == columnOrders[columnNameB] ? columnDefaultOrders[columnNameA].CompareTo(columnDefaultOrders[columnNameB]) : columnOrders[columnNameA].CompareTo(columnOrders[columnNameB]);
            });
            #endregion

            #region Write Report            

            // Logical page numbers start at 1 and increase with each group break at or outside the
            // page-break level.
            int logicalPageNbr = 1;
            ReportBeg(reportClassName);

            // When a page-break level exists, the first page's break is emitted before the column
            // titles, with group values already loaded from the first row.
            if(pageBreakGroup != -1)
            {
                PageBreak(groups, pageBreakGroup, columnNames, columns, groupContext, context, reportClassName, reportGroups, detailIndentations, logicalPageNbr);
            }

            ColumnTitles(columnNames, columns, groupContext, context, reportClassName, reportGroups, detailIndentations);
            
            BodyBeg();
            if (!_DataOnly)
            {
                // Opens headers for every level at the start. The span covers the visible columns
                // plus the columns of collapsed groups.
                GroupHeaders(groups, groupContext, 0, columnNames.Count + reportGroupColumnCount, reportClassName, reportGroups.Count > 0, detailIndentations);
            }

            if (MoreData(cursors))
            {
                while (MoreData(cursors))
                {
                    // Each pass handles exactly one row: the row from the data set that sorts
                    // first.
                    newGroup = NextDataSet(cursors, sortColumns, contexts);

                    // The previous group values are compared before they are overwritten, giving
                    // the outermost level whose value changed on this row.
                    int changedGroup = CheckGroupValues(newGroup, contexts[newGroup], groups, groupValues);
                    if (changedGroup != -1)
                    {
                        if (report.Aggregate)
                        {                            
                            bool displayRow = false;
                            // Only an explicit false hides rows whose visible totals are all zero.
                            // Otherwise an AggregateRowDisplay script decides, and with neither
                            // setting every aggregate row is shown.
                            if (report.AggregateRowDisplayAllZeros == false)
                            {
                                // Uses the totals of the innermost level, or of the level just
                                // outside it when groups are collapsed. Example: with levels A, B
                                // and Detail and B collapsed, totals[1] is used.
                                Dictionary<string, decimal> totalsToUse = totals[totals.Length - (reportGroups.Count > 0 ? 2 : 1)];

                                foreach (string groupColumn in columnNames)
                                {
                                    if (totalsToUse.ContainsKey(groupColumn) && totalsToUse[groupColumn] != 0)
                                    {
                                        displayRow = true;
                                        break;
                                    }
                                }
                            }
                            else if (report.AggregateRowDisplay != null)
                            {
                                displayRow = report.AggregateRowDisplay.Execute<bool>(new TotalParameters(currentGroupName, new GroupFooterParameters(totals[totals.Length - (reportGroups.Count > 0 ? 2 : 1)], groupContext.Parameters)));
                            }
                            else
                            {
                                displayRow = true;
                            }
                            if (displayRow)
                            {
                                DetailAggregateRow(columnNames, columns, new ReportContext(new TotalParameters(currentGroupName, new GroupFooterParameters(
                                    totals[totals.Length - (reportGroups.Count > 0 ? 2 : 1)], groupContext.Parameters)), context), reportClassName, reportGroups, detailIndentations);
                            }
                        }

                        // Footers come before the new values are loaded and before totals are
                        // cleared, so they see the finished group's values and sums. changedGroup
                        // is the outermost level to close.
                        if (!_DataOnly)
                        {
                            GroupFooters(columnNames, columns, groups, groupContext, totals, changedGroup, reportClassName, reportGroupColumnCount, detailIndentations, report.Aggregate);
                        }

                        // New group values are loaded before PageBreak and GroupHeaders, so those
                        // hooks see the group that is starting.
                        LoadGroupValues(contexts[newGroup], groups, groupValues);

                        // A break at or outside the page-break level starts a new logical page.
                        // With no page-break level (-1), no break index qualifies.
                        if (changedGroup <= pageBreakGroup)
                        {
                            logicalPageNbr++;
                            PageBreak(groups, pageBreakGroup, columnNames, columns, groupContext, context, reportClassName, reportGroups, detailIndentations, logicalPageNbr);
                        }
                        
                        // Totals are reset only after the footers and aggregate row have used
                        // them, so the new row below starts fresh sums at the changed levels.
                        ClearTotalValues(columnNames, totals, changedGroup);

                        if (!_DataOnly)
                        {                            
                            // After a page break, headers are reopened from level 0 so the new
                            // page repeats every header. Otherwise only the changed level and the
                            // levels inside it reopen.
                            GroupHeaders(groups, groupContext, changedGroup > pageBreakGroup ? changedGroup : 0, columnNames.Count + reportGroupColumnCount, 
                                reportClassName, reportGroups.Count > 0, detailIndentations);
                        }
                    }
                    else
                    {
                        // No break: the values are stored anyway, which also takes in values that
                        // Equals treated as equal.
                        LoadGroupValues(contexts[newGroup], groups, groupValues);
                    }

                    // The current row is added after any group break, so it counts toward the
                    // group that is starting, at every level.
                    UpdateTotals(groups, totals, columns[newGroup], contexts[newGroup]);

                    // In aggregate mode, rows are not written one by one. Their sums appear only
                    // in DetailAggregateRow output.
                    if (!report.Aggregate)
                    {                        
                        DetailRow(columnNames, columns[newGroup], cursors[newGroup], contexts[newGroup], newGroup, reportClassName, reportGroups, detailIndentations);
                    }

                    // Only the cursor that supplied this row moves forward. The other data sets
                    // keep their current rows for the next comparison.
                    MoveNext(report.DataSets[newGroup], cursors[newGroup], contexts[newGroup], columnNames);  

                    // After the last row, the final aggregate row and footers for every level,
                    // starting from 0, close the report. Without groups there is nothing to close.
                    if (!MoreData(cursors) && groups.Count > 0)
                    {
                        if (report.Aggregate)
                        {
                            bool displayRow = false;
                            if (report.AggregateRowDisplayAllZeros == false)
                            {
                                Dictionary<string, decimal> totalsToUse = totals[totals.Length - (reportGroups.Count > 0 ? 2 : 1)];

                                foreach (string groupColumn in columnNames)
                                {
                                    if (totalsToUse.ContainsKey(groupColumn) && totalsToUse[groupColumn] != 0)
                                    {
                                        displayRow = true;
                                        break;
                                    }
                                }
                            }
                            else if (report.AggregateRowDisplay != null)
                            {
                                displayRow = report.AggregateRowDisplay.Execute<bool>(new TotalParameters(currentGroupName, new GroupFooterParameters(totals[totals.Length - (reportGroups.Count > 0 ? 2 : 1)], groupContext.Parameters)));
                            }
                            else
                            {
                                displayRow = true;
                            }
                            if (displayRow)
                            {
                                DetailAggregateRow(columnNames, columns, new ReportContext(new TotalParameters(currentGroupName, new GroupFooterParameters(
                                    totals[totals.Length - (reportGroups.Count > 0 ? 2 : 1)], groupContext.Parameters)), context), reportClassName, reportGroups, detailIndentations);
                            }
                        }
                        if (!_DataOnly)
                        {
                            GroupFooters(columnNames, columns, groups, groupContext, totals, 0, reportClassName, reportGroupColumnCount, detailIndentations, report.Aggregate);
                        }
                    }
                }               
            }
            else
            {
                // Reached only when no cursor has a row after filtering. The message spans the
                // indentation columns plus the visible columns.
                NoDataMessage(report.NoDataMessage, detailIndentations + columnNames.Count);                
            }
            
            BodyEnd();
            ReportEnd();
        }
        #endregion

        /// <summary>
        /// Moves a cursor forward and keeps moving past rows that the data set rejects: rows whose
        /// RowDisplay script returns false, or rows that are all zeros when the RowDisplayAllZeros
        /// script returns false. A null cursor is left alone.
        /// </summary>
        private void MoveNext(DataSetProperties dataSet, DataCursor cursor, ReportContext context, List<string> columnNames)
        {
            if (cursor != null)
            {
                cursor.MoveNext();
            }
            // The scripts are evaluated with the data set's context parameters, which go with this
            // cursor, and the loop stops as soon as the cursor reports RowNumber -1.
            while (cursor != null && cursor.RowNumber != -1 && ((dataSet.RowDisplay != null && !dataSet.RowDisplay.Execute<bool>(context.Parameters)) ||
                (dataSet.RowDisplayAllZeros != null && dataSet.RowDisplayAllZeros.Execute<bool>(context.Parameters) == false && AllZeros(context, columnNames))))
            {
                cursor.MoveNext();
            }
        }

        /// <summary>
        /// True unless some listed column holds a non-zero decimal. Nulls, strings and other types
        /// count as zero, and an empty column list gives true.
        /// </summary>
        private bool AllZeros(ReportContext context, List<string> columnNames)
        {
            foreach (string columnName in columnNames)
            {
                object value = context[columnName];

                if (value != null && value.GetType() == typeof(decimal) && (decimal)value != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Output hook for one row in non-aggregate mode. It is called after the row is added to
        /// the totals, with the index of the data set that supplied it.
        /// </summary>
        protected virtual void DetailRow(List<string> columnNames, Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties> dictionary, DataCursor dataCursor, 
            ReportContext reportContext, int currentDataSet, string reportClassName, List<GroupProperties> collapsedGroups, int detailIndentations)
        {

        }

        /// <summary>
        /// Output hook for closing groups. newGroup is the outermost level that changed, or 0 at
        /// the end of data, and totals still hold the finished groups' sums.
        /// </summary>
        protected virtual void GroupFooters(List<string> columnNames, List<Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties>> columns, List<GroupProperties> groups, ReportContext groupContext, 
            Dictionary<string, decimal>[] totals, int newGroup, string reportClassName, int collapsedGroupColumnCount, int detailIndentations, bool aggregate)
        {

        }

        /// <summary>
        /// Output hook for one aggregated row in aggregate mode. reportContext carries the chosen
        /// level's totals and the current group name.
        /// </summary>
        protected virtual void DetailAggregateRow(List<string> columnNames, List<Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties>> columns, ReportContext reportContext, 
            string reportClassName, List<GroupProperties> collapsedGroups, int detailIndentations)
        {

        }

        /// <summary>
        /// Output hook for opening groups. groupIndex is the first level to open, and
        /// collapseLastGroup is true whenever any group is collapsed into the detail area.
        /// </summary>
        protected virtual void GroupHeaders(List<GroupProperties> groups, ReportContext groupContext, int groupIndex, int colSpan, string reportClassName, bool collapseLastGroup, int detailIndentations)
        {

        }

        /// <summary>
        /// Output hook called once, after the first page break and before BodyBeg.
        /// </summary>
        protected virtual void ColumnTitles(List<string> columnNames, List<Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties>> columns, ITemplateContext groupContext, ReportContext context, 
            string reportClassName, List<GroupProperties> collapsedGroups, int detailIndentations)
        {

        }

        /// <summary>
        /// Output hook called first, before any page break or titles.
        /// </summary>
        protected virtual void ReportBeg(string reportClassName)
        {

        }

        /// <summary>
        /// Output hook called last, after BodyEnd.
        /// </summary>
        protected virtual void ReportEnd()
        {

        }

        /// <summary>
        /// Output hook called at the start when a page-break level exists, and again on each break
        /// at or outside that level, with the new group values already loaded.
        /// </summary>
        protected virtual void PageBreak(List<GroupProperties> groups, int pageBreakGroup, List<string> columnNames, List<Dictionary<string, DataSet.ColumnProperties.EvaluatedColumnProperties>> columns, ReportContext groupContext, ReportContext context, string reportClassName,
            List<GroupProperties> collapsedGroups, int detailIndentations, int logicalPageNbr)
        {

        }

        /// <summary>
        /// Output hook that opens the body section before the first group headers.
        /// </summary>
        protected virtual void BodyBeg()
        {

        }

        /// <summary>
        /// Output hook that closes the body section, whether or not any data was written.
        /// </summary>
        protected virtual void BodyEnd()
        {

        }

        /// <summary>
        /// Output hook used instead of rows when no data set has a displayable row. colSpan is the
        /// width the message should cover.
        /// </summary>
        protected virtual void NoDataMessage(string noDataMessage, int colSpan)
        {

        }
    }

}
