/*
 * Builds the table behind one report section. Columns are registered and configured per data set,
 * rows are loaded, and the result is read back through a cursor that runs stored scripts and works
 * out totals when a cell is read. The calls must come in a fixed order: add columns, call
 * BeginLoadData to prepare scripts and create the buffer, feed rows through any LoadData overload,
 * then call EndLoadData. EndLoadData sorts the loaded rows or adopts a data view, then creates the
 * cursor that the indexers, totals and navigation members read. Rows can come from a source data
 * cursor, a single data view, or a group cursor's aggregates. A list of row data sets, kept
 * parallel to the buffer rows, decides total signs and exclusions, and navigation keeps any parent
 * group cursor in step.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Dralenex.System;
using DataSetProperties = Dralenex.Compose.RS.Report.DataSetProperties;

namespace Dralenex.Compose.RS
{
    /// <summary>
    /// The first _GroupColumnCount columns are group columns. Buffer cells may hold plain values or
    /// deferred objects (script closures, value lists, totals, running balances) that are only
    /// resolved when read through the indexer. Passing this object as closure parameters makes a
    /// closure's column references go through that indexer as well.
    /// </summary>
    public class ReportCursor : IReportCursor, IDataCursor, ITraceable, IScriptClosureParameterValues
    {
        /// <summary>
        /// Ordered by position; a column's position here is its index in each buffer row and in the
        /// column name list that scripts are prepared against.
        /// </summary>
        private ReportColumnCollection _Columns;
        /// <summary>
        /// Number of leading columns treated as group columns. Each group-column add sets it to the
        /// column count at that moment, so group columns must be added before any others.
        /// </summary>
        private int _GroupColumnCount = 0;
        private IDataBuffer _DataBuffer;
        /// <summary>
        /// Valid only between BeginLoadData and EndLoadData; EndLoadData replaces it when it
        /// rebuilds a sorted buffer.
        /// </summary>
        private DataBuffer.Initializer _DataBufferInitializer;
        /// <summary>
        /// Views collected by the data view LoadData overload; EndLoadData accepts zero or one of
        /// them.
        /// </summary>
        private List<DataView> _DataViews;
        private DataCursor _DataCursor;
        /// <summary>
        /// Holds one entry per loaded row, in buffer row order, naming the data set the row came
        /// from. GetTotal and RowDataSet index it by row number.
        /// </summary>
        private List<DataSetProperties> _RowDataSets;
        private Report.GroupProperties _ParentGroup;
        /// <summary>
        /// Set once any data set column is added; GetTotal passes its negation to each ReportTotals
        /// it creates.
        /// </summary>
        private bool _DataSetColumn = false;
        /// <summary>
        /// Only used in the trace message written at the end of BeginLoadData.
        /// </summary>
        private string _Type;
        private bool _Trace;

        public ReportCursor(string type, bool trace)
        {
            _Columns = new ReportColumnCollection();
            _Type = type;
            _Trace = trace;
        }

        /// <summary>
        /// Stores the given collection itself rather than a copy, so columns added later through
        /// this cursor also appear in the caller's collection. groupColumnCount must match the
        /// number of leading group columns in that collection.
        /// </summary>
        internal ReportCursor(ReportColumnCollection columns, int groupColumnCount, string type, bool trace)
        {
            _Columns = columns;
            _GroupColumnCount = groupColumnCount;
            _Type = type;
            _Trace = trace;
        }

        /// <summary>
        /// Reads the raw cell at the current row and resolves deferred objects. A closure runs with
        /// this cursor as its parameters, so any column it references is resolved the same way.
        /// Value lists and running balances are computed against this cursor, totals collapse to
        /// their amount, and plain values are returned unchanged.
        /// </summary>
        public object this[int index]
        {
            get
            {
                object value = _DataCursor[index];
                if (value is ScriptClosure)
                    return ((ScriptClosure)value)._Execute<object>(this);
                else if (value is ReportValues)
                    return ((ReportValues)value).GetValues(this);
                else if (value is ReportTotals)
                    return ((ReportTotals)value).TotalAmount;
                else if (value is ReportRunningBalance)
                    return ((ReportRunningBalance)value).GetBalance(this);
                else
                    return value;
            }
        }

        /// <summary>
        /// Reads a resolved cell from another row by moving the inner cursor there and back. It
        /// sets the inner cursor directly, not through RowNumber, so the parent group cursor is not
        /// resynchronized for the temporary move.
        /// </summary>
        internal object this[int index, int rowNumber]
        {
            get
            {
                int currentRowNumber = _DataCursor.RowNumber;
                _DataCursor.RowNumber = rowNumber;
                object result = this[index];
                _DataCursor.RowNumber = currentRowNumber;
                return result;
            }
        }

        /// <summary>
        /// Columns are keyed by name: adding an existing name returns the first column. This lets
        /// the overloads below layer settings for several data sets onto one column, and
        /// defaultColumnOrder only takes effect when the column is first created.
        /// </summary>
        internal ReportColumn _AddColumn(string name, int? defaultColumnOrder)
        {
            if (_Columns.Contains(name))
                return _Columns[name];

            ReportColumn column = new ReportColumn(name, defaultColumnOrder);
            _Columns.Add(column);

            return column;
        }

        /// <summary>
        /// When groupColumn is true, every column already present, including this one, counts as a
        /// group column afterwards.
        /// </summary>
        internal ReportColumn AddColumn(ReportColumn column, bool groupColumn)
        {
            _Columns.Add(column);

            if (groupColumn)
                _GroupColumnCount = _Columns.Count;

            return column;
        }

        /// <summary>
        /// Applies report-level settings under ReportProperties.NullDataSet, the key the other
        /// members use when no specific data set applies.
        /// </summary>
        internal ReportColumn AddColumn(Report.ColumnProperties reportColumn, int? defaultColumnOrder)
        {
            var column = _AddColumn(reportColumn.Name, defaultColumnOrder);

            column.SetAggregateValue(ReportProperties.NullDataSet, reportColumn.AggregateValue);
            column.SetAlignment(ReportProperties.NullDataSet, reportColumn.Alignment);
            column.SetBold(ReportProperties.NullDataSet, reportColumn.Bold);
            column.SetChart(ReportProperties.NullDataSet, reportColumn.Chart);
            column.SetColor(ReportProperties.NullDataSet, reportColumn.Color);
            column.SetDataType(ReportProperties.NullDataSet, (DataType)reportColumn.Type);
            column.SetDecimalPlaces(ReportProperties.NullDataSet, reportColumn.DecimalPlaces);
            column.SetDefer(ReportProperties.NullDataSet, reportColumn.Defer);
            column.SetDisplay(ReportProperties.NullDataSet, reportColumn.Display);
            column.SetExcelFormat(ReportProperties.NullDataSet, reportColumn.ExcelFormat);
            column.SetFixed(ReportProperties.NullDataSet, reportColumn.Fixed);
            column.SetFormat(ReportProperties.NullDataSet, reportColumn.Format);
            column.SetItalic(ReportProperties.NullDataSet, reportColumn.Italic);
            column.SetLink(ReportProperties.NullDataSet, reportColumn.Link);
            column.SetNumberFormat(ReportProperties.NullDataSet, reportColumn.NumberFormat);
            column.SetOrder(ReportProperties.NullDataSet, reportColumn.Order);
            column.SetRunningBalance(ReportProperties.NullDataSet, reportColumn.RunningBalance);
            column.SetSort(ReportProperties.NullDataSet, reportColumn.Sort);
            column.SetSortDescending(ReportProperties.NullDataSet, reportColumn.SortDescending);
            // SortOrder is scaled into a fraction by dividing by int.MaxValue. For example, a
            // SortOrder of int.MaxValue / 2 gives about 0.5, and a missing SortOrder stays null.
            column.SetSortOrder(ReportProperties.NullDataSet, reportColumn.SortOrder.HasValue ? (double?)reportColumn.SortOrder / int.MaxValue : null);
            column.SetTitle(ReportProperties.NullDataSet, reportColumn.Title);
            column.SetTooltip(ReportProperties.NullDataSet, reportColumn.Tooltip);
            column.SetTotal(ReportProperties.NullDataSet, reportColumn.Total);
            column.SetValue(ReportProperties.NullDataSet, reportColumn.Value);
            // Values is only set when the definition supplies it, so a definition without one
            // leaves an earlier setting on a shared column untouched.
            if (reportColumn.Values != null)
                column.SetValues(ReportProperties.NullDataSet, new ReportValues(reportColumn.Values));
            column.SetWidth(ReportProperties.NullDataSet, reportColumn.Width);

            return column;
        }

        /// <summary>
        /// This overload sets the column to sort ascending and makes every column present so far a
        /// group column.
        /// </summary>
        internal ReportColumn AddColumn(Report.Group.ColumnProperties groupColumn, int? defaultColumnOrder)
        {
            var column = _AddColumn(groupColumn.Name, defaultColumnOrder);

            column.SetChart(ReportProperties.NullDataSet, groupColumn.Chart);
            column.SetSort(ReportProperties.NullDataSet, true);
            column.SetSortDescending(ReportProperties.NullDataSet, false);
            // With SortOrder 0 the result is -1, with int.MaxValue it is 0, and with no SortOrder
            // it is -2. For non-negative sort orders, group columns therefore come out below the 0
            // to 1 values the other overloads produce.
            column.SetSortOrder(ReportProperties.NullDataSet, groupColumn.SortOrder.HasValue ? -1D + (double)groupColumn.SortOrder / int.MaxValue : -2);

            _GroupColumnCount = _Columns.Count;

            return column;
        }

        /// <summary>
        /// Sets the same kinds of settings as the report-level overload, plus a source name, but
        /// stores them under the given data set so each data set can configure the shared column
        /// differently.
        /// </summary>
        internal ReportColumn AddColumn(DataSetProperties dataSet, Report.DataSet.ColumnProperties dataSetColumn, int? defaultColumnOrder)
        {
            var column = _AddColumn(dataSetColumn.Name, defaultColumnOrder);

            column.SetAggregateValue(dataSet, dataSetColumn.AggregateValue);
            column.SetAlignment(dataSet, dataSetColumn.Alignment);
            column.SetBold(dataSet, dataSetColumn.Bold);
            column.SetChart(dataSet, dataSetColumn.Chart);
            column.SetColor(dataSet, dataSetColumn.Color);
            column.SetDataType(dataSet, (DataType)dataSetColumn.Type);
            column.SetDecimalPlaces(dataSet, dataSetColumn.DecimalPlaces);
            column.SetDefer(dataSet, dataSetColumn.Defer);
            column.SetDisplay(dataSet, dataSetColumn.Display);
            column.SetExcelFormat(dataSet, dataSetColumn.ExcelFormat);
            column.SetFixed(dataSet, dataSetColumn.Fixed);
            column.SetFormat(dataSet, dataSetColumn.Format);
            column.SetItalic(dataSet, dataSetColumn.Italic);
            column.SetLink(dataSet, dataSetColumn.Link);
            column.SetNumberFormat(dataSet, dataSetColumn.NumberFormat);
            column.SetOrder(dataSet, dataSetColumn.Order);
            column.SetSort(dataSet, dataSetColumn.Sort);
            column.SetSortDescending(dataSet, dataSetColumn.SortDescending);
            column.SetSortOrder(dataSet, dataSetColumn.SortOrder.HasValue ? (double?)dataSetColumn.SortOrder / int.MaxValue : null);
            column.SetSourceName(dataSet, dataSetColumn.SourceName);
            column.SetTitle(dataSet, dataSetColumn.Title);
            column.SetTooltip(dataSet, dataSetColumn.Tooltip);
            column.SetTotal(dataSet, dataSetColumn.Total);
            column.SetValue(dataSet, dataSetColumn.Value);
            if (dataSetColumn.Values != null)
                column.SetValues(dataSet, new ReportValues(dataSetColumn.Values));
            column.SetWidth(dataSet, dataSetColumn.Width);

            return column;
        }

        /// <summary>
        /// This is a lazy iterator: no column is created or mapped until the result is enumerated.
        /// Each data set column whose SourceName matches the buffer column's name, ignoring case,
        /// gets a report column bound to columnIndex, so one source column can feed several report
        /// columns. If none matches, a column named after the source column is created instead.
        /// </summary>
        public IEnumerable<ReportColumn> AddColumn(DataSetProperties dataSet, IDataBuffer dataBuffer, int columnIndex, int? defaultColumnOrder)
        {
            var dataSetColumn = dataBuffer.GetColumn(columnIndex);
            bool found = false;

            foreach (var column in dataSet.Columns)
            {
                if (column.SourceName != null && column.SourceName.Equals(dataSetColumn.Name, global::System.StringComparison.OrdinalIgnoreCase))
                {
                    var reportColumn = _AddColumn(column.Name, defaultColumnOrder);
                    reportColumn.SetDataType(dataSet, dataSetColumn.Type);
                    reportColumn.SetDataBufferColumnIndex(dataSet, columnIndex);
                    found = true;

                    yield return reportColumn;
                }
            }

            if (!found)
            {
                var reportColumn = _AddColumn(dataSetColumn.Name, defaultColumnOrder);
                reportColumn.SetDataType(dataSet, dataSetColumn.Type);
                reportColumn.SetDataBufferColumnIndex(dataSet, columnIndex);

                yield return reportColumn;
            }
        }

        /// <summary>
        /// Detail columns get display settings only; this overload applies no sort, total, running
        /// balance or aggregate settings.
        /// </summary>
        internal ReportColumn AddColumn(Report.Group.Detail.ColumnProperties reportGroupDetailColumn, int? defaultColumnOrder)
        {
            var column = _AddColumn(reportGroupDetailColumn.Name, defaultColumnOrder);

            column.SetAlignment(ReportProperties.NullDataSet, reportGroupDetailColumn.Alignment);
            column.SetBold(ReportProperties.NullDataSet, reportGroupDetailColumn.Bold);
            column.SetChart(ReportProperties.NullDataSet, reportGroupDetailColumn.Chart);
            column.SetColor(ReportProperties.NullDataSet, reportGroupDetailColumn.Color);
            column.SetDataType(ReportProperties.NullDataSet, (DataType)reportGroupDetailColumn.Type);
            column.SetDecimalPlaces(ReportProperties.NullDataSet, reportGroupDetailColumn.DecimalPlaces);
            column.SetDefer(ReportProperties.NullDataSet, reportGroupDetailColumn.Defer);
            column.SetDisplay(ReportProperties.NullDataSet, reportGroupDetailColumn.Display);
            column.SetExcelFormat(ReportProperties.NullDataSet, reportGroupDetailColumn.ExcelFormat);
            column.SetFixed(ReportProperties.NullDataSet, reportGroupDetailColumn.Fixed);
            column.SetFormat(ReportProperties.NullDataSet, reportGroupDetailColumn.Format);
            column.SetItalic(ReportProperties.NullDataSet, reportGroupDetailColumn.Italic);
            column.SetLink(ReportProperties.NullDataSet, reportGroupDetailColumn.Link);
            column.SetNumberFormat(ReportProperties.NullDataSet, reportGroupDetailColumn.NumberFormat);
            column.SetOrder(ReportProperties.NullDataSet, reportGroupDetailColumn.Order);
            column.SetTitle(ReportProperties.NullDataSet, reportGroupDetailColumn.Title);
            column.SetTooltip(ReportProperties.NullDataSet, reportGroupDetailColumn.Tooltip);
            column.SetValue(ReportProperties.NullDataSet, reportGroupDetailColumn.Value);
            if (reportGroupDetailColumn.Values != null)
                column.SetValues(ReportProperties.NullDataSet, new ReportValues(reportGroupDetailColumn.Values));
            column.SetWidth(ReportProperties.NullDataSet, reportGroupDetailColumn.Width);

            return column;
        }

        /// <summary>
        /// Marks the column as the data set column and maps it to index -1, which tells the
        /// LoadData overloads to fill it from the data set itself. They do so only when the
        /// column's name is DataSet (the data set's Type) or DataSetSort (its SortOrder).
        /// </summary>
        internal ReportColumn AddDataSetColumn(DataSetProperties dataSet, string dataSetTypeColumnName, int? defaultColumnOrder)
        {
            var column = _AddColumn(dataSetTypeColumnName, defaultColumnOrder);
            column.DataSet = true;
            _DataSetColumn = true;

            column.SetDataType(dataSet, DataType.String);
            column.SetDataBufferColumnIndex(dataSet, -1);

            return column;
        }

        internal void BeginLoadData()
        {
            BeginLoadData(null);
        }

        /// <summary>
        /// Must run after all columns are added and before any LoadData. It copies data types from
        /// same-named columns of the given cursor, if any, and prepares every value and value-list
        /// script. It then sets column types from the scripts' result types and starts a fresh
        /// buffer whose column types follow the final column list.
        /// </summary>
        [DralenexException]
        internal void BeginLoadData(IReportCursor cursor)
        {
            if (cursor != null)
            {
                foreach (var column in _Columns)
                {
                    if (cursor.Columns.Contains(column.Name))
                        column.SetDataType(ReportProperties.NullDataSet, cursor.Columns[column.Name].GetDataType());
                }
            }

            // Captured before any script is prepared, so every script is prepared against the
            // types as they stood after the cursor copy, not against types set by other scripts'
            // results.
            var sourceDataTypes = new List<ScriptType>();

            foreach (var column in _Columns)
            {
                sourceDataTypes.Add(BeginLoadData_GetScriptType(column));
            }

            foreach (var column in _Columns)
            {
                // Value holds one script per data set, and each is prepared against the full list
                // of column names and the types captured above.
                foreach (var value in column.Value.Values)
                {
                    value.Prepare(_Columns.Names, sourceDataTypes);
                }
            }

            // Runs after all Value scripts are prepared, so a column's type for each data set
            // becomes its script's result type.
            foreach (var column in _Columns)
            {
                foreach (var dataSetValue in column.Value)
                {
                    column.SetDataType(dataSetValue.Key, (DataType)dataSetValue.Value.ScriptType);
                }
            }

            foreach (var column in _Columns)
            {
                foreach (var value in column.Values.Values)
                {
                    value.Prepare(_Columns.Names, sourceDataTypes);
                }
            }

            foreach (var column in _Columns)
            {
                foreach (var dataSetValue in column.Values)
                {
                    column.SetDataType(dataSetValue.Key, (DataType)dataSetValue.Value.ScriptType);
                }
            }

            var dataBufferColumnTypes = new List<DataType>();

            for (int i = 0; i < _Columns.Count; i++)
            {
                var column = _Columns[i];

                // Group columns store their own type, or Other when none is known.
                if (i < _GroupColumnCount)
                {
                    var dataType = column.GetDataType();
                    if (dataType != null)
                        dataBufferColumnTypes.Add(dataType);
                    else
                        dataBufferColumnTypes.Add(DataType.Other);
                }
                else
                {
                    var dataType = column.GetDataType();
                    // Non-group columns holding an aggregate, a script or a value list store
                    // Other, since their cells keep deferred objects that are resolved on read.
                    if (column.AggregateColumn != null || column.Value.Count != 0 || column.Values.Count != 0)
                        dataBufferColumnTypes.Add(DataType.Other);
                    else
                        dataBufferColumnTypes.Add(dataType);
                }
            }

            _DataBuffer = new DataBuffer();
            _DataBufferInitializer = (DataBuffer.Initializer) ((DataBuffer)_DataBuffer).CreateInitializer();
            _DataBufferInitializer.BeginLoadData(new List<string>(_Columns.Names).ToArray(), dataBufferColumnTypes.ToArray());
            _DataViews = new List<DataView>();
            // Both lists start empty here; EndLoadData uses the number of views to choose between
            // sorting loaded rows and adopting a view.
            _RowDataSets = new List<DataSetProperties>();

            if (_Trace)
                LogTrace("Processing " + _Type + " report data");
        }

        [DralenexException]
        private static ScriptType BeginLoadData_GetScriptType(ReportColumn column)
        {
            return (ScriptType) column.GetDataType();
        }

        public ReportColumnCollection Columns
        {
            get { return _Columns; }
        }

        public DataCursor Cursor
        {
            get { return _DataCursor; }
        }

        /// <summary>
        /// Finishes loading and creates the cursor that every reading member depends on;
        /// _DataCursor is null until then. sortDescending is only checked for membership of the
        /// sort columns.
        /// </summary>
        internal void EndLoadData(List<ReportColumn> sort, List<ReportColumn> sortDescending)
        {
            _DataBufferInitializer.EndLoadData();

            // Sorting happens only for rows loaded one by one. The buffer is rebuilt by copying
            // the rows in index order, so row numbers end up matching sorted order. _RowDataSets
            // is reordered alongside this copy.
            if (_DataViews.Count == 0)
            {
                if (sort != null && sort.Count > 0)
                {
                    var sortNames = new string[sort.Count];
                    var sortOrders = new bool[sort.Count];

                    for (int i = 0; i < sort.Count; i++)
                    {
                        sortNames[i] = sort[i].Name;
                        // A column sorts descending only if it also appears in sortDescending. For
                        // example, sort [A, B] with sortDescending [B] gives orders false, true.
                        sortOrders[i] = sortDescending.Contains(sort[i]);
                    }

                    if (_DataBuffer.RowCount > 0)
                        Log.Warning("Sorting on " + string.Join(", ", sortNames));

                    // The index orders rows by the sort columns; the old buffer is read through it
                    // while a new buffer with the same column names and types is filled.
                    var cursor = new DataCursor(_DataBuffer, new DataIndex((DataBuffer)_DataBuffer, false, false, false, sortNames, sortOrders));
                    var columnNames = new string[_DataBuffer.ColumnCount];
                    var columnTypes = new DataType[_DataBuffer.ColumnCount];
                    for (int i = 0; i < _DataBuffer.ColumnCount; i++)
                    {
                        columnNames[i] = _DataBuffer.GetColumn(i).Name;
                        columnTypes[i] = _DataBuffer.GetColumn(i).Type;
                    }

                    _DataBuffer = new DataBuffer();
                    _DataBufferInitializer = (DataBuffer.Initializer) ((DataBuffer)_DataBuffer).CreateInitializer();
                    _DataBufferInitializer.BeginLoadData(columnNames, columnTypes);
                    cursor.Reset();
                    var rowDataSets = new List<DataSetProperties>();

                    while (cursor.MoveNext())
                    {
                        _DataBufferInitializer.LoadData(cursor.DataBuffer, cursor.RowNumber);
                        // cursor.RowNumber is the row's position in the old buffer, which is where
                        // its data set was recorded.
                        rowDataSets.Add(_RowDataSets[cursor.RowNumber]);
                    }

                    _DataBufferInitializer.EndLoadData();
                    _RowDataSets = rowDataSets;
                }
            }
            else if (_DataViews.Count == 1)
            {
                // The single view becomes the buffer directly. Any sort list is ignored here, and
                // _RowDataSets keeps the order in which the view rows were counted.
                _DataBuffer = _DataViews[0];
            }
            else
            {
                // Two or more views cannot be combined.
                throw new global::System.NotSupportedException();
            }

            _DataCursor = new DataCursor(_DataBuffer);
        }

        /// <summary>
        /// Prepares the closure against the current column names on each call and runs it with this
        /// cursor as parameters. A null closure gives default(T), for example null for object or
        /// false for bool.
        /// </summary>
        public T Evaluate<T>(ScriptClosure closure)
        {
            if (closure != null)
                return closure.PrepareAndExecute<T>(Columns.Names, this);
            else
                return default(T);
        }

        public DataSetProperties GetDataSet(int index)
        {
            // A totals cell carries its own data set; any other cell reports the current row's
            // data set.
            object value = _DataCursor[index];
            if (value is ReportTotals)
                return ((ReportTotals)value).DataSet;
            else
                return RowDataSet;
        }

        /// <summary>
        /// Builds a single-entry ReportTotals for one cell. For a Number column, the raw cell at
        /// rowNumber is read, running a closure if it holds one, and the row position is then
        /// restored. Other column types count as 1 per row, so totals over a text column give row
        /// counts.
        /// </summary>
        public ReportTotals GetTotal(ReportColumn column, int rowNumber)
        {
            var result = new ReportTotals(!_DataSetColumn);

            if (column.GetDataType() == DataType.Number)
            {
                object total;
                int currentRowNumber = _DataCursor.RowNumber;
                _DataCursor.RowNumber = rowNumber;
                total = _DataCursor[column.Index];
                if (total is ScriptClosure)
                    total = ((ScriptClosure)total)._Execute<object>(this);
                _DataCursor.RowNumber = currentRowNumber;

                // An aggregate row's totals keep their own data set. A mixed-type total is entered
                // as Positive; otherwise the first entry's type is reused.
                if (total is ReportTotals)
                {
                    var reportTotals = (ReportTotals)total;
                    if (reportTotals.MultiType)
                        result.Add(new ReportTotal(ReportTotalType.Positive, reportTotals.TotalAmount, rowNumber, reportTotals.DataSet));
                    else
                        result.Add(new ReportTotal(reportTotals[0].Type, reportTotals.TotalAmount, rowNumber, reportTotals.DataSet));
                }
                else if (total is decimal)
                {
                    // The row's data set decides the type: Excluded takes precedence over
                    // Negative, and Positive is the default.
                    result.Add(new ReportTotal(_RowDataSets[rowNumber].ExcludeFromTotal ? ReportTotalType.Excluded : (_RowDataSets[rowNumber].CombineTotalAsNegative ? ReportTotalType.Negative : ReportTotalType.Positive), (decimal)total, rowNumber, _RowDataSets[rowNumber]));
                }
                else
                {
                    // Convert.ToDecimal turns null into 0, so an empty cell adds nothing and is
                    // given no data set.
                    result.Add(new ReportTotal(_RowDataSets[rowNumber].ExcludeFromTotal ? ReportTotalType.Excluded : (_RowDataSets[rowNumber].CombineTotalAsNegative ? ReportTotalType.Negative : ReportTotalType.Positive), global::System.Convert.ToDecimal(total), rowNumber, total != null ? _RowDataSets[rowNumber] : null));
                }
            }
            else
            {
                result.Add(new ReportTotal(ReportTotalType.Positive, 1, rowNumber, _RowDataSets[rowNumber]));
            }

            return result;
        }

        /// <summary>
        /// The cell is read raw, with only a closure run, so value lists, totals and running
        /// balances stay unresolved; the result is always a one-item list.
        /// </summary>
        public List<object> GetValues(ReportColumn column, int rowNumber)
        {
            object valueOrTotal;
            int currentRowNumber = _DataCursor.RowNumber;
            _DataCursor.RowNumber = rowNumber;
            valueOrTotal = _DataCursor[column.Index];
            if (valueOrTotal is ScriptClosure)
                valueOrTotal = ((ScriptClosure)valueOrTotal)._Execute<object>(this);
            _DataCursor.RowNumber = currentRowNumber;

            return new List<object>{valueOrTotal};
        }

        public int GroupColumnCount
        {
            get { return _GroupColumnCount; }
        }

        /// <summary>
        /// Loads one row from a source cursor. Each column is filled from its mapped source column,
        /// from the data set for columns mapped to -1, or from its per-data-set script or value
        /// list. Unmapped running balance columns get a ReportRunningBalance that is resolved on
        /// read.
        /// </summary>
        [DralenexException]
        internal void LoadData(DataSetProperties dataSet, DataCursor data, List<ReportColumn> sort)
        {
            var row = new object[_Columns.Count];

            for (int i = 0; i < _Columns.Count; i++)
            {
                int? dataBufferColumnIndex = _Columns[i].GetDataBufferColumnIndex(dataSet);

                if (dataBufferColumnIndex != null)
                {
                    // A column mapped to -1 under any other name is left null.
                    if (dataBufferColumnIndex != -1)
                        row[i] = data[dataBufferColumnIndex.Value];
                    else if (_Columns[i].Name == "DataSet")
                        row[i] = dataSet.Type;
                    else if (_Columns[i].Name == "DataSetSort")
                        row[i] = dataSet.SortOrder;
                }
                else
                {
                    if (_Columns[i].GetRunningBalance())
                    {
                        row[i] = new ReportRunningBalance(_Columns[i].GetValue(dataSet), i);
                        continue;
                    }

                    var value = _Columns[i].GetValue(dataSet);
                    var values = _Columns[i].GetValues(dataSet);
                    // Value takes precedence over Values; when both are null the cell stays empty.
                    row[i] = value ?? (object) values;
                }
            }

            // Group column scripts run now, against the row being built, so the buffer holds
            // concrete group keys.
            for (int i = 0; i < _GroupColumnCount; i++)
            {
                if (row[i] is ScriptClosure)
                {
                    row[i] = ((ScriptClosure)row[i])._Execute<object>(new Dralenex.System.ScriptClosureParameterValues(row));
                }
            }

            // Scripts in non-group sort columns also run now, so sorting in EndLoadData compares
            // values rather than closures. All other scripts stay in the buffer and run when read.
            if (sort != null && sort.Count > 0)
            {
                for (int i = _GroupColumnCount; i < _Columns.Count; i++)
                {
                    if (row[i] is ScriptClosure && sort.Contains(_Columns[i]))
                    {
                        row[i] = ((ScriptClosure)row[i])._Execute<object>(new Dralenex.System.ScriptClosureParameterValues(row));
                    }
                }
            }

            _DataBufferInitializer.LoadData(row);
            // Keeps _RowDataSets aligned with buffer rows.
            _RowDataSets.Add(dataSet);
        }

        /// <summary>
        /// Adds a whole view instead of copying rows: mapped columns are reused, data set columns
        /// become constant columns, and Value scripts become computed columns. Running balances,
        /// columns without a Value script, and computed group or sort columns throw
        /// NotSupportedException.
        /// </summary>
        [DralenexException]
        public void LoadData(DataSetProperties dataSet, DataView dataView, List<ReportColumn> sort)
        {
            var reportColumns = new DataView.Column[_Columns.Count];
            for (int columnIndex = 0; columnIndex < _Columns.Count; columnIndex++)
            {
                var dataBufferColumnIndex = _Columns[columnIndex].GetDataBufferColumnIndex(dataSet);

                if (dataBufferColumnIndex != null)
                {
                    if (dataBufferColumnIndex != -1)
                        reportColumns[columnIndex] = dataView.GetColumn(dataBufferColumnIndex.Value);
                    else if (_Columns[columnIndex].Name == "DataSet")
                        reportColumns[columnIndex] = new DataView.Column(_Columns[columnIndex].Name, new DataView.ConstantColumnData(DataType.String, (object)dataSet.Type, global::System.StringComparer.InvariantCultureIgnoreCase, dataView.RowCount));
                    else if (_Columns[columnIndex].Name == "DataSetSort")
                        reportColumns[columnIndex] = new DataView.Column(_Columns[columnIndex].Name, new DataView.ConstantColumnData(DataType.String, (object)dataSet.SortOrder, global::System.StringComparer.InvariantCultureIgnoreCase, dataView.RowCount));
                }
                else
                {
                    if (_Columns[columnIndex].GetRunningBalance())
                        throw new global::System.NotSupportedException();

                    var value = _Columns[columnIndex].GetValue(dataSet);
                    var values = _Columns[columnIndex].GetValues(dataSet);

                    if (value != null)
                    {
                        // The computed column's function evaluates the script through this
                        // cursor's Evaluate; its row number argument is not passed on.
                        reportColumns[columnIndex] = new DataView.Column(_Columns[columnIndex].Name, new DataView.ComputedColumnData(_Columns[columnIndex].GetDataType(), (int rowNumber) => Evaluate<object>(value), dataView.RowCount));
                        // This check comes after the computed column is built, and the exception
                        // stops the whole load.
                        if (columnIndex < _GroupColumnCount || (sort != null && sort.Contains(_Columns[columnIndex])))
                        {
                            throw new global::System.NotSupportedException();
                        }
                    }
                    else
                        throw new global::System.NotSupportedException();
                }
            }

            // EndLoadData accepts only one view per load; a second call here leads to
            // NotSupportedException there.
            _DataViews.Add(dataView.CreateView(reportColumns));

            // Adding one data set entry per view row keeps _RowDataSets the same length as the
            // view.
            for (int i = 0; i < dataView.RowCount; i++)
                _RowDataSets.Add(dataSet);
        }

        /// <summary>
        /// Builds one aggregate row from a group cursor's current group. For each column, an
        /// aggregate value script is used first, then an aggregate column's total, then a
        /// report-level Value kept as a deferred script, and last the group cursor's cell at the
        /// same position. This cursor's columns must therefore line up with the group cursor's.
        /// </summary>
        internal void LoadData(ReportGroupCursor groupCursor, bool rowDisplayZeros, ScriptClosure rowDisplay, List<ReportColumn> sort)
        {
            var row = new object[_Columns.Count];

            for (int i = 0; i < _Columns.Count; i++)
            {
                if (_Columns[i].GetAggregateValue() != null)
                    row[i] = groupCursor.Evaluate<object>(_Columns[i].GetAggregateValue());
                else if (_Columns[i].AggregateColumn != null)
                    row[i] = groupCursor.GetTotal(_Columns[i].AggregateColumn);
                else if (_Columns[i].GetValue(ReportProperties.NullDataSet) != null)
                    row[i] = _Columns[i].GetValue(ReportProperties.NullDataSet);
                else
                    row[i] = groupCursor[i];
            }

            bool display;

            // When a rowDisplay script is given, it alone decides; it sees the row through
            // AggregateParameters, so totals appear as amounts.
            if (rowDisplay != null)
            {
                display = rowDisplay.PrepareAndExecute<bool>(Columns.Names, new AggregateParameters(row));
            }
            else if (!rowDisplayZeros)
            {
                display = false;
                for (int i = 0; i < _Columns.Count; i++)
                {
                    if (row[i] is ReportTotals && ((ReportTotals) row[i]).TotalAmount != 0)
                    {
                        display = true;
                        break;
                    }
                }
            }
            else
                display = true;

            if (display)
            {
                // Sort scripts run now so EndLoadData sorts on values; dropped rows never reach
                // the buffer or _RowDataSets.
                if (sort != null && sort.Count > 0)
                {
                    for (int i = 0; i < _Columns.Count; i++)
                    {
                        if (sort.Contains(_Columns[i]) && row[i] is ScriptClosure)
                        {
                            row[i] = ((ScriptClosure)row[i])._Execute<object>(new AggregateParameters(row));
                        }
                    }
                }

                _DataBufferInitializer.LoadData(row);
                // Aggregate rows are recorded under NullDataSet.
                _RowDataSets.Add(ReportProperties.NullDataSet);
            }
        }

        /// <summary>
        /// Moves the row first, then lets the parent group cursor catch up; the result is the inner
        /// cursor's.
        /// </summary>
        public bool MoveNext()
        {
            bool result = _DataCursor.MoveNext();
            
            if (_ParentGroup != null)
                _ParentGroup.Cursor.SyncToChildCursor();

            return result;
        }

        public Report.GroupProperties ParentGroup
        {
            get { return _ParentGroup; }
            set { _ParentGroup = value; }
        }

        public void Reset()
        {
            _DataCursor.Reset();

            if (_ParentGroup != null)
                _ParentGroup.Cursor.SyncToChildCursor();
        }

        public int RowCount
        {
            get { return _DataCursor.RowCount; }
        }

        /// <summary>
        /// Only usable after EndLoadData. For any IDataBuffer that is not a DataBuffer, NullDataSet
        /// is returned instead of the recorded entry.
        /// </summary>
        public DataSetProperties RowDataSet
        {
            get
            {
                if (_DataBuffer is DataBuffer)
                    return _RowDataSets[RowNumber];
                else
                    return ReportProperties.NullDataSet;
            }
        }

        /// <summary>
        /// Setting the row also resynchronizes the parent group cursor, unlike the two-argument
        /// indexer and GetTotal, which move the inner cursor directly.
        /// </summary>
        public int RowNumber
        {
            get { return _DataCursor.RowNumber; }
            set
            {
                _DataCursor.RowNumber = value;

                if (_ParentGroup != null)
                    _ParentGroup.Cursor.SyncToChildCursor();
            }
        }

        /// <summary>
        /// Moves this cursor to the first child row of the parent group's current row. It sets the
        /// inner cursor directly, so it does not call back into the parent's SyncToChildCursor.
        /// </summary>
        public void SyncToParentGroup()
        {
            if (_ParentGroup != null)
                _DataCursor.RowNumber = _ParentGroup.Cursor.ChildStartRowNumber;
        }

        /// <summary>
        /// Serializes the trace XML into memory as UTF-8 without a byte order mark, indented two
        /// spaces, and passes the text to the log together with the message.
        /// </summary>
        public void LogTrace(string message)
        {
            var xml = new XmlTextWriter(new MemoryStream(), new UTF8Encoding(false)) {Formatting = Formatting.Indented, Indentation = 2};
            WriteTrace(xml, "Table");
            xml.Flush();
            Dralenex.System.Log.Xml(message, Encoding.UTF8.GetString(((MemoryStream) xml.BaseStream).ToArray()));
        }

        /// <summary>
        /// Writes one element holding the group column count, the data set column flag and the
        /// columns.
        /// </summary>
        public void WriteTrace(XmlTextWriter xml, string name)
        {
            xml.WriteStartElement(name);
            _GroupColumnCount.WriteTrace(xml, "GroupColumnCount");
            _DataSetColumn.WriteTrace(xml, "DataSetColumn");
            _Columns.WriteTrace(xml, "Columns");
            xml.WriteEndElement();
        }

        /// <summary>
        /// Parameter values over an aggregate row still being built. A script cell runs with these
        /// same parameters, so its column references resolve through this class, and a totals cell
        /// becomes its amount. Every other cell, including value lists, is returned as stored.
        /// </summary>
        private class AggregateParameters : IScriptClosureParameterValues
        {
            private object[] _Row;

            public AggregateParameters(object[] row)
            {
                _Row = row;
            }

            public object this[int index]
            {
                get
                {
                    object value = _Row[index];
                    if (value is ScriptClosure) return ((ScriptClosure) value)._Execute<object>(this);
                    if (value is ReportTotals) return ((ReportTotals) value).TotalAmount;
                    return value;
                }
            }
        }
    }
}
