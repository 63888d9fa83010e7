/*
 * Walks one level of grouped report rows above a child cursor, which is either another group
 * cursor or the detail ReportCursor at the bottom of the chain. LoadData builds one row per group
 * and records the child row where each group begins. Totals and value lists for a group row are
 * gathered from that child row range on demand, and totals are cached per row. Each move of this
 * cursor sets the child cursors to the start of the current group and moves the parent group's
 * cursor to the group that contains it. AddColumn must be called for the group columns before
 * LoadData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Dralenex;
using Dralenex.Compose;
using Dralenex.Compose.RS.Report;
using Dralenex.System;
using Log = Dralenex.System.Log;

namespace Dralenex.Compose.RS {
    public class ReportGroupCursor : IReportCursor, IDataCursor, ITraceable, IScriptClosureParameterValues {
        /// <summary>
        /// Supplies aggregate-closure parameters for one fixed group row rather than the current
        /// row. It uses the detail cursor's column names, taking group key values from this level
        /// and totals or value lists from everything else.
        /// </summary>
        private class TotalParameters : IScriptClosureParameters, IScriptClosureParameterValues {
            private ReportGroupCursor _GroupCursor;
            private ReportCursor _Cursor;
            private int _RowNumber;

            public TotalParameters(ReportGroupCursor groupCursor, int rowNumber) {
                _GroupCursor = groupCursor;
                _RowNumber = rowNumber;
                IReportCursor childGroupCursor = _GroupCursor._ChildCursor;
                // Follows the chain of group cursors down to the detail cursor, which defines the
                // parameter names and columns.
                while (childGroupCursor is ReportGroupCursor) {
                    childGroupCursor = ((ReportGroupCursor)childGroupCursor)._ChildCursor;
                }
                _Cursor = (ReportCursor)childGroupCursor;
            }

            public IEnumerable<string> Names => _Cursor.Columns.Names;

            public object this[int index] {
                get {
                    if (index < _GroupCursor._GroupColumnCount) return _GroupCursor._DataCursor.Columns[index].GetValue(_RowNumber);
                    // A detail column that has a total resolves to a decimal amount, and any other
                    // column resolves to the list of its values across the group's child rows.
                    return (_Cursor.Columns[index].GetTotal() != null) ? (object)_GroupCursor.GetTotalAmount(_Cursor.Columns[index], _RowNumber) :
                        (object)_GroupCursor.GetValues(_Cursor.Columns[index], _RowNumber);
                }
            }
        }

        private ReportColumnCollection _Columns = new ReportColumnCollection();
        /// <summary>
        /// Equals the number of added columns. Indexes below it address group key columns, and
        /// higher indexes address detail columns.
        /// </summary>
        private int _GroupColumnCount;
        private DataCursor _DataCursor;
        private Report.GroupProperties _ParentGroup = null;
        private IReportCursor _ChildCursor;
        private ReportCursor _DetailCursor;
        /// <summary>
        /// Holds one entry per group row: the first child row of that group. A group ends one row
        /// before the next group's start, and the last group ends at the child's final row.
        /// </summary>
        private List<int> _ChildStartRowNumbers = new List<int>();
        /// <summary>
        /// Holds one totals cache per group row. Each entry stays null until a total for that row
        /// is first requested.
        /// </summary>
        private List<Dictionary<ReportColumn, ReportTotals>> _RowTotals = new List<Dictionary<ReportColumn, ReportTotals>>();
        /// <summary>
        /// Set once any added column belongs to a data set, and passed inverted to every new
        /// ReportTotals.
        /// </summary>
        private bool _DataSetColumn;
        private string _Type;
        private bool _Trace;

        public ReportGroupCursor(string type, bool trace) {
            _Type = type;
            _Trace = trace;
        }

        public object this[int index] {
            get { 
                // Applies the TotalParameters rule to the current row, so closures evaluated
                // through Evaluate see the group keys and this group's aggregates.
                return (index < _GroupColumnCount) ? _DataCursor[index] : _DetailCursor.Columns[index].GetTotal() != null ? GetTotalAmount(_DetailCursor.Columns[index], _DataCursor.RowNumber) : 
                    (object)GetValues(_DetailCursor.Columns[index], _DataCursor.RowNumber);
            }
        }
        public ReportColumn AddColumn(ReportColumn column) {
            _Columns.Add(column);
            _GroupColumnCount = _Columns.Count;
            if (column.DataSet) _DataSetColumn = true;
            return column;
        }
        /// <summary>
        /// For example, with starts [0, 3, 7] and 10 child rows, group 1 spans child rows 3 to 6
        /// and group 2 spans 7 to 9. Before the first row, RowNumber is -1, so both bounds return
        /// -1.
        /// </summary>
        public int ChildEndRowNumber {
            get { return (RowNumber != -1) ? ((RowNumber < _ChildStartRowNumbers.Count - 1) ? _ChildStartRowNumbers[RowNumber + 1] - 1 : ((IDataCursor)_ChildCursor).RowCount - 1) : -1; }
        }
        public int ChildStartRowNumber {
            get { return (RowNumber != -1) ? _ChildStartRowNumbers[RowNumber] : -1; }
        }
        public ReportColumnCollection Columns => _Columns;
        public DataCursor Cursor => _DataCursor;
        public T Evaluate<T>(ScriptClosure closure) {
            // A null closure yields default(T). Parameter names come from the detail cursor so
            // that closures can refer to any detail column.
            return (closure != null) ? closure.PrepareAndExecute<T>(_DetailCursor.Columns.Names, (IScriptClosureParameterValues)this) : default(T);
        }
        public decimal GetTotalAmount(ReportColumn column) {
            return GetTotalAmount(column, RowNumber);
        }
        public decimal GetTotalAmount(ReportColumn column, int rowNumber) {
            return GetTotal(column, rowNumber).TotalAmount;
        }
        public ReportTotals GetTotal(ReportColumn column) {
            return GetTotal(column, RowNumber);
        }
        /// <summary>
        /// Without an aggregate closure, the group total is the sum of the child totals over the
        /// group's child rows, which recurses down the cursor chain, and the result is cached.
        /// Later calls get a clone of the cached entry rather than the cached instance itself. A
        /// total produced by a closure is not stored in the cache, so it is evaluated again on each
        /// call.
        /// </summary>
        public ReportTotals GetTotal(ReportColumn column, int rowNumber) {
            ReportTotals totals = null;
            var totalHash = _RowTotals[rowNumber];
            if (totalHash == null) {
                totalHash = new Dictionary<ReportColumn, ReportTotals>();
                _RowTotals[rowNumber] = totalHash;
            }
            if (!totalHash.TryGetValue(column, out totals)) {
                totals = new ReportTotals(!_DataSetColumn);
                // Looking the value up with the null data set yields the column's aggregate
                // closure, if it has one.
                var closure = column.GetValue(ReportProperties.NullDataSet);
                if (closure == null) {
                    int childStartRowNumber = _ChildStartRowNumbers[rowNumber];
                    int childEndRowNumber = (rowNumber < _ChildStartRowNumbers.Count - 1) ? _ChildStartRowNumbers[rowNumber + 1] - 1 : ((IDataCursor)_ChildCursor).RowCount - 1;
                    for (int childRowNumber = childStartRowNumber; childRowNumber <= childEndRowNumber; childRowNumber++) {
                        totals.Add(_ChildCursor.GetTotal(column, childRowNumber));
                    }
                    totalHash.Add(column, totals);
                } else {
                    totals.Add(new ReportTotal(ReportTotalType.Positive, closure.PrepareAndExecute<decimal>(new TotalParameters(this, rowNumber)), rowNumber, ReportProperties.NullDataSet));
                }
            } else {
                totals = totals.Clone();
            }
            return totals;
        }
        /// <summary>
        /// Concatenates the child-level value lists over this group's child rows, in child row
        /// order, with no caching.
        /// </summary>
        public List<object> GetValues(ReportColumn column, int rowNumber) {
            var values = new List<object>();
            int childStartRowNumber = _ChildStartRowNumbers[rowNumber];
            int childEndRowNumber = (rowNumber < _ChildStartRowNumbers.Count - 1) ? _ChildStartRowNumbers[rowNumber + 1] - 1 : ((IDataCursor)_ChildCursor).RowCount - 1;
            for (int childRowNumber = childStartRowNumber; childRowNumber <= childEndRowNumber; childRowNumber++) {
                values.AddRange(_ChildCursor.GetValues(column, childRowNumber));
            }
            return values;
        }
        internal void LoadData(IReportCursor cursor) {
            // Fills _ChildStartRowNumbers and _RowTotals with one entry per group row, then sets
            // the child and detail cursors. The group columns are matched by position to the first
            // _GroupColumnCount columns of the child cursor.
            var dataBuffer = new DataBuffer();
            var dataBufferInitializer = (DataBuffer.Initializer)dataBuffer.CreateInitializer();
            if (_Trace) LogTrace("Processing " + _Type + " report data");
            // A DataView source is grouped by the view itself, with one GroupBy per group column
            // plus an index aggregate.
            if (cursor.Cursor.IDataBuffer is DataView) {
                var grouping = new List<DataView.Group>();
                if (_Columns.Count > 0) {
                    for (int columnIndex = 0; columnIndex < _GroupColumnCount; columnIndex++) {
                        grouping.Add(new DataView.Group(cursor.Cursor.Columns[columnIndex].Name, DataView.Group.GroupBy));
                    }
                }
                grouping.Add(new DataView.Group(DataView.Group.Index));
                var dataView = cursor.Cursor.DataView.CreateView(grouping);
                // The last column of the grouped view is the index aggregate, and its values
                // become the start rows of the child groups.
                _ChildStartRowNumbers.AddRange(dataView.GetColumn(dataView.ColumnCount - 1).GetValues<int>());
                // Adds one null cache slot per grouped row, which GetTotal fills lazily.
                _RowTotals.AddRange(new Dictionary<ReportColumn, ReportTotals>[dataView.RowCount]);
                _DataCursor = new DataCursor(dataView);
            } else {
                if (_Columns.Count > 0) {
                    var dataTypes = new List<DataType>();
                    foreach (var column in _Columns) {
                        dataTypes.Add(column.GetDataType());
                    }
                    dataBufferInitializer.BeginLoadData(new List<string>(_Columns.Names).ToArray(), dataTypes.ToArray());
                    var groupColumns = new DataBuffer.Column[_GroupColumnCount];
                    for (int index = 0; index < _GroupColumnCount; index++) {
                        groupColumns[index] = (DataBuffer.Column)cursor.Cursor.Columns[index];
                    }
                    // Groups are runs of consecutive rows with equal keys. For example, keys
                    // A,A,B,B,B,A give starts 0, 2 and 5, so A forms two separate groups. An empty
                    // child produces no group rows.
                    cursor.Cursor.Reset();
                    if (cursor.Cursor.MoveNext()) {
                        var lastRowNumber = cursor.Cursor.RowNumber;
                        while (cursor.Cursor.MoveNext()) {
                            if (DataBuffer.Compare(groupColumns, lastRowNumber, groupColumns, cursor.Cursor.RowNumber) != 0) {
                                // When the key changes, the finished run's key values are taken
                                // from its first row, lastRowNumber, which is also recorded as its
                                // start.
                                dataBufferInitializer.LoadData(groupColumns, lastRowNumber);
                                _ChildStartRowNumbers.Add(lastRowNumber);
                                _RowTotals.Add(null);
                                lastRowNumber = cursor.Cursor.RowNumber;
                            }
                        }
                        // The loop flushes a run only when the key changes, so the final run is
                        // written here.
                        dataBufferInitializer.LoadData(groupColumns, lastRowNumber);
                        _RowTotals.Add(null);
                        _ChildStartRowNumbers.Add(lastRowNumber);
                    }
                    dataBufferInitializer.EndLoadData();
                } else {
                    // With no group columns, a single row holding one unnamed null value covers
                    // every child row from 0, forming one overall group.
                    dataBufferInitializer.BeginLoadData(new[] { "" }, new[] { DataType.Other });
                    dataBufferInitializer.LoadData(new object[] { null });
                    _ChildStartRowNumbers.Add(0);
                    _RowTotals.Add(null);
                    dataBufferInitializer.EndLoadData();
                }
                _DataCursor = new DataCursor(dataBuffer);
            }
            _ChildCursor = cursor;
            IReportCursor detailCursor = _ChildCursor;
            while (detailCursor is ReportGroupCursor) {
                detailCursor = ((ReportGroupCursor)detailCursor)._ChildCursor;
            }
            _DetailCursor = (ReportCursor)detailCursor;
        }
        /// <summary>
        /// After this cursor moves, the child is reset to the new group's first row, and the parent
        /// group moves to the group that contains this row.
        /// </summary>
        public bool MoveNext() {
            var moved = _DataCursor.MoveNext();
            if (_ChildCursor != null) _ChildCursor.SyncToParentGroup();
            if (_ParentGroup != null) _ParentGroup.Cursor.SyncToChildCursor();
            return moved;
        }
        public Report.GroupProperties ParentGroup {
            get { return _ParentGroup; }
            set { _ParentGroup = value; }
        }
        public void Reset() {
            _DataCursor.Reset();
            if (_ChildCursor != null) _ChildCursor.SyncToParentGroup();
            if (_ParentGroup != null) _ParentGroup.Cursor.SyncToChildCursor();
        }
        public int RowCount => _DataCursor.RowCount;
        public int RowNumber {
            get { return _DataCursor.RowNumber; }
            set {
                _DataCursor.RowNumber = value;
                if (_ChildCursor != null) _ChildCursor.SyncToParentGroup();
                if (_ParentGroup != null) _ParentGroup.Cursor.SyncToChildCursor();
            }
        }
        /// <summary>
        /// If the child is before this group, the cursor resets. It then advances until the group's
        /// end reaches the child's row, and the same step repeats up the chain of parent groups.
        /// </summary>
        public void SyncToChildCursor() {
            if (_ChildCursor.RowNumber < ChildStartRowNumber) {
                _DataCursor.Reset();
            }
            while (_ChildCursor.RowNumber > ChildEndRowNumber) {
                _DataCursor.MoveNext();
            }
            if (_ParentGroup != null) _ParentGroup.Cursor.SyncToChildCursor();
        }
        public void SyncToParentGroup() {
            // Places this cursor on the first row of the parent's current group, then pushes that
            // position down to its own child.
            if (_ParentGroup != null) _DataCursor.RowNumber = _ParentGroup.Cursor.ChildStartRowNumber;
            if (_ChildCursor != null) _ChildCursor.SyncToParentGroup();
        }
        public void LogTrace(String message) {
            // The trace is written as indented XML, UTF-8 without a byte order mark, into memory
            // and logged together with the message.
            var xml = new XmlTextWriter(new MemoryStream(), new UTF8Encoding(false));
            xml.Formatting = Formatting.Indented;
            xml.Indentation = 2;
            WriteTrace(xml, "Table");
            xml.Flush();
            Log.Xml(message, Encoding.UTF8.GetString(((MemoryStream)xml.BaseStream).ToArray()));
        }
        public void WriteTrace(XmlTextWriter xml, String name) {
            xml.WriteStartElement(name);
            _GroupColumnCount.WriteTrace(xml, "GroupColumnCount");
            _DataSetColumn.WriteTrace(xml, "DataSetColumn");
            _Columns.WriteTrace(xml, "Columns");
            xml.WriteEndElement();
        }
    }
}
