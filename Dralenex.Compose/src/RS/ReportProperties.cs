using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Dralenex.Compose.RS.Report;
using Dralenex.Select;
using Dralenex.System;

namespace Dralenex.Compose.RS
{
    /// <summary>
    /// Organizes a list of records into a multi-level/grouped table with totals and sub-totals.
    /// Supports additional formatting for display purposes.
    /// </summary>
    [TemplateChildren(typeof(DataSetElementProperties), typeof(GroupElementProperties), typeof(ColumnElementProperties), typeof(LinkProperties), typeof(CriteriaProperties), typeof(VersionProperties))]
    [Template("Compose/Table")]
    public class ReportProperties : ComposeElementProperties
    {
        /// <summary>
        /// Set to <c>true</c> to aggregate the columns that have aggregate elements, using the last defined group.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool? Aggregate;

        /// <summary>
        /// Set to <c>true</c> to determine the width of columns without a defined width from their titles and values.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool AutoColumnWidth;

        /// <summary>
        /// Set to <c>true</c> to determine the display and order of columns from the Display list.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool AutoDisplay;

        /// <summary>
        /// Set to <c>true</c> to include and order groups according to the Group list.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool AutoGroup;

        /// <summary>
        /// Set to <c>true</c> to break pages on the group named by the PageBreak value.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool AutoPageBreak;

        /// <summary>
        /// Set to <c>true</c> to determine aggregation and the aggregated columns from the Aggregate list.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool AutoAggregate;

        /// <summary>
        /// Set to <c>true</c> to pass the report columns as the Select parameter of the data set queries.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool AutoSelect;

        /// <summary>
        /// Set to <c>true</c> to determine the sort columns from the Sort and SortDescending lists and pass them to the data set queries.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool AutoSort;

        /// <summary>
        /// If not specified for each column, initialize each column with an order number starting with this number.
        /// </summary>
        [OptionalTemplateAttribute]
        public int? DefaultColumnOrder;

        /// <summary>
        /// Set to <c>true</c> to display zeros in the Aggregate row.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool AggregateRowDisplayZeros;

        /// <summary>
        /// Closure that is evaluated to replace the value of a column in the Aggregate or Total row.
        /// </summary>
        [OptionalTemplateAttribute]
        public ScriptClosure AggregateRowDisplay;

        /// <summary>
        /// Closure that is evaluated to set the highlighting background of a row.
        /// </summary>
        [OptionalTemplateAttribute]
        public ScriptClosure RowHighlight;

        /// <summary>
        /// Closure that is evaluated to set the CSS class or CSS style of a row.
        /// </summary>
        [OptionalTemplateAttribute]
        public ScriptClosure RowHighlightStyle;

        /// <summary>
        /// Set a constant value for the height of the detail rows (an aggregate or total row will be taller, if needed).
        /// Set to null to let the row heights vary based on its display content (which may require wrapping).
        /// </summary>
        [OptionalTemplateAttribute]
        public decimal? RowHeight;

        /// <summary>
        /// Name of the map label column name for use in Microsoft Virtual Earth maps.
        /// If not specified, defaults to the name of the first column of the group being mapped.
        /// </summary>
        [OptionalTemplateAttribute]
        public string MapLabelColumnName;

        /// <summary>
        /// Name of the map value column name for use in Microsoft Virtual Earth maps.
        /// If not specified, defaults to the name of the column with the Total element.
        /// </summary>
        [OptionalTemplateAttribute]
        public string MapValueColumnName;

        /// <summary>
        /// Heading of the report.  Use plural tenses.
        /// </summary>
        [OptionalTemplateAttribute]
        public string Title;

        /// <summary>
        /// The type of chart to display above the report.
        /// </summary>
        [OptionalTemplateAttribute]
        public string ChartType;

        /// <summary>
        /// Title to display above the chart.  Defaults to the column totals captions to be displayed on the chart.
        /// </summary>
        [OptionalTemplateAttribute]
        public string ChartTitle;

        /// <summary>
        /// Additional instructions to pass to the Google Charts engine for rendering purposes.
        /// <c>See https://google-developers.appspot.com/chart/interactive/docs/gallery for valid options.</c>
        /// </summary>
        [OptionalTemplateAttribute]
        public string ChartOptions;

        /// <summary>
        /// Set to <c>true</c> to use single-page mode.  In single-page mode, the search criteria are rendered above the report.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool ?SinglePage;

        /// <summary>
        /// Set to <c>true</c> to render a report header with the current version tag, execution time, and last error (if any).
        /// </summary>
        [OptionalTemplateAttribute]
        public bool? Header;

        /// <summary>
        /// Set to <c>true</c> to render a report footer with the number of rows returned on the screen, the number of rows in the database, and an Export button (for PDF or Excel).
        /// </summary>
        [OptionalTemplateAttribute]
        public bool? Footer;

        [OptionalTemplateAttribute]
        public bool? Statistics;

        /// <summary>
        /// Set to LANDSCAPE or PORTRAIT.
        /// </summary>
        [OptionalTemplateAttribute]
        public string PrintOrientation;

        /// <summary>
        /// Set to LETTER or LEGAL (or any other valid ceTe.DynamicPDF.PageSize constant).
        /// </summary>
        [OptionalTemplateAttribute]
        public string PrintSize;

        /// <summary>
        /// Set to <c>true</c> to evaluate the links at render time instead of at execution time.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool EvaluateLinks;

        [OptionalTemplateAttribute]
        public bool Scroll = true;

        public List<DataSetProperties> DataSets;
        public List<GroupProperties> Groups;
        public List<ColumnProperties> Columns;
        public List<LinkProperties> Links;
        public CriteriaProperties Criteria;
        public VersionProperties Version;
        public ReportCursor Cursor;
        public int RowsProcessed;
        public TimeSpan ElapsedTime;
        private ReportContext _Context;
        private object _ContextLock = new object();
        public bool CompareSort(List<ReportColumn> sort1, List<ReportColumn> sortDescending1, List<ReportColumn> sort2, List<ReportColumn> sortDescending2)
        {
            /* evaluate whether sorting keys are in comparable order, to minimize sorting unnecessarily */

            /* compare ordered lists */
            if (sort1 == null && sort2 == null)
            {
                // Both ascending lists absent counts as equal, and the descending lists are then
                // not checked.
                return true;
            }
            if (sort1 == null || sort2 == null)
            {
                return false;
            }
            if (sort1.Count != sort2.Count)
            {
                return false;
            }
            for (int index = 0; index < sort1.Count; index++)
            {
                if (sort1[index].Name != sort2[index].Name)
                {
                    return false;
                }
            }

            /* compare reverse-ordered lists */
            if (sortDescending1 == null && sortDescending2 == null)
            {
                return true;
            }
            if (sortDescending1 == null || sortDescending2 == null)
            {
                return false;
            }
            if (sortDescending1.Count != sortDescending2.Count)
            {
                return false;
            }
            for (int index = 0; index < sortDescending1.Count; index++)
            {
                if (sortDescending1[index].Name != sortDescending2[index].Name)
                {
                    return false;
                }
            }
            // Both lists match name for name, in order, so the sorts are treated as equivalent.
            return true;
        }
        /// <summary>
        /// Create a report compilation context for a base report template.
        /// </summary>
        /// <param name="context">The execution context of the report.</param>
        public void CreateContext(ITemplateContext context)
        {
            CreateContext(context, null, null, null);
        }
        /// <summary>
        /// Create a report compilation context for a report child-template.
        /// </summary>
        /// <param name="context">The execution context of the report.</param>
        /// <param name="results">Enumerators for each data set returned from the database.</param>
        /// <param name="sort">Additional dynamic sort column names to apply to the report.</param>
        /// <param name="sortDescending">Additional dynamic reverse-sort column names to apply to the report.</param>
        public void CreateContext(ITemplateContext context, DataCursor[] results, List<string> sort, List<string> sortDescending)
        {
            // The lock serializes context creation with QueryData and LoadData, which read and
            // clear the same context.
            lock (this._ContextLock)
            {
                this._Context = new ReportContext();
                this._Context.TemplateContext = context;
                this._Context.Data = new ReportContext.DataContext[this.DataSets.Count];
                for (int index = 0; index < this._Context.Data.Length; index++)
                {
                    ReportContext.DataContext data = new ReportContext.DataContext()
                    {
                        DataSet = this.DataSets[index]
                    };
                    // Child templates pass cursors that are already open. Each is advanced once
                    // here so MoreData reflects its first record, as the merge in LoadData
                    // expects.
                    if (results != null)
                    {
                        // results must have at least as many entries as DataSets, indexed the same
                        // way.
                        data.Results = results[index];
                        data.MoreData = data.Results.MoveNext();
                    }
                    this._Context.Data[index] = data;
                }
                this._Context.DetailCursor = new ReportCursor("detail", this.Trace);
                /* initialize ordering for group sorting */
                foreach (GroupProperties group in this.Groups)
                {
                    foreach (Report.Group.ColumnProperties column in group.Columns)
                    { this._Context.DetailCursor.AddColumn(column, this.DefaultColumnOrder); }
                }
                /* initialize column definitions from report definition before the data is loaded for efficiency */
                foreach (ColumnProperties column in this.Columns)
                {
                    ReportColumn reportColumn = this._Context.DetailCursor.AddColumn(column, this.DefaultColumnOrder);
                    // DefinitionOrder is the column count right after the add, so it is 1-based in
                    // definition sequence.
                    reportColumn.DefinitionOrder = this._Context.DetailCursor.Columns.Count;
                }
                /* initialize column definitions from data set definition before the data is loaded (required for Aggregate feature) */
                foreach (DataSetProperties dataSet in this.DataSets)
                {
                    foreach (Report.DataSet.ColumnProperties column in dataSet.Columns)
                    {
                        ReportColumn reportColumn = this._Context.DetailCursor.AddColumn(dataSet, column, this.DefaultColumnOrder);
                        // Data set columns already defined by the report keep their earlier
                        // definition order.
                        if (reportColumn.DefinitionOrder == null) { reportColumn.DefinitionOrder = this._Context.DetailCursor.Columns.Count; }
                    }
                    /* save a column for the data set type */
                    if (dataSet.Type != null)
                    {
                        ReportColumn reportColumn = this._Context.DetailCursor.AddDataSetColumn(dataSet, "DataSet", this.DefaultColumnOrder);
                        reportColumn.DefinitionOrder = this._Context.DetailCursor.Columns.Count;
                    }
                    /* save a column for dynamic sorting */
                    ReportColumn sortReportColumn = this._Context.DetailCursor.AddDataSetColumn(dataSet, "DataSetSort", this.DefaultColumnOrder);
                    sortReportColumn.DefinitionOrder = this._Context.DetailCursor.Columns.Count;
                }
                /* initialize a unique group column set for each group */
                foreach (GroupProperties group in this.Groups)
                {
                    group.Cursor = new ReportGroupCursor(group.Name + " group", this.Trace);
                    // Each group cursor gets the columns of every group up to and including
                    // itself. For groups A, B and C, B's cursor holds A's and B's columns.
                    foreach (GroupProperties otherGroup in this.Groups)
                    {
                        foreach (Report.Group.ColumnProperties column in otherGroup.Columns)
                        {
                            group.Cursor.AddColumn(this._Context.DetailCursor.Columns[column.Name]);
                        }
                        if (group == otherGroup) { break; }
                    }
                }
                /* initialize a report context specific to the aggregate feature */
                if (this.Aggregate == true)
                {
                    /* pop the highest-level group for the aggregate components */
                    this._Context.AggregateGroup = this.Groups[this.Groups.Count - 1];
                    this.Groups.RemoveAt(this.Groups.Count - 1);
                    this._Context.AggregateCursor = new ReportCursor("aggregate", this.Trace);
                    for (int index = 0; index < this._Context.DetailCursor.GroupColumnCount; index++)
                    {
                        // The leading group columns are cloned so the aggregate cursor does not
                        // share them with the detail cursor.
                        ReportColumn reportColumn = this._Context.AggregateCursor.AddColumn((ReportColumn)this._Context.DetailCursor.Columns[index].Clone(), true);
                        reportColumn.DefinitionOrder = this._Context.AggregateCursor.Columns.Count;
                    }
                    for (int index = 0; index < this._Context.AggregateGroup.Detail.Columns.Count; index++)
                    {
                        ReportColumn reportColumn = this._Context.AggregateCursor.AddColumn(this._Context.AggregateGroup.Detail.Columns[index], this.DefaultColumnOrder);
                        reportColumn.DefinitionOrder = this._Context.AggregateCursor.Columns.Count;
                    }
                    for (int index = this._Context.DetailCursor.GroupColumnCount; index < this._Context.DetailCursor.Columns.Count; index++)
                    {
                        if (this._Context.DetailCursor.Columns[index].GetAggregateValue() != null || this._Context.DetailCursor.Columns[index].GetTotal() != null)
                        {
                            ReportColumn reportColumn = (ReportColumn)this._Context.DetailCursor.Columns[index].Clone();
                            // The clone keeps a link to its detail column as the source of its
                            // aggregated values.
                            reportColumn.AggregateColumn = this._Context.DetailCursor.Columns[index];
                            // The definition order is shifted past the aggregate group's detail
                            // columns, which were added just before.
                            reportColumn.DefinitionOrder = reportColumn.DefinitionOrder + this._Context.AggregateGroup.Detail.Columns.Count;
                            this._Context.AggregateCursor.AddColumn(reportColumn, false);
                        }
                    }
                    this.Cursor = this._Context.AggregateCursor;
                }
                else
                {
                    this.Cursor = this._Context.DetailCursor;
                }
                /* initialize the sorting keys */
                if (sort != null)
                {
                    for (int index = 0; index < this._Context.Data.Length; index++)
                    {
                        ReportContext.DataContext data = this._Context.Data[index];
                        data.Sort = new List<ReportColumn>();
                        for (int sortIndex = 0; sortIndex < sort.Count; sortIndex++)
                        {
                            ReportColumn column = this._Context.DetailCursor.Columns[sort[sortIndex]];
                            // Names that match no detail column are dropped from the sort.
                            if (column != null) { data.Sort.Add(column); }
                        }
                    }
                }
                if (sortDescending != null)
                {
                    for (int index = 0; index < this._Context.Data.Length; index++)
                    {
                        ReportContext.DataContext data = this._Context.Data[index];
                        data.SortDescending = new List<ReportColumn>();
                        for (int sortIndex = 0; sortIndex < sortDescending.Count; sortIndex++)
                        {
                            ReportColumn column = this._Context.DetailCursor.Columns[sortDescending[sortIndex]];
                            if (column != null) { data.SortDescending.Add(column); }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Determine the set of columns to select for the given data set.  Returns all given columns in their order.
        /// </summary>
        /// <param name="dataSet">The data set to analyze.</param>
        /// <param name="columns">The list of columns to analyze.</param>
        /// <returns>The list of columns to be selected in the data set.</returns>
        public List<ReportColumn> DataSetSelect(DataSetProperties dataSet, ReportColumnCollection columns)
        {
            List<ReportColumn> orderedColumns = new List<ReportColumn>();
            foreach (ReportColumn column in columns)
            {
                orderedColumns.Add(column);
            }
            return orderedColumns;
        }
        /// <summary>
        /// Determine the list of sorting columns for a data set.
        /// </summary>
        /// <param name="dataSet">The data set to sort, or <see cref="NullDataSet"/> for the combined sort.</param>
        /// <param name="columns">The list of columns to evaluate.</param>
        /// <param name="aggregate">Whether the aggregate pass is being executed.</param>
        /// <returns>The list of columns to include in the sort.</returns>
        public List<ReportColumn> DataSetSort(DataSetProperties dataSet, ReportColumnCollection columns, bool aggregate)
        {
            List<ReportColumn> orderedColumns = new List<ReportColumn>();
            List<double> sortOrder = new List<double>();
            // only evaluate the columns of the sorting data set (if it exists)
            if (dataSet != ReportProperties.NullDataSet)
            {
                foreach (ReportColumn column in columns)
                {
                    // For a specific data set, only sort columns that have no value for that set
                    // are passed to its query.
                    if (column.GetSort() && column.GetValue(dataSet) == null)
                    {
                        // in Aggregate mode, order by non-aggregate columns only
                        if (this.Aggregate != true || (column.GetTotal() == null && column.GetAggregateValue() == null))
                        {
                            orderedColumns.Add(column);
                            sortOrder.Add(column.GetSortOrder());
                        }
                    }
                }
            }
            else
            {
                // the detail sort has to control when evaluating in Aggregate mode
                if (this.Aggregate == true && aggregate == false)
                {
                    foreach (ReportColumn column in columns)
                    {
                        // in Aggregate mode, order by non-aggregate columns only
                        if (column.GetSort() && column.GetTotal() == null && column.GetAggregateValue() == null)
                        {
                            orderedColumns.Add(column);
                            sortOrder.Add(column.GetSortOrder());
                        }
                    }
                }
                // the aggregate sort should leave out the columns of the aggregate group
                else if (this.Aggregate == true && aggregate != false)
                {
                    foreach (ReportColumn column in columns)
                    {
                        if (column.GetSort())
                        {
                            // In the aggregate pass, columns belonging to the aggregate group are
                            // left out of the sort. The name match ignores case.
                            if (this._Context.AggregateGroup.Columns.FindIndex(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)) == -1)
                            {
                                orderedColumns.Add(column);
                                sortOrder.Add(column.GetSortOrder());
                            }
                        }
                    }
                }
                else
                {
                    foreach (ReportColumn column in columns)
                    {
                        if (column.GetSort())
                        {
                            orderedColumns.Add(column);
                            sortOrder.Add(column.GetSortOrder());
                        }
                    }
                }
            }
            // special case: if the DataSet column is defined and the DataSetSort column has been requested, but not the DataSet column, then insert the DataSet column before it to allow for determining buffer column indexes
            if (columns.Contains("DataSet") && orderedColumns.Contains(columns["DataSet"]) && columns.Contains("DataSetSort") && !orderedColumns.Contains(columns["DataSetSort"]))
            {
                int dataSetSortIndex = orderedColumns.IndexOf(columns["DataSet"]);
                orderedColumns.Insert(dataSetSortIndex, columns["DataSetSort"]);
                sortOrder.Insert(dataSetSortIndex, sortOrder[dataSetSortIndex]);
            }
            /* keep the columns with sort order -2 or 1 in their original sequence */
            for (int index = 0; index < sortOrder.Count; index++)
            {
                double roundedSortOrder = Math.Truncate(sortOrder[index]);
                if (roundedSortOrder == -2 || roundedSortOrder == 1)
                {
                    // Columns whose truncated sort order is -2 or 1 get index/int.MaxValue added,
                    // so ties keep their list sequence under Array.Sort, which is not stable. For
                    // example, three columns at order 1 become 1, 1 + 1/2147483647 and 1 +
                    // 2/2147483647.
                    sortOrder[index] = roundedSortOrder + (double)index / int.MaxValue;
                }
            }
            ReportColumn[] columnArray = orderedColumns.ToArray();
            double[] sortOrderArray = sortOrder.ToArray();
            Array.Sort(sortOrderArray, columnArray);
            orderedColumns = new List<ReportColumn>(columnArray);
            return orderedColumns;
        }
        /// <summary>
        /// Load data from the cursor into the report.
        /// </summary>
        [DralenexException]
        public void LoadData()
        {
            lock (this._ContextLock)
            {
                if (this._Context != null)
                {
                    List<ReportColumn> sort = null;
                    List<ReportColumn> sortDescending = null;
                    sort = DataSetSort(ReportProperties.NullDataSet, this._Context.DetailCursor.Columns, false);
                    sortDescending = sort.FindAll(c => c.GetSortDescending() == true);
                    this._Context.DetailCursor.BeginLoadData();
                    ReportContext.DataContext[] data = this._Context.Data;
                    // test for table sorting
                    bool dataSetSort = true;
                    for (int index = 0; index < data.Length; index++)
                    {
                        // The merge can be skipped only when every data set is a DataView. A
                        // single non-DataView result forces the manual merge.
                        if (!(data[index].Results.IDataBuffer is DataView))
                        {
                            dataSetSort = false;
                            break;
                        }
                    }
                    if (!dataSetSort)
                    {
                        // manually interlace table data
                        ReportContext.DataContext.DataComparer dataComparer = new ReportContext.DataContext.DataComparer() { Columns = this._Context.DetailCursor.Columns };
                        // The initial sort sets up the merge order from each data set's current
                        // record. MoreData must already hold the first MoveNext result, which
                        // CreateContext or QueryData sets.
                        Array.Sort(data, dataComparer);
                        // This is a k-way merge. data[0] always holds the record that sorts first,
                        // so each pass loads one record and then bubbles data[0] down to its place
                        // among the other data sets.
                        while (data[0].MoreData)
                        {
                            this._Context.DetailCursor.LoadData(data[0].DataSet, data[0].Results, sort);
                            data[0].MoreData = data[0].Results.MoveNext();
                            for (int index = 1; index < data.Length; index++)
                            {
                                // The rest of the array is already ordered, so the bubbling can
                                // stop at the first pair that is in order. Each step then costs at
                                // most data.Length - 1 comparisons.
                                if (dataComparer.Compare(data[index - 1], data[index]) <= 0) { break; }
                                ReportContext.DataContext swap = data[index];
                                data[index] = data[index - 1];
                                data[index - 1] = swap;
                            }
                        }
                    }
                    else
                    {
                        // (optimization) table data can be naturally interlaced by database sorting
                        for (int index = 0; index < data.Length; index++)
                        {
                            // Each DataView is assumed to be ordered by its query. The views are
                            // loaded one after another and the merge is left to the cursor.
                            this._Context.DetailCursor.LoadData(data[index].DataSet, data[index].Results.DataView, sort);
                        }
                    }
                    bool sortEquals = true;
                    for (int index = 0; index < data.Length; index++)
                    {
                        if (!this.CompareSort(sort, sortDescending, data[index].Sort, data[index].SortDescending))
                        {
                            sortEquals = false;
                            break;
                        }
                    }
                    // When every data set already came back in the requested order, passing null
                    // sort keys lets EndLoadData skip re-sorting.
                    if (sortEquals) { this._Context.DetailCursor.EndLoadData(null, null); }
                    else { this._Context.DetailCursor.EndLoadData(sort, sortDescending); }
                    if (this.Aggregate == true)
                    {
                        this._Context.AggregateGroup.Cursor.LoadData(this._Context.DetailCursor);
                        // set the parent group of the last detail line to the aggregate group so it will end
                        this._Context.DetailCursor.ParentGroup = this._Context.AggregateGroup;
                        // get the sort keys after the column loader has initialized the column data and order sorting
                        List<ReportColumn> aggregateSort = DataSetSort(ReportProperties.NullDataSet, this._Context.AggregateCursor.Columns, true);
                        List<ReportColumn> aggregateSortDescending = aggregateSort.FindAll(c => c.GetSortDescending() == true);
                        this._Context.AggregateCursor.BeginLoadData(this._Context.DetailCursor);
                        this._Context.AggregateGroup.Cursor.Reset();
                        while (this._Context.AggregateGroup.Cursor.MoveNext())
                        {
                            this._Context.AggregateCursor.LoadData(this._Context.AggregateGroup.Cursor, this.AggregateRowDisplayZeros, this.AggregateRowDisplay, aggregateSort);
                        }
                        // The aggregate rows are re-sorted only when their sort keys differ from
                        // the detail sort.
                        if (this.CompareSort(aggregateSort, aggregateSortDescending, sort, sortDescending)) { this._Context.AggregateCursor.EndLoadData(null, null); }
                        else { this._Context.AggregateCursor.EndLoadData(aggregateSort, aggregateSortDescending); }
                        // warn when aggregation ratio is too low
                        if (this._Context.DetailCursor.RowCount > 1000 && (double)this._Context.AggregateCursor.RowCount / (double)this._Context.DetailCursor.RowCount < 0.333)
                        {
                            Log.Warning("Aggregated " + this._Context.DetailCursor.RowCount.ToString("#,##0") + " rows to " + this._Context.AggregateCursor.RowCount.ToString("#,##0"));
                        }
                    }
                    // it is necessary to prepare all the cursors from the last to the first group, because the parent link must be set
                    IReportCursor parentCursor = this.Cursor;
                    for (int index = this.Groups.Count - 1; index >= 0; index--)
                    {
                        this.Groups[index].Cursor.LoadData(parentCursor);
                        parentCursor.ParentGroup = this.Groups[index];
                        parentCursor = this.Groups[index].Cursor;
                    }
                    this.RowsProcessed += this.Cursor.RowCount;
                    if (this.AutoColumnWidth)
                    {
                        /* calculate best-fit column width based on content length if possible */
                        ReportCursor cursor = this.Aggregate == true ? this._Context.AggregateCursor : this._Context.DetailCursor;
                        foreach (ReportColumn column in cursor.Columns)
                        {
                            // Only columns without a defined width are sized.
                            if (column.GetWidth(0) == 0)
                            {
                                decimal titleLength = 0;
                                /* analyze the title length */
                                string title = column.GetTitle().Text;
                                if (title != null)
                                {
                                    // A '|' splits a title into display lines, so the longest line
                                    // sets the title length.
                                    foreach (string titleLine in title.Split('|'))
                                    {
                                        if (titleLength < titleLine.Length) { titleLength = titleLine.Length; }
                                    }
                                }
                                /* if there is no title, then determine base width from column width default */
                                if (titleLength == 0) { titleLength = column.GetWidth(); }
                                decimal valueLength = 0;
                                /* analyze a special column type (if there is one) */
                                DataType dataType = column.GetDataType();
                                if (dataType == DataType.String)
                                {
                                    int index = column.Index;
                                    // Only the first 10 rows are sampled for string length, which
                                    // keeps the cost bounded on large results.
                                    for (int row = 0; row < Math.Min(cursor.RowCount, 10); row++)
                                    {
                                        object value = cursor.Cursor.Columns[index].GetValue(row);
                                        if (value is string)
                                        {
                                            string s = (string)value;
                                            if (s != null && valueLength < s.Length)
                                            {
                                                valueLength = s.Length;
                                            }
                                        }
                                    }
                                }
                                else if (dataType == DataType.Date)
                                { valueLength = 8; }
                                else if (dataType == DataType.Number)
                                {
                                    if (column.GetTotal() == null) { valueLength = 7; }
                                    else { valueLength = 12; }
                                }
                                // The width is the larger of title and value lengths, clamped to
                                // 4..30. For example, the title "Customer|Name" gives 8 and string
                                // values up to 45 characters give 45, so the width is 30.
                                column.SetWidth(ReportProperties.NullDataSet, Math.Max(Math.Min(Math.Max(titleLength, valueLength), 30), 4));
                            }
                        }
                    }
                    // ProcessStart is set in QueryData, so this time span covers both the query
                    // and the load.
                    this.ElapsedTime = DateTime.Now.Subtract(this._Context.ProcessStart);
                    // The performance row is written only when the PerformanceLogEnabled setting
                    // is exactly "Y". Values go in as statement parameters.
                    if (this._Context.TemplateContext.Configuration.Settings["PerformanceLogEnabled"] == "Y")
                    {
                        NativeSqlStatement sql = new NativeSqlStatement();
                        sql.Sql("INSERT INTO [Dralenex].[PerformanceLog] ([Type], [Url], [UserID], [StartTime], [Duration])");
                        sql.Sql(" VALUES ('Data', :Url:, :UserID:, :StartTime:, :Duration:)");
                        sql.SetParameter("Url", this._Context.TemplateContext.HttpContext.Request.Url.PathAndQuery);
                        sql.SetParameter("UserID", this._Context.TemplateContext.User.Id);
                        sql.SetParameter("StartTime", this._Context.ProcessStart);
                        sql.SetParameter("Duration", this.ElapsedTime.TotalMilliseconds);
                        this._Context.TemplateContext.Configuration.DataSources["dralenex"].Execute(sql);
                    }
                    // Clearing the context makes any later LoadData or QueryData call a no-op
                    // until CreateContext runs again.
                    this._Context = null;
                }
            }
        }
        /// <summary>
        /// Acquire data from the configured data sources into the report.
        /// </summary>
        [DralenexException]
        public void QueryData()
        {
            lock (this._ContextLock)
            {
                if (this._Context != null)
                {
                    this._Context.ProcessStart = DateTime.Now;
                    // Results are already present when CreateContext received cursors for a child
                    // template. In that case the query step is skipped and only the column order
                    // is initialized.
                    if (this._Context.Data[0].Results == null)
                    {
                        List<string> urls = new List<string>();
                        if (this.AutoSort)
                        {
                            for (int i = 0; i < this._Context.Data.Length; i++)
                            {
                                List<ReportColumn> sort = this.DataSetSort(this._Context.Data[i].DataSet, this._Context.DetailCursor.Columns, false);
                                List<ReportColumn> sortDescending = sort.FindAll(c => c.GetSortDescending() == true);
                                if (this.AutoSelect)
                                {
                                    List<ReportColumn> select = this.DataSetSelect(this._Context.Data[i].DataSet, this._Context.DetailCursor.Columns);
                                    urls.Add(this.DataSets[i].Url.PrepareAndExecute<string>(new List<string>() { "Sort", "SortDescending", "Select" }, new ScriptClosureParameterValues(sort.ConvertAll(c => c.GetSourceName(this.DataSets[i])).ToArray(), sortDescending.ConvertAll(c => c.GetSourceName(this.DataSets[i])).ToArray(), select.ConvertAll(c => c.GetSourceName(this.DataSets[i])).ToArray())));
                                }
                                else
                                {
                                    urls.Add(this.DataSets[i].Url.PrepareAndExecute<string>(new List<string>() { "Sort", "SortDescending" }, new ScriptClosureParameterValues(sort.ConvertAll(c => c.GetSourceName(this.DataSets[i])).ToArray(), sortDescending.ConvertAll(c => c.GetSourceName(this.DataSets[i])).ToArray())));
                                }
                                // The sort each data set was queried with is kept. LoadData
                                // compares it with the combined sort to decide whether re-sorting
                                // can be skipped.
                                this._Context.Data[i].Sort = sort;
                                this._Context.Data[i].SortDescending = sortDescending;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < this._Context.Data.Length; i++)
                            {
                                if (this.AutoSelect)
                                {
                                    List<ReportColumn> select = this.DataSetSelect(this._Context.Data[i].DataSet, this._Context.DetailCursor.Columns);
                                    urls.Add(this.DataSets[i].Url.PrepareAndExecute<string>(new List<string>() { "Select" }, new ScriptClosureParameterValues(new object[] { select.ConvertAll(c => c.GetSourceName(this.DataSets[i])).ToArray() })));
                                }
                                else
                                {
                                    urls.Add(this.DataSets[i].Url.PrepareAndExecute<string>()); }
                            }
                        }
                        // The results are matched to data sets by position, so ExecuteUrls must
                        // return them in the order the URLs were added.
                        List<SelectProperties> results = new List<SelectProperties>(TemplateInterpreter.ExecuteUrls<SelectProperties>(urls, this._Context.TemplateContext, true));
                        for (int index = 0; index < this._Context.Data.Length; index++)
                        {
                            ReportContext.DataContext data = this._Context.Data[index];
                            data.Results = new DataCursor(results[index].Results, results[index].ResultsIndex);
                            data.MoreData = data.Results.MoveNext();
                        }
                    }
                    // initialize the column order
                    for (int dataIndex = 0; dataIndex < this._Context.Data.Length; dataIndex++)
                    {
                        for (int columnIndex = 0; columnIndex < this._Context.Data[dataIndex].Results.Columns.Count; columnIndex++)
                        {
                            // Columns discovered in the returned data keep any definition order
                            // they already have. New ones are numbered after all existing columns.
                            foreach (ReportColumn reportColumn in this._Context.DetailCursor.AddColumn(this._Context.Data[dataIndex].DataSet, this._Context.Data[dataIndex].Results.IDataBuffer, columnIndex, this.DefaultColumnOrder))
                            {
                                if (reportColumn.DefinitionOrder == null) { reportColumn.DefinitionOrder = this._Context.DetailCursor.Columns.Count; }
                            }
                        }
                    }
                }
            }
        }
        public List<GroupProperties> SortGroups(GroupProperties[] groups)
        {
            List<GroupProperties> ordered = new List<GroupProperties>();
            List<int> sortOrder = new List<int>();
            foreach (GroupProperties group in groups)
            {
                ordered.Add(group);
                // A group with no Order sorts after every group that has one.
                sortOrder.Add(group.Order ?? int.MaxValue);
            }
            for (int index = 0; index < sortOrder.Count; index++)
            {
                // Int32.MinValue ties are spread upward by their index. Index 0 stays at MinValue
                // and index 1 becomes MinValue + 1, so the ties keep their input sequence under
                // the unstable Array.Sort.
                if (sortOrder[index] == Int32.MinValue) { sortOrder[index] = Int32.MinValue + index; }
                // Unordered groups and int.MaxValue ties are packed into the top of the range,
                // ending at int.MaxValue. With 3 groups, index 0 maps to MaxValue - 2 and index 2
                // to MaxValue, so they stay in input order and cannot overflow.
                if (sortOrder[index] == Int32.MaxValue) { sortOrder[index] = Int32.MaxValue - sortOrder.Count + index + 1; }
            }
            GroupProperties[] groupsArray = ordered.ToArray();
            int[] sortOrderArray = sortOrder.ToArray();
            Array.Sort(sortOrderArray, groupsArray);
            return new List<GroupProperties>(groupsArray);
        }
        /// <summary>
        /// Creates a data set properties instance to be used in certain hypothetical contexts.
        /// </summary>
        public static DataSetProperties NullDataSet = new DataSetProperties();

        /// <summary>
        /// The execution context of the report.
        /// </summary>
        private class ReportContext : ITraceable
        {
            public ITemplateContext TemplateContext;
            public ReportContext.DataContext[] Data;
            public DateTime ProcessStart;
            public ReportCursor DetailCursor;
            public GroupProperties AggregateGroup;
            public ReportCursor AggregateCursor;
            public Dictionary<DataSetProperties, List<ReportColumn>> CurrentSort;

            public ReportContext()
            {
                this.CurrentSort = new Dictionary<DataSetProperties, List<ReportColumn>>();
            }

            public void Trace()
            {
                XmlTextWriter xml = new XmlTextWriter(new MemoryStream(), new UTF8Encoding(false));
                xml.Formatting = Formatting.Indented;
                xml.Indentation = 2;
                this.WriteTrace(xml, "TableContext");
                xml.Flush();
                Dralenex.System.Log.Xml("Table context initialized", Encoding.UTF8.GetString(((MemoryStream)xml.BaseStream).ToArray()));
            }

            public void WriteTrace(XmlTextWriter xml, string name)
            {
                xml.WriteStartElement(name);
                foreach (ReportContext.DataContext data in this.Data)
                {
                    data.WriteTrace(xml, "Input");
                }
                xml.WriteStartElement("Output");
                this.DetailCursor.WriteTrace(xml, "Detail");
                if (this.AggregateCursor != null)
                { this.AggregateCursor.WriteTrace(xml, "Aggregate"); }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            public class DataContext : ITraceable
            {
                public DataSetProperties DataSet;
                public List<ReportColumn> Sort;
                public List<ReportColumn> SortDescending;
                public DataCursor Results;
                public bool MoreData;
                /// <summary>
                /// This caches, per other data set, the buffer columns to compare with, so the
                /// merge does not rebuild them for every record.
                /// </summary>
                public Dictionary<ReportProperties.ReportContext.DataContext, List<DataBuffer.Column>> ComparableColumns;

                public DataContext() { this.ComparableColumns = new Dictionary<ReportContext.DataContext, List<DataBuffer.Column>>(); }

                // Cache comparable column lists so iteration through large tables is fast
                public List<DataBuffer.Column> GetComparableColumns(ReportContext.DataContext data, ReportColumnCollection columns)
                {
                    List<DataBuffer.Column> comparableColumns;
                    this.ComparableColumns.TryGetValue(data, out comparableColumns);
                    if (comparableColumns == null)
                    {
                        List<DataBuffer.Column> columns2;
                        comparableColumns = new List<Dralenex.System.DataBuffer.Column>();
                        columns2 = new List<Dralenex.System.DataBuffer.Column>();
                        // Use the first specified sort list; prefer the Sort list defined in this object, if not proceed to the data's object
                        // if neither sort list is specified, use the default column order
                        IEnumerable<ReportColumn> sort;
                        // The first non-empty list wins: this set's sort, then the other set's
                        // sort, then all columns in default order.
                        if (this.Sort != null && this.Sort.Count > 0) { sort = this.Sort; }
                        else if (data.Sort != null && data.Sort.Count > 0) { sort = data.Sort; }
                        else { sort = columns; }
                        foreach (ReportColumn column in sort)
                        {
                            int? index1, index2;
                            index1 = column.GetDataBufferColumnIndex(this.DataSet);
                            index2 = column.GetDataBufferColumnIndex(data.DataSet);
                            // Columns absent from either buffer are skipped. A -1 index on either
                            // side stores a null pair, so the positions in both lists stay
                            // aligned.
                            if (index1 != null && index2 != null) 
                            {
                                int? index = index1;
                                if (index.GetValueOrDefault() != -1 || !(index1.HasValue))
                                {
                                    index = index2;
                                    if (index.GetValueOrDefault() != -1 || !(index2.HasValue))
                                    {
                                        columns2.Add(this.Results.DataBuffer.GetColumn(index1.Value));
                                        comparableColumns.Add(data.Results.DataBuffer.GetColumn(index2.Value));
                                        continue;
                                    }
                                }
                                columns2.Add(null);
                                comparableColumns.Add(null);
                            }
                        }
                        // Both directions are cached together. A later compare the other way round
                        // hits the cache and does not add the key a second time.
                        this.ComparableColumns.Add(data, comparableColumns);
                        data.ComparableColumns.Add(this, columns2);
                    }
                    return comparableColumns;
                }

                public void WriteTrace(XmlTextWriter xml, string name)
                {
                    xml.WriteStartElement(name);
                    this.DataSet.WriteTrace(xml, "DataSet");
                    xml.WriteEndElement();
                }

                public class DataComparer : IComparer<ReportProperties.ReportContext.DataContext>
                {
                    public int Compare(ReportProperties.ReportContext.DataContext data1, ReportProperties.ReportContext.DataContext data2)
                    {
                        /* shortcut: cannot use self to compare self */
                        if (data1 == data2) { return 0; }
                        /* each direction of comparison needs to verify that it has the proper column definition indexes, which is determined by cache -> sort -> default column ordering, respectively */
                        List<DataBuffer.Column> columns2for1;
                        List<DataBuffer.Column> columns1for2;
                        columns2for1 = data2.GetComparableColumns(data1, this.Columns);
                        columns1for2 = data1.GetComparableColumns(data2, this.Columns);
                        // Each side compares using its own data set's SortOrder.
                        int order = DataCursor.Compare(data1.Results, columns2for1, data1.DataSet.SortOrder, data2.Results, columns1for2, data2.DataSet.SortOrder);
                        return order;
                    }

                    public ReportColumnCollection Columns;
                }
            }
        }
public sealed class Interpreter : TemplateInterpreter<ReportProperties>
{
public override ReportProperties Execute(Template template, ReportProperties report, ITemplateContext context)
{
// An explicit Aggregate value always wins over AutoAggregate.
if (!report.Aggregate.HasValue && report.AutoAggregate)
{
report.Aggregate = Dralenex.System.ScriptInterpreter.Evaluate("{Aggregate != null}", context).AsBool();
}
report.DataSets = new List<DataSetProperties>();
IEnumerable<DataSetElementProperties> dataSets = this.ExecuteChildren<DataSetElementProperties>(template, context);
foreach (DataSetElementProperties dataSet in dataSets)
{
report.DataSets.AddRange(dataSet.DataSets);
}
report.Groups = new List<GroupProperties>();
IEnumerable<GroupElementProperties> groupElements = this.ExecuteChildren<GroupElementProperties>(template, context);
foreach (GroupElementProperties group in groupElements)
{
report.Groups.AddRange(group.Groups);
}
report.Columns = new List<ColumnProperties>();
IEnumerable<ColumnElementProperties> columns = this.ExecuteChildren<ColumnElementProperties>(template, context);
foreach (ColumnElementProperties column in columns)
{
report.Columns.AddRange(column.Columns);
}
report.Links = new List<LinkProperties>(this.ExecuteChildren<LinkProperties>(template, context));
report.Criteria = this.ExecuteChild<CriteriaProperties>(template, context);
report.Version = this.ExecuteChild<VersionProperties>(template, context);
for (int dataSetIndex = 0; dataSetIndex < report.DataSets.Count; dataSetIndex++)
{
DataSetProperties dataSet = report.DataSets[dataSetIndex];
// Data set ids are 1-based positions in the combined list.
dataSet.Id = (dataSetIndex + 1).ToString();
}
Parallel.ForEach(report.Groups, delegate(GroupProperties group)
{
if (group.Detail != null)
{
foreach (Report.Group.Detail.ColumnProperties column in group.Detail.Columns)
{
if (!column.Display.HasValue && report.AutoDisplay)
{
// A column is displayed when the Display list names it or when there is no Display list.
column.Display = Dralenex.System.ScriptInterpreter.Evaluate("{List.Contains(Display, '" + column.Name + "') or Display = null}", context).AsBool() ?? false;
}
if (column.Order == null)
{
if (report.AutoDisplay && report.AutoAggregate)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{List.IndexOf({Display when Display != null, Aggregate when Display = null and Aggregate != null}, '" + column.Name + "')}", context).AsInt() ?? 0;}
else if (report.AutoDisplay)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{List.IndexOf(Display, '" + column.Name + "')}", context).AsInt() ?? 0; }
else if (report.AutoAggregate)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{List.IndexOf(Aggregate, '" + column.Name + "')}", context).AsInt() ?? 0; }
}
}
}
});
Parallel.ForEach(report.DataSets, delegate(DataSetProperties dataSet)
{
Parallel.ForEach(dataSet.Columns, delegate(Report.DataSet.ColumnProperties column)
{
if (!column.Display.HasValue && report.AutoDisplay)
{
column.Display = Dralenex.System.ScriptInterpreter.Evaluate("{List.Contains(Display, '" + column.Name + "') or Display = null}", context).AsBool() ?? false;
}
if (column.Order == null)
{
if (report.AutoDisplay && report.AutoAggregate)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{List.IndexOf(Display, '" + column.Name + "') when Display != null, Number.MaximumValue() when Display = null and Aggregate != null}", context).AsInt() ?? 0; }
else if (report.AutoDisplay)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{List.IndexOf(Display, '" + column.Name + "')}", context).AsInt() ?? 0; }
else if (report.AutoAggregate)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{Number.MaximumValue() when Aggregate != null}", context).AsInt() ?? 0; }
}
if (!column.Sort.HasValue && report.AutoSort)
{
// The result stays null when the Sort list does not name the column.
column.Sort = Dralenex.System.ScriptInterpreter.Evaluate("{true when List.Contains(Sort, '" + column.Name + "')}", context).AsBool();
}
if (!column.SortDescending.HasValue && report.AutoSort)
{
column.SortDescending = Dralenex.System.ScriptInterpreter.Evaluate("{true when List.Contains(SortDescending, '" + column.Name + "')}", context).AsBool();
}
});
});
Parallel.ForEach(report.Columns, delegate(ColumnProperties column)
{
if (!column.Display.HasValue && report.AutoDisplay)
{
column.Display = Dralenex.System.ScriptInterpreter.Evaluate("{List.Contains(Display, '" + column.Name + "') or Display = null}", context).AsBool() ?? false;
}
if (column.Order == null)
{
if (report.AutoDisplay && report.AutoAggregate)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{List.IndexOf(Display, '" + column.Name + "') when Display != null, Number.MaximumValue() when Display = null and Aggregate != null}", context).AsInt() ?? 0; }
else if (report.AutoDisplay)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{List.IndexOf(Display, '" + column.Name + "')}", context).AsInt() ?? 0; }
else if (report.AutoAggregate)
{ column.Order = Dralenex.System.ScriptInterpreter.Evaluate("{Number.MaximumValue() when Aggregate != null}", context).AsInt() ?? 0; }
}
// With AutoAggregate on, sorting comes from the AggregateSort lists and only when aggregating.
if (report.AutoAggregate)
{
if (!column.Sort.HasValue && report.AutoSort)
{
column.Sort = Dralenex.System.ScriptInterpreter.Evaluate("{true when List.Contains(AggregateSort, '" + column.Name + "') and Aggregate != null}", context).AsBool();
}
if (!column.SortDescending.HasValue && report.AutoSort)
{
column.SortDescending = Dralenex.System.ScriptInterpreter.Evaluate("{true when List.Contains(AggregateSortDescending, '" + column.Name + "') and Aggregate != null}", context).AsBool();
}
}
else
{
if (!column.Sort.HasValue && report.AutoSort)
{
column.Sort = Dralenex.System.ScriptInterpreter.Evaluate("{true when List.Contains(Sort, '" + column.Name + "')}", context).AsBool();
}
if (!column.SortDescending.HasValue && report.AutoSort)
{
column.SortDescending = Dralenex.System.ScriptInterpreter.Evaluate("{true when List.Contains(SortDescending, '" + column.Name + "')}", context).AsBool();
}
}
});
// determine which groups should be included in the report.  do this because they may be implicitly turned off
ConcurrentBag<GroupProperties> selectedGroups = new ConcurrentBag<GroupProperties>();
Parallel.ForEach(report.Groups, delegate(GroupProperties group)
{
// A group marked Group = true is always kept. An explicit false, or no flag without AutoGroup,
// drops it. Without a flag and with AutoGroup, the group is kept only when the Group list names
// it.
if (!group.Group.HasValue || group.Group.Value != true)
{
if (group.Group.HasValue || report.AutoGroup)
{
if (group.Group.HasValue || !report.AutoGroup) { return; }
if (!Dralenex.System.ScriptInterpreter.Evaluate("{List.Contains(Group, '" + group.Name + "')}", context).AsBool().GetValueOrDefault())
{ return; }
}
}
selectedGroups.Add(group);
if (!group.PageBreak.HasValue && report.AutoPageBreak)
{ if (Dralenex.System.ScriptInterpreter.Evaluate("{PageBreak = '" + group.Name + "'}", context).AsBool().GetValueOrDefault()) { group.PageBreak = true; } }
if (group.Order == null && report.AutoGroup)
{
group.Order = Dralenex.System.ScriptInterpreter.Evaluate("{List.IndexOf(Group, '" + group.Name + "')}", context).AsInt() ?? 0;
}
});
// The groups are collected in parallel, so SortGroups restores a stable order by Order.
List<GroupProperties> groups = report.SortGroups(selectedGroups.ToArray());
if (report.Aggregate == true)
{
// Aggregation needs Detail columns on the last group. When it has none, the first group that has
// them is appended as the aggregate group.
if (groups[groups.Count - 1].Detail == null)
{
foreach (GroupProperties group in report.Groups)
{
if (group.Detail != null)
{
/* add the first available details definition to the aggregate group
since we don't have sufficient data at execution time to know what
aggregation criteria will be requested, so define with all columns
present that are also aggregated
*/
groups.Add(group);
break;
}
}
}
if (report.AutoAggregate)
{
GroupProperties groupAggregate = groups[groups.Count - 1];
var aggregateGroupColumns = new List<Report.Group.ColumnProperties>();
foreach (Report.Group.ColumnProperties groupColumn in groupAggregate.Columns)
{
// ignore columns without any aggregate content or columns that set the 'AutoAggregate' flag off
if (groupColumn.AutoAggregate == true || groupColumn.AutoAggregate == null)
{
if (!Dralenex.System.ScriptInterpreter.Evaluate("{List.ContainsAny(Aggregate, '" + groupColumn.Name + "'" + ((groupColumn.AggregateWith != null && groupColumn.AggregateWith.Count > 0) ? ", '" + string.Join("', '", groupColumn.AggregateWith) + "'" : "") + ")}", context).AsBool().GetValueOrDefault()) { continue; }
}
aggregateGroupColumns.Add(groupColumn);
}
var aggregateDetailColumns = new List<Report.Group.Detail.ColumnProperties>();
foreach (Report.Group.Detail.ColumnProperties column in groupAggregate.Detail.Columns)
{
// case-insensitive
if (aggregateGroupColumns.FindIndex(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)) != -1)
{ aggregateDetailColumns.Add(column); }
}
groupAggregate.Columns = aggregateGroupColumns;
groupAggregate.Detail.Columns = aggregateDetailColumns;
}
}
report.Groups = groups;
// The context is built only after Groups is final, because CreateContext reads the last group as
// the aggregate group.
report.CreateContext(context);
return report;
}
}
    }
}
