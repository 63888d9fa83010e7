/*
 * Implements an in-memory, column-oriented query view. Each column stores its rows as integer keys
 * into a sorted list of distinct values. A DataView adds a row mapping, an optional selection bit
 * set, a remembered sort and a row limit on top of shared column data. Queries run as a chain of
 * CreateView calls (select, then group, then sort, then project), and each call returns a new view
 * without changing the old one. Selection filters test value keys rather than values, and grouping
 * and sorting pack keys with row numbers into SortKey structs that are sorted in parallel.
 * Full-column sort orders, type conversions and value mappings are cached in static dictionaries,
 * each entry guarded by its own CacheMonitor lock, so the __Initialize methods must run before any
 * of these caches is used.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Algorithms;
using System.Threading.Tasks;

namespace Dralenex.System
{
    public sealed partial class DataView : IDataBuffer
    {
        /// <summary>
        /// Maps one source value to a new value. ColumnData.Map also calls it with null to learn
        /// what value null rows should take.
        /// </summary>
        public delegate object MapValue(object value);
        public delegate IEnumerable<string> ParseMultiValues(string value);
        public delegate string JoinMultiValues(IEnumerable<string> values);

        /// <summary>
        /// Cached full-column sorts: for each column data instance, every base row as a SortKey1,
        /// ordered by key and then by row number. None of the column data classes here override
        /// Equals, so each entry belongs to one data instance.
        /// </summary>
        private static ConcurrentDictionary<IColumnData, Sort.SortKey1[]> __SortCache;
        /// <summary>
        /// One CacheMonitor per cached column. Its lock makes the sort for a column run once, and
        /// its invalidator is set up the first time the column is used.
        /// </summary>
        private static ConcurrentDictionary<IColumnData, CacheMonitor> __SortCacheMonitors;
        /// <summary>
        /// Column data is indexed by base row number. Views made from one another share these
        /// columns unless they were compacted or grouped.
        /// </summary>
        private Column[] _Columns;
        /// <summary>
        /// Row mapping: view row i reads base row _Rows[i] + i, so each stored entry is an offset
        /// from its position. CreateView(sort) subtracts i before storing, and the no-grouping
        /// branch of CreateView(group) adds it back.
        /// </summary>
        private CompressedIntArray _Rows;
        /// <summary>
        /// Bit set of selected base rows, or null when no selection was made. It is ANDed with
        /// later selections and used as a byte mask to filter the cached sorts.
        /// </summary>
        private BitSequences _Select;
        /// <summary>
        /// Sort that produced the current row order. A selection rebuilds the rows from bits and
        /// loses that order, so CreateView(select) reapplies this sort.
        /// </summary>
        private IEnumerable<Sort> _Sort;
        /// <summary>
        /// -1 means no limit. RowCount is the only member that applies it; the CreateView overloads
        /// just pass it on, and row access ignores it.
        /// </summary>
        private int _RowLimit;

        /// <summary>
        /// Wraps base columns with no selection, sort or limit. The row array is built from the
        /// first column's row count and 0, so view row i starts as base row i. The array must hold
        /// at least one column, because the first column's row count stands for the whole view.
        /// </summary>
        public DataView(Column[] columns) :
            this(columns, new CompressedIntArray(columns[0].RowCount, 0), null, null)
        { }

        private DataView(Column[] columns, CompressedIntArray rows, BitSequences select, IEnumerable<Sort> sort) :
            this(columns, rows, select, sort, -1)
        { }

        private DataView(Column[] columns, CompressedIntArray rows, BitSequences select, IEnumerable<Sort> sort, int rowLimit)
        {
            _Columns = columns;
            _Rows = rows;
            _Select = select;
            _Sort = sort;
            _RowLimit = rowLimit;
        }

        /// <summary>
        /// Row count of the underlying data, taken from the first column. The number of rows
        /// visible through the view is RowCount.
        /// </summary>
        public int BaseRowCount { get { return _Columns[0].RowCount; } }
        public int ColumnCount { get { return _Columns.Length; } }

        /// <summary>
        /// Copies each column's values for the view's rows, in view order, into new column data.
        /// The result maps row i to base row i and has no selection. The sort is kept only as a
        /// record: the rows are already in that order, and the sort is reapplied if the result is
        /// selected later.
        /// </summary>
        public DataView Compact()
        {
            Column[] columns = new Column[_Columns.Length];

            // Columns are independent, so each one is compacted on its own thread into its own
            // slot of the array.
            Parallel.For(0, _Columns.Length, i =>
                columns[i] = _Columns[i].Compact(_Rows));

            // The four-argument constructor sets the limit to -1, so the compacted view has no row
            // limit.
            return new DataView(columns, new CompressedIntArray(columns[0].RowCount, 0), null, _Sort);
        }

        /// <summary>
        /// Reuses this view's rows, selection and row limit with a different set of columns. The
        /// sort is dropped, so a later selection on the result will not re-sort it.
        /// </summary>
        public DataView CreateView(IEnumerable<Column> columns)
        {
            return new DataView(new List<Column>(columns).ToArray(), _Rows, _Select, null, _RowLimit);
        }

        /// <summary>
        /// Builds one column per Map in parallel, then lists the columns in the order the maps are
        /// enumerated. Rows, selection and limit are kept and the sort is dropped, as in the Column
        /// overload. Map does not override Equals, so the dictionary is keyed by instance, and the
        /// same Map given twice produces the same column twice.
        /// </summary>
        [DralenexException]
        public DataView CreateView(IEnumerable<Map> map)
        {
            ConcurrentDictionary<Map, Column> columnsDictionary = new ConcurrentDictionary<Map, Column>();
            ConcurrentBag<Exception> exceptions = new ConcurrentBag<Exception>();

            Parallel.ForEach(map, m =>
            {
                try
                {
                    // Process runs before GetOrAdd, so every map is processed even if its entry
                    // already exists.
                    columnsDictionary.GetOrAdd(m, m.Process(this));
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            });

            // Every map is tried before any error is raised. Only one of the collected exceptions
            // is rethrown, and ConcurrentBag has no defined order, so when several maps fail,
            // which exception surfaces is arbitrary.
            if (exceptions.Count > 0)
            {
                Exception ex;
                exceptions.TryTake(out ex);
                throw ex;
            }

            List<Column> columns = new List<Column>();

            // map is enumerated a second time here, so it must yield the same Map instances both
            // times, or the dictionary lookup throws KeyNotFoundException.
            foreach (Map m in map)
                columns.Add(columnsDictionary[m]);

            return new DataView(columns.ToArray(), _Rows, _Select, null, _RowLimit);
        }

        /// <summary>
        /// Intersects the existing selection with the bit set of each Select, builds new rows from
        /// the result and re-sorts them by the remembered sort. Each Select is evaluated on whole
        /// base columns, so earlier filters survive only through the intersection with _Select.
        /// </summary>
        public DataView CreateView(IEnumerable<Select> select)
        {
            ConcurrentBag<BitSequences> bitsBag = new ConcurrentBag<BitSequences>();

            if (_Select != null)
                bitsBag.Add(_Select);

            // Bit sets are computed in parallel, and the bag holds them in no particular order.
            Parallel.ForEach(select, s =>
                bitsBag.Add(s.Process(this)));

            // Pairwise reduction. Each round takes half the current count of pairs and adds back
            // one And result per pair, so an odd set waits for the next round. Example: 5 sets
            // become 3 (two results plus the spare), then 2, then 1. Which sets are paired depends
            // on the bag's order.
            while (bitsBag.Count > 1)
            {
                int i = 0;
                int n = bitsBag.Count / 2;

                Parallel.For(i, n, j =>
                {
                    BitSequences l;
                    bitsBag.TryTake(out l);
                    BitSequences r;
                    bitsBag.TryTake(out r);
                    bitsBag.Add(BitSequences.And(l, r));
                });
            }

            BitSequences bits;
            bitsBag.TryTake(out bits);

            // The rows come from bits over base rows, so the previous row order is discarded.
            // _Columns are still the base columns, so no offset translation is needed.
            DataView dataView = new DataView(_Columns, new CompressedIntArray(bits), bits, null, _RowLimit);

            // Without this step, a sorted view that is then filtered would come back in base row
            // order.
            if (_Sort != null)
                dataView = dataView.CreateView(_Sort);

            return dataView;
        }

        /// <summary>
        /// Groups the view's rows by the GroupBy columns and computes each aggregate over the
        /// groups, returning a stand-alone view with one row per group. Rows group by equal value
        /// key, and groups come out in ascending key order. The result lists all grouping columns
        /// in the order given, then all aggregate columns, however the two kinds are interleaved in
        /// the list.
        /// </summary>
        public DataView CreateView(IEnumerable<Group> group)
        {
            // Three outputs drive the result. rows lists base row numbers group by group.
            // rowBounds holds the start of each group in rows plus a final end. aggregateColumns
            // holds, for each grouping column, the key of each group.
            List<IColumnData> sortColumnData = new List<IColumnData>();
            List<int> rowBounds = new List<int>();
            List<List<int>> aggregateColumns = new List<List<int>>();
            List<Group.IAggregator> aggregators = new List<Group.IAggregator>();

            // Counts the multi-value grouping columns. Any nonzero count sends the method to the
            // per-value branch, which allows only one grouping column and otherwise throws
            // NotSupportedException.
            int multiValueOrdinal = 0;

            foreach (Group g in group)
            {
                // Group.GroupBy is null, so a Group with a null aggregate marks a grouping column.
                if (g.Aggregate == Group.GroupBy)
                {
                    Column column = GetColumn(g.ColumnName);
                    IColumnData columnData = column.Data;
                    sortColumnData.Add(columnData);
                    aggregateColumns.Add(new List<int>());

                    if (columnData is IMultiValueColumnData)
                        multiValueOrdinal++;
                }
                else
                    aggregators.Add(g.Aggregate.CreateAggregator(g.ColumnName != null ? GetColumn(g.ColumnName).Data : null));
            }

            List<Column> columns = new List<Column>();
            int[] rows;

            if (multiValueOrdinal == 0)
            {
                if (sortColumnData.Count == 0)
                {
                    // no column to group by, one row for the whole view

                    rows = _Rows.ToArray();

                    // Turns stored offsets back into base row numbers. For example, offsets 4, -1,
                    // 0 give rows 4, 0, 2.
                    for (int i = 0; i < rows.Length; i++)
                        rows[i] += i;

                    // rowBounds of 0 and n describe a single group that holds all n view rows.
                    rowBounds.Add(0);
                    rowBounds.Add(rows.Length);
                }
                else if (sortColumnData.Count == 1)
                {
                    // one column to group by

                    rows = new int[_Rows.Count];
                    DataView.Sort.SortKey1[] sortKeys = new DataView.Sort.SortKey1[_Rows.Count];

                    // Uses the cached full-column sort when sorting the view would cost more than
                    // walking the whole column, comparing n times log2(n) with the base row count.
                    // For 1,000 view rows, 1,000 × 9.97 ≈ 9,966 exceeds a 5,000-row column, so the
                    // cache is used. For 100 rows, 664 does not, so the rows are sorted directly.
                    if (_Rows.Count * Math.Log(_Rows.Count, 2) > sortColumnData[0].RowCount)
                    {
                        // frequent query: use sorted column cache

                        DataView.Sort.SortKey1[] cachedSortKeys = __GetCachedSort(sortColumnData[0]);

                        if (_Select != null)
                        {
                            // a selection was made: copy the sorted column cache only for the rows in the selection

                            byte[] selectBitMask = _Select.GetBitMask();
                            // The cache lists all base rows in key order, so filtering it by the
                            // selection mask leaves the selected rows still grouped by key.
                            int di = 0;

                            for (int si = 0; si != cachedSortKeys.Length; si++)
                                if (selectBitMask[cachedSortKeys[si].RowNumber] == 1)
                                {
                                    sortKeys[di] = cachedSortKeys[si];
                                    di++;
                                }
                        }
                        else
                            // all rows are selected: sorted column cache is just what we need
                            sortKeys = cachedSortKeys;
                    }
                    else
                    {
                        // infrequent query: sort

                        Parallel.For(0, sortKeys.Length, i =>
                        {
                            // View row i maps to base row _Rows[i] + i, and the key is read from
                            // the base column at that row.
                            int rowNumber = _Rows[i] + i;
                            sortKeys[i] = new Sort.SortKey1(sortColumnData[0].GetKey(rowNumber), rowNumber);
                        });

                        // SortKey1 orders by key and then by row number, so equal keys end up
                        // adjacent and keep base row order within a group.
                        ParallelAlgorithms.Sort(sortKeys);
                    }

                    // With no rows, only the closing bound 0 is added, so rowBounds is just [0]
                    // and every aggregator produces zero groups.
                    if (sortKeys.Length > 0)
                    {
                        // get row bounds and values
                        rowBounds.Add(0);
                        aggregateColumns[0].Add(sortKeys[0].Value1);
                        rows[0] = sortKeys[0].RowNumber;

                        // A new group starts wherever the key differs from the previous one.
                        // Example: keys 3, 3, 5, 7, 7 give group starts 0, 2, 3, the closing bound
                        // 5, and group keys 3, 5, 7.
                        for (int i = 1; i < sortKeys.Length; i++)
                        {
                            if (!sortKeys[i].ValueEquals(sortKeys[i - 1]))
                            {
                                rowBounds.Add(i);
                                aggregateColumns[0].Add(sortKeys[i].Value1);
                            }

                            rows[i] = sortKeys[i].RowNumber;
                        }
                    }

                    // The closing bound lets group g span positions rowBounds[g] up to, but not
                    // including, rowBounds[g + 1] in rows.
                    rowBounds.Add(sortKeys.Length);
                }
                else if (sortColumnData.Count == 2)
                {
                    // two columns to group by

                    rows = new int[_Rows.Count];
                    // Two grouping columns are always sorted directly, because the cache holds
                    // only single-column sorts.
                    DataView.Sort.SortKey2[] sortKeys = new DataView.Sort.SortKey2[_Rows.Count];

                    Parallel.For(0, sortKeys.Length, i =>
                    {
                        int rowNumber = _Rows[i] + i;
                        sortKeys[i] = new Sort.SortKey2(
                            sortColumnData[0].GetKey(rowNumber),
                            sortColumnData[1].GetKey(rowNumber),
                            rowNumber);
                    });

                    ParallelAlgorithms.Sort(sortKeys);

                    if (sortKeys.Length > 0)
                    {
                        // get row bounds and values
                        rowBounds.Add(0);
                        aggregateColumns[0].Add(sortKeys[0].Value1);
                        aggregateColumns[1].Add(sortKeys[0].Value2);
                        rows[0] = sortKeys[0].RowNumber;

                        for (int i = 1; i < sortKeys.Length; i++)
                        {
                            // ValueEquals compares both keys and ignores the row number, so a
                            // group is a run of equal key pairs.
                            if (!sortKeys[i].ValueEquals(sortKeys[i - 1]))
                            {
                                rowBounds.Add(i);
                                aggregateColumns[0].Add(sortKeys[i].Value1);
                                aggregateColumns[1].Add(sortKeys[i].Value2);
                            }

                            rows[i] = sortKeys[i].RowNumber;
                        }
                    }

                    rowBounds.Add(sortKeys.Length);
                }
                else
                {
                    // more than two columns to group by (slow)

                    rows = new int[_Rows.Count];
                    // SortKeyN allocates one key array per row, which the one- and two-column
                    // cases avoid.
                    DataView.Sort.SortKeyN[] sortKeys = new DataView.Sort.SortKeyN[_Rows.Count];

                    Parallel.For(0, sortKeys.Length, i =>
                    {
                        int rowNumber = _Rows[i] + i;
                        int[] ci = new int[sortColumnData.Count];

                        for (int c = 0; c < sortColumnData.Count; c++)
                            ci[c] = sortColumnData[c].GetKey(rowNumber);

                        sortKeys[i] = new Sort.SortKeyN(ci, rowNumber);
                    });

                    ParallelAlgorithms.Sort(sortKeys);

                    if (sortKeys.Length > 0)
                    {
                        // get row bounds and values
                        rowBounds.Add(0);

                        for (int c = 0; c < sortColumnData.Count; c++)
                            aggregateColumns[c].Add(sortKeys[0].Values[c]);

                        rows[0] = sortKeys[0].RowNumber;

                        for (int i = 1; i < sortKeys.Length; i++)
                        {
                            if (!sortKeys[i].ValueEquals(sortKeys[i - 1]))
                            {
                                rowBounds.Add(i);

                                for (int c = 0; c < sortColumnData.Count; c++)
                                    aggregateColumns[c].Add(sortKeys[i].Values[c]);
                            }

                            rows[i] = sortKeys[i].RowNumber;
                        }
                    }

                    rowBounds.Add(sortKeys.Length);
                }
            }
            else if (sortColumnData.Count == 1)
            {
                // Each row adds one sort key per value it holds, so a row with two values belongs
                // to two groups, and rows can end up longer than the view.
                List<DataView.Sort.SortKey1> lSortKeys = new List<DataView.Sort.SortKey1>();

                for (int i = 0; i < _Rows.Count; i++)
                {
                    int rowNumber = _Rows[i] + i;
                    // For mask columns, GetKeys yields the indexes of the values whose bits are
                    // set in the row's mask. A null row yields nothing and so joins no group.
                    IEnumerable<int> keys = ((IMultiValueColumnData)sortColumnData[0]).GetKeys(rowNumber);

                    foreach (int key in keys)
                        lSortKeys.Add(new Sort.SortKey1(key, rowNumber));
                }

                DataView.Sort.SortKey1[] sortKeys = lSortKeys.ToArray();

                ParallelAlgorithms.Sort(sortKeys);
                // rows is sized to the number of keys, not the number of view rows, because of the
                // per-value expansion above.
                rows = new int[sortKeys.Length];

                if (sortKeys.Length > 0)
                {
                    // get row bounds and values
                    rowBounds.Add(0);
                    aggregateColumns[0].Add(sortKeys[0].Value1);
                    rows[0] = sortKeys[0].RowNumber;

                    for (int i = 1; i < sortKeys.Length; i++)
                    {
                        if (!sortKeys[i].ValueEquals(sortKeys[i - 1]))
                        {
                            rowBounds.Add(i);
                            aggregateColumns[0].Add(sortKeys[i].Value1);
                        }

                        rows[i] = sortKeys[i].RowNumber;
                    }
                }

                rowBounds.Add(sortKeys.Length);
            }
            else
                throw new NotSupportedException();

            // a walks the grouping columns in the order they were listed, which is the same order
            // as sortColumnData and aggregateColumns.
            int a = 0;

            foreach (Group g in group)
                if (g.Aggregate == Group.GroupBy)
                {
                    // For a multi-value column the group keys are value indexes, so a
                    // single-valued column is built from those values. Otherwise the group keys
                    // are compacted onto the column's existing value list.
                    if (sortColumnData[a] is IMultiValueColumnData)
                        columns.Add(new Column(g.AggregateColumnName, ((IMultiValueColumnData)sortColumnData[a]).GetValuesColumnData(aggregateColumns[a])));
                    else
                        columns.Add(new Column(g.AggregateColumnName, sortColumnData[a].Compact(aggregateColumns[a].ToArray())));

                    a++;
                }

            a = 0;

            foreach (Group g in group)
                if (g.Aggregate != Group.GroupBy)
                {
                    // Each aggregator reads base rows straight from rows, split by rowBounds. An
                    // aggregate without an output name becomes a column named "_".
                    columns.Add(new Column(g.AggregateColumnName ?? "_", aggregators[a].Aggregate(rows, rowBounds.ToArray())));
                    a++;
                }

            // The new columns hold one row per group, so the result has no selection, sort or
            // limit.
            return new DataView(columns.ToArray());
        }

        /// <summary>
        /// Reads every column at base row rowNumber, bypassing the view's row mapping, selection
        /// and limit.
        /// </summary>
        public object[] GetBaseRowValues(int rowNumber)
        {
            object[] values = new object[_Columns.Length];

            for (int i = 0; i < values.Length; i++)
                values[i] = GetColumn(i).GetBaseValue(rowNumber);

            return values;
        }

        /// <summary>
        /// The returned Column is bound to this view, so its GetValue maps view rows to base rows.
        /// </summary>
        public Column GetColumn(int index)
        {
            return new Column(this, _Columns[index]);
        }

        /// <summary>
        /// Explicit IDataBuffer implementation that returns the same result as the public overload.
        /// </summary>
        IDataBufferColumn IDataBuffer.GetColumn(int index)
        {
            return new Column(this, _Columns[index]);
        }

        public Column GetColumn(string name)
        {
            return GetColumn(GetColumnIndex(name));
        }

        IDataBufferColumn IDataBuffer.GetColumn(string name)
        {
            return GetColumn(GetColumnIndex(name));
        }

        /// <summary>
        /// Names match with ordinal comparison that ignores case, and the first matching column
        /// wins. Throws InvalidOperationException when no column matches.
        /// </summary>
        public int GetColumnIndex(string name)
        {
            int i = Array.FindIndex(_Columns, (Column c) =>
                c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (i == -1)
                throw new InvalidOperationException("Column '" + name + "' does not exist.");

            return i;
        }

        /// <summary>
        /// Yields one identity Map per column. Those maps have no type, so passing them to
        /// CreateView(map) reproduces the columns with their data unchanged.
        /// </summary>
        public IEnumerable<Map> GetMap()
        {
            for (int i = 0; i < _Columns.Length; i++)
                yield return new Map(_Columns[i].Name);
        }

        /// <summary>
        /// Reads view row rowNumber through the row mapping of each column. The row limit is not
        /// checked.
        /// </summary>
        public object[] GetRowValues(int rowNumber)
        {
            object[] values = new object[_Columns.Length];

            for (int i = 0; i < values.Length; i++)
                values[i] = GetColumn(i).GetValue(rowNumber);

            return values;
        }

        /// <summary>
        /// Returns a view with the same columns and selection whose rows are reordered by the given
        /// columns, and records the sort so a later selection reapplies it. Sorting compares value
        /// keys; value lists are kept sorted, so key order is value order. Descending order is
        /// obtained by multiplying keys by -1.
        /// </summary>
        public DataView CreateView(IEnumerable<Sort> sort)
        {
            List<IColumnData> columnData = new List<IColumnData>();
            List<int> sortDescending = new List<int>();

            foreach (Sort s in sort)
            {
                columnData.Add(GetColumn(s.ColumnName).Data);
                // Multiplying by -1 reverses key order. Null keys are -1 and become 1 when
                // descending, so nulls sort first ascending and last descending. For example, keys
                // 0, 2 and null become 0, -2 and 1.
                sortDescending.Add((s.SortDescending ? -1 : 1));
            }

            int[] rows = new int[_Rows.Count];

            if (columnData.Count == 1)
            {
                // one column to sort

                if (_Rows.Count * Math.Log(_Rows.Count, 2) > columnData[0].RowCount)
                {
                    // frequent query: use sorted column cache

                    DataView.Sort.SortKey1[] cachedSortKeys = __GetCachedSort(columnData[0]);

                    if (_Select != null)
                    {
                        // a selection was made: copy the sorted column cache only for the rows in the selection

                        byte[] selectBitMask = _Select.GetBitMask();
                        int di = 0;

                        // Walking forward gives ascending keys, with equal keys in ascending row
                        // order.
                        if (sortDescending[0] == 1)
                        {
                            for (int si = 0; si < cachedSortKeys.Length; si++)
                            {
                                int r = cachedSortKeys[si].RowNumber;

                                if (selectBitMask[r] == 1)
                                {
                                    rows[di] = r;
                                    di++;
                                }
                            }
                        }
                        else
                        {
                            // Walking the cache backward gives descending keys, and equal keys
                            // then come in descending row order. The direct sort below keeps equal
                            // keys in ascending row order instead.
                            for (int si = cachedSortKeys.Length - 1; si >= 0; si--)
                            {
                                int r = cachedSortKeys[si].RowNumber;

                                if (selectBitMask[r] == 1)
                                {
                                    rows[di] = r;
                                    di++;
                                }
                            }
                        }
                    }
                    else if (sortDescending[0] == 1)
                    {
                        for (int i = 0; i < cachedSortKeys.Length; i++)
                            rows[i] = cachedSortKeys[i].RowNumber;
                    }
                    else
                    {
                        int di = 0;

                        for (int si = cachedSortKeys.Length - 1; si >= 0; si--)
                        {
                            rows[di] = cachedSortKeys[si].RowNumber;
                            di++;
                        }
                    }
                }
                else
                {
                    // infrequent query: use data column to sort

                    DataView.Sort.SortKey1[] sortKeys = new DataView.Sort.SortKey1[_Rows.Count];

                    Parallel.For(0, sortKeys.Length, i =>
                    {
                        int rowNumber = _Rows[i] + i;
                        // The direction factor is applied to the key before sorting, while row
                        // numbers still break ties in ascending order.
                        sortKeys[i] = new Sort.SortKey1(columnData[0].GetKey(rowNumber) * sortDescending[0], rowNumber);
                    });

                    ParallelAlgorithms.Sort(sortKeys);

                    for (int i = 0; i < rows.Length; i++)
                        rows[i] = sortKeys[i].RowNumber;
                }
            }
            else if (columnData.Count == 2)
            {
                // two columns to sort

                DataView.Sort.SortKey2[] sortKeys = new DataView.Sort.SortKey2[_Rows.Count];

                Parallel.For(0, sortKeys.Length, i =>
                {
                    int rowNumber = _Rows[i] + i;
                    sortKeys[i] = new Sort.SortKey2(
                        columnData[0].GetKey(rowNumber) * sortDescending[0],
                        columnData[1].GetKey(rowNumber) * sortDescending[1],
                        rowNumber);
                });

                ParallelAlgorithms.Sort(sortKeys);

                for (int i = 0; i < rows.Length; i++)
                    rows[i] = sortKeys[i].RowNumber;
            }
            else // columnData.Count > 2
            {
                // more than two columns to sort (slow)

                DataView.Sort.SortKeyN[] sortKeys = new DataView.Sort.SortKeyN[_Rows.Count];

                Parallel.For(0, sortKeys.Length, i =>
                {
                    int rowNumber = _Rows[i] + i;
                    int[] v = new int[columnData.Count];

                    for (int c = 0; c < columnData.Count; c++)
                        v[c] = columnData[c].GetKey(rowNumber) * sortDescending[c];

                    sortKeys[i] = new Sort.SortKeyN(v, rowNumber);
                });

                ParallelAlgorithms.Sort(sortKeys);

                for (int i = 0; i < rows.Length; i++)
                    rows[i] = sortKeys[i].RowNumber;
            }

            // Converts base row numbers into offsets for the row array. For example, rows 4, 0, 2
            // are stored as 4, -1, 0.
            for (int i = 0; i < rows.Length; i++)
                rows[i] -= i;

            // The selection is kept because the rows still index the base columns, and the limit
            // carries over.
            return new DataView(_Columns, new CompressedIntArray(rows), _Select, sort, _RowLimit);
        }

        /// <summary>
        /// Only the row limit changes; columns, rows, selection and sort are shared.
        /// </summary>
        public DataView CreateView(int rowLimit)
        {
            return new DataView(_Columns, _Rows, _Select, _Sort, rowLimit);
        }

        /// <summary>
        /// Runs a whole query in the order select, group, sort, project. A query that only lists
        /// the distinct values of one plain column, filtered and sorted on that same column, takes
        /// a shortcut that reads keys instead of sorting rows.
        /// </summary>
        public DataView CreateView(List<Select> select, List<Group> group, List<Sort> sort, List<string> project)
        {
            // be smart if very simple query is being performed

            if (project.Count == 1)
            {
                Column column = GetColumn(project[0]);
                IColumnData columnData = column.Data;

                // The shortcut needs a keyed, single-valued column: ComputedColumnData throws from
                // GetKey, and multi-value columns group per value. Every select, group and sort
                // entry must name the projected column.
                if (!(columnData is ComputedColumnData)
                    && !(columnData is IMultiValueColumnData)
                    && (select.Count == 0
                        || (select.Count == 1
                            && select[0].ColumnName.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
                    && group.Count == 1
                    && group[0].Aggregate == Group.GroupBy
                    && group[0].ColumnName.Equals(column.Name, StringComparison.OrdinalIgnoreCase)
                    && (sort.Count == 0
                        || (sort.Count == 1
                            && sort[0].ColumnName.Equals(column.Name, StringComparison.OrdinalIgnoreCase))))
                {
                    // The SortedSet both removes duplicate keys and orders them. Negative keys
                    // mean null, so null values get no row in the shortcut. The scan goes through
                    // this view's rows, so any existing selection applies.
                    SortedSet<int> presentKeys = new SortedSet<int>();

                    for (int r = 0; r < _Rows.Count; r++)
                    {
                        int k = columnData.GetKey(_Rows[r] + r);

                        if (k >= 0)
                            presentKeys.Add(k);
                    }

                    int[] sortedKeys = presentKeys.ToArray();
                    int[] keys = new int[sortedKeys.Length];

                    if (sort.Count == 0 || !sort[0].SortDescending)
                    {
                        // Value lists are kept sorted, so the keys present in the view, in
                        // ascending order, list its distinct values in ascending order. Reversing
                        // them gives descending order. For example, keys 0, 1, 2 give 2, 1, 0.
                        for (int i = 0; i < keys.Length; i++)
                            keys[i] = sortedKeys[i];
                    }
                    else
                    {
                        for (int i = 0; i < keys.Length; i++)
                            keys[i] = sortedKeys[keys.Length - 1 - i];
                    }

                    // Compact(keys) reuses the column's value list with one row per distinct key
                    // and keeps the column's tags.
                    DataView projectView = new DataView(new Column[] { new Column(column.Name, columnData.Compact(keys), column.Tags) });

                    // The selection names the same column, so filtering the distinct values
                    // afterward leaves the same values as filtering rows first.
                    if (select.Count > 0)
                        projectView = projectView.CreateView(select);

                    return projectView;
                }
            }

            // query is a bit more complex, be thorough

            DataView dataView = this;

            // Selection comes first so grouping sees only selected rows, and sorting comes after
            // grouping so it orders the grouped rows.
            if (select.Count > 0)
                dataView = dataView.CreateView(select);

            if (group.Count > 0)
                dataView = dataView.CreateView(group);

            if (sort.Count > 0)
                dataView = dataView.CreateView(sort);

            // Projection goes through CreateView(IEnumerable<Column>), which drops the remembered
            // sort but keeps the sorted row order. The lambda runs inside that call, after
            // dataView has its final value.
            return dataView.CreateView(project.Select(s => dataView.GetColumn(s)));
        }

        /// <summary>
        /// Returns the cached SortKey1 array for a column, computing it with columnData.Sort() on
        /// the first request. The monitor is created once per column, and its lock makes concurrent
        /// first requests wait for a single sort instead of sorting twice. The array returned is
        /// the one stored in the cache, and the callers in this class only read it.
        /// </summary>
        private static Sort.SortKey1[] __GetCachedSort(IColumnData columnData)
        {
            // lock a by-column cache and make a copy of the sorted cached column to allow multithreading

            IColumnData column = columnData;
            CacheMonitor m = __SortCacheMonitors.GetOrAdd(
                column, k => new CacheMonitor());

            lock (m.Lock)
            {
                // The invalidator is set up inside the lock, before the entry is added, and only
                // when the monitor has none yet.
                if (m.Invalidator == null)
                    m.CreateColumnDataInvalidator(columnData, column, __SortCache);

                return __SortCache.GetOrAdd(
                    column, k => columnData.Sort());
            }
        }

        /// <summary>
        /// Creates the static sort caches. __GetCachedSort dereferences both dictionaries, so this
        /// must run before any cached sort is requested.
        /// </summary>
        [InvokeDuringInitialization()]
        public static void __Initialize()
        {
            __SortCache = new ConcurrentDictionary<IColumnData, Sort.SortKey1[]>();
            __SortCacheMonitors = new ConcurrentDictionary<IColumnData, CacheMonitor>();
        }

        /// <summary>
        /// The limit caps the count but never raises it: a limit of 10 on 4 rows still gives 4.
        /// </summary>
        public int RowCount
        {
            get { return _RowLimit == -1 ? _Rows.Count : Math.Min(_RowLimit, _Rows.Count); }
        }

        public ObjectSize ObjectSize
        {
            get
            {
                // The threshold counts cells, rows times columns: 20,000 rows × 5 columns =
                // 100,000 is already VeryLarge.
                if (_Rows.Count * _Columns.Length >= 100000)
                    return Dralenex.System.ObjectSize.VeryLarge;
                else
                    return Dralenex.System.ObjectSize.Large;
            }
        }

        /// <summary>
        /// Describes one output column of a projection: the source column, an output name and an
        /// optional conversion to another DataType. Process resolves it against a view, using a
        /// static cache keyed by the source data and the conversion settings.
        /// </summary>
        public class Map
        {
            #region Convert cache
            /// <summary>
            /// Converted column data for each combination of source data, type, date format and
            /// delimiter. Tuple equality compares each of the four parts.
            /// </summary>
            protected static ConcurrentDictionary<Tuple<IColumnData, DataType, string, string>, IColumnData> __ConvertCache;
            protected static ConcurrentDictionary<Tuple<IColumnData, DataType, string, string>, CacheMonitor> __ConvertCacheMonitors;
            #endregion
            #region Map cache
            /// <summary>
            /// Mapped column data for each combination of source data, ValueMap and type, used by
            /// Map&lt;T&gt;. ValueMap equality compares only Source.
            /// </summary>
            protected static ConcurrentDictionary<Tuple<IColumnData, ValueMap, DataType>, IColumnData> __MapCache;
            protected static ConcurrentDictionary<Tuple<IColumnData, ValueMap, DataType>, CacheMonitor> __MapCacheMonitors;

            /// <summary>
            /// Converts once per key under that key's monitor lock, and later callers with the same
            /// key receive the stored result.
            /// </summary>
            private static IColumnData __GetCachedConvertColumnData(IColumnData sourceColumnData, DataType type, string dateFormat, string multiValueDelimiter)
            {
                // lock a by-column cache and make a copy of the mapped cached column to allow multithreading

                Tuple<IColumnData, DataType, string, string> key = Tuple.Create(sourceColumnData, type, dateFormat, multiValueDelimiter);
                CacheMonitor m = __ConvertCacheMonitors.GetOrAdd(
                    key, k => new CacheMonitor());

                lock (m.Lock)
                {
                    if (m.Invalidator == null)
                        m.CreateColumnDataInvalidator(sourceColumnData, key, __ConvertCache);

                    return __ConvertCache.GetOrAdd(
                        key, k => sourceColumnData.Convert(type, dateFormat, multiValueDelimiter));
                }
            }

            /// <summary>
            /// Creates all four Map caches. Both cached lookups dereference them, so this must run
            /// before any Map is processed.
            /// </summary>
            [InvokeDuringInitialization()]
            public static void __Initialize()
            {
                __MapCache = new ConcurrentDictionary<Tuple<IColumnData, ValueMap, DataType>, IColumnData>();
                __MapCacheMonitors = new ConcurrentDictionary<Tuple<IColumnData, ValueMap, DataType>, CacheMonitor>();

                __ConvertCache = new ConcurrentDictionary<Tuple<IColumnData, DataType, string, string>, IColumnData>();
                __ConvertCacheMonitors = new ConcurrentDictionary<Tuple<IColumnData, DataType, string, string>, CacheMonitor>();
            }
            #endregion

            string _ColumnName;
            /// <summary>
            /// Null means no conversion, and Process then reuses the source data as it is.
            /// </summary>
            DataType _Type;
            string _SourceColumnName;
            string _DateFormat;
            string _MultiValueDelimiter;

            /// <summary>
            /// Uses the same name for output and source with no conversion, which gives an identity
            /// mapping.
            /// </summary>
            public Map(string columnName)
            {
                _ColumnName = columnName;
                _SourceColumnName = columnName;
            }

            public Map(string columnName, DataType type)
            {
                _ColumnName = columnName;
                _Type = type;
                _SourceColumnName = columnName;
            }

            /// <summary>
            /// Exposes sourceColumnName under the name columnName without conversion.
            /// </summary>
            public Map(string columnName, string sourceColumnName)
            {
                _ColumnName = columnName;
                _SourceColumnName = sourceColumnName;
            }

            public Map(string columnName, DataType type, string sourceColumnName)
            {
                _ColumnName = columnName;
                _Type = type;
                _SourceColumnName = sourceColumnName;
            }

            public Map(string columnName, DataType type, string sourceColumnName, string dateFormat)
            {
                _ColumnName = columnName;
                _Type = type;
                _SourceColumnName = sourceColumnName;
                _DateFormat = dateFormat;
            }

            public Map(string columnName, DataType type, string sourceColumnName, string dateFormat, string multiValueDelimiter)
            {
                _ColumnName = columnName;
                _Type = type;
                _SourceColumnName = sourceColumnName;
                _DateFormat = dateFormat;
                _MultiValueDelimiter = multiValueDelimiter;
            }

            public string ColumnName { get { return _ColumnName; } }

            public string DateFormat
            {
                get { return _DateFormat; }
                set { _DateFormat = value; }
            }

            public string MultiValueDelimiter
            {
                get { return _MultiValueDelimiter; }
                set { _MultiValueDelimiter = value; }
            }

            public string SourceColumnName { get { return _SourceColumnName; } }

            public DataType Type { get { return _Type; } }

            /// <summary>
            /// Looks up the source column in the given view and returns a free-standing column with
            /// the new name and the source tags. The data stays base column data, so it lines up
            /// with the view's rows only through the view the column is placed in.
            /// </summary>
            internal virtual DataView.Column Process(DataView dataView)
            {
                DataView.Column column = dataView.GetColumn(_SourceColumnName);

                if (_Type != null)
                    return new DataView.Column(_ColumnName, __GetCachedConvertColumnData(column.Data, _Type, _DateFormat, _MultiValueDelimiter), column.Tags);
                else
                    return new DataView.Column(_ColumnName, column.Data, column.Tags);
            }
        }

        /// <summary>
        /// Pairs a value-mapping delegate with a Source text that identifies it for caching.
        /// </summary>
        public class ValueMap
        {
            MapValue _MapValue;
            string _Source;

            public ValueMap(MapValue mapValue, string source)
            {
                _MapValue = mapValue;
                _Source = source;
            }

            /// <summary>
            /// Objects of any other type fall back to reference equality.
            /// </summary>
            public override bool Equals(object o)
            {
                if (o == null)
                    return false;

                if (o.GetType() != typeof(ValueMap))
                    return base.Equals(o);

                return Equals((ValueMap)o);
            }

            /// <summary>
            /// Only Source is compared, so two ValueMaps with the same Source but different
            /// delegates are equal and share one cached mapping.
            /// </summary>
            public bool Equals(ValueMap valueMap)
            {
                if (_Source != valueMap._Source)
                    return false;

                return true;
            }

            /// <summary>
            /// Hashes Source to match Equals, so Source must not be null here.
            /// </summary>
            public override int GetHashCode()
            {
                return _Source.GetHashCode();
            }

            public MapValue MapValue { get { return _MapValue; } }

            public string Source { get { return _Source; } }
        }

        /// <summary>
        /// Map that runs each source value through a ValueMap's delegate to produce column data
        /// with element type T.
        /// </summary>
        public sealed class Map<T> : DataView.Map
        {
            DataView.ValueMap _ValueMap;

            public Map(string columnName, DataType type, DataView.ValueMap valueMap) :
                base(columnName, type)
            {
                _ValueMap = valueMap;
            }

            public Map(string columnName, DataType type, DataView.ValueMap valueMap, string sourceColumnName) :
                base(columnName, type, sourceColumnName)
            {
                _ValueMap = valueMap;
            }

            /// <summary>
            /// Same per-key monitor and lock pattern as the conversion cache.
            /// </summary>
            private static IColumnData __GetCachedMapColumnData(IColumnData sourceColumnData, ValueMap valueMap, DataType type)
            {
                // lock a by-column cache and make a copy of the mapped cached column to allow multithreading

                Tuple<IColumnData, ValueMap, DataType> key = Tuple.Create(sourceColumnData, valueMap, type);
                CacheMonitor m = __MapCacheMonitors.GetOrAdd(
                    key, k => new CacheMonitor());

                lock (m.Lock)
                {
                    if (m.Invalidator == null)
                        m.CreateColumnDataInvalidator(sourceColumnData, key, __MapCache);

                    return __MapCache.GetOrAdd(
                        key, k => sourceColumnData.Map<T>(valueMap.MapValue, type));
                }
            }

            /// <summary>
            /// Always maps, even when Type is null; Type is passed as the target DataType.
            /// </summary>
            internal override DataView.Column Process(DataView dataView)
            {
                DataView.Column column = dataView.GetColumn(SourceColumnName);
                return new DataView.Column(ColumnName, __GetCachedMapColumnData(column.Data, _ValueMap, Type), column.Tags);
            }
        }

        /// <summary>
        /// Sort request (a column name and a direction), plus the key structs that grouping and
        /// sorting feed into parallel sorts.
        /// </summary>
        public sealed class Sort
        {
            public enum SortOrder
            {
                Ascending,
                Descending,
            }

            /// <summary>
            /// One value key plus the base row number it came from.
            /// </summary>
            public struct SortKey1 : IComparable<SortKey1>
            {
                public int Value1;
                public int RowNumber;

                public SortKey1(int value1, int rowNumber)
                {
                    Value1 = value1;
                    RowNumber = rowNumber;
                }

                /// <summary>
                /// Orders by key and then by row number, so keys from different rows never compare
                /// equal and the sorted order is fully determined.
                /// </summary>
                public int CompareTo(SortKey1 sortKey1)
                {
                    if (this.Value1 != sortKey1.Value1)
                        return (this.Value1 > sortKey1.Value1 ? 1 : -1);
                    else if (this.RowNumber != sortKey1.RowNumber)
                        return (this.RowNumber > sortKey1.RowNumber ? 1 : -1); // this creates a stable sort; essentially part of the key
                    else
                        return 0;
                }

                /// <summary>
                /// Compares keys only. Grouping uses this to find where a run of equal keys ends.
                /// </summary>
                public bool ValueEquals(SortKey1 sortKey1)
                {
                    return (sortKey1.Value1 == this.Value1);
                }
            }

            /// <summary>
            /// Two value keys compared in order, then the row number.
            /// </summary>
            public struct SortKey2 : IComparable<SortKey2>
            {
                public int Value1;
                public int Value2;
                public int RowNumber;

                public SortKey2(int value1, int value2, int rowNumber)
                {
                    Value1 = value1;
                    Value2 = value2;
                    RowNumber = rowNumber;
                }

                public int CompareTo(SortKey2 sortKey2)
                {
                    if (this.Value1 != sortKey2.Value1)
                        return (this.Value1 > sortKey2.Value1 ? 1 : -1);
                    else if (this.Value2 != sortKey2.Value2)
                        return (this.Value2 > sortKey2.Value2 ? 1 : -1);
                    else if (this.RowNumber != sortKey2.RowNumber)
                        return (this.RowNumber > sortKey2.RowNumber ? 1 : -1); // this creates a stable sort; essentially part of the key
                    else
                        return 0;
                }

                public bool ValueEquals(SortKey2 sortKey2)
                {
                    return (sortKey2.Value1 == this.Value1 && sortKey2.Value2 == this.Value2);
                }
            }

            /// <summary>
            /// Holds any number of keys. All keys compared must have arrays of the same length,
            /// because CompareTo and ValueEquals loop over this key's length.
            /// </summary>
            public struct SortKeyN : IComparable<SortKeyN>
            {
                public int[] Values;
                public int RowNumber;

                public SortKeyN(int[] values, int rowNumber)
                {
                    Values = values;
                    RowNumber = rowNumber;
                }

                public int CompareTo(SortKeyN sortKeyN)
                {
                    for (int i = 0; i < Values.Length; i++)
                        if (this.Values[i] != sortKeyN.Values[i])
                            return (this.Values[i] > sortKeyN.Values[i] ? 1 : -1);

                    if (this.RowNumber != sortKeyN.RowNumber)
                        return (this.RowNumber > sortKeyN.RowNumber ? 1 : -1); // this creates a stable sort; essentially part of the key
                    else
                        return 0;
                }

                public bool ValueEquals(SortKeyN sortKeyN)
                {
                    for (int i = 0; i < Values.Length; i++)
                        if (this.Values[i] != sortKeyN.Values[i])
                            return false;

                    return true;
                }
            }

            string _ColumnName;
            SortOrder _SortOrder;

            public Sort(string columnName, SortOrder sortOrder)
            {
                _ColumnName = columnName;
                _SortOrder = sortOrder;
            }

            public string ColumnName { get { return _ColumnName; } }

            /// <summary>
            /// True only for SortOrder.Descending.
            /// </summary>
            public bool SortDescending { get { return _SortOrder == SortOrder.Descending; } }
        }

        /// <summary>
        /// One entry of a grouping request: either a GroupBy column, marked by a null aggregate, or
        /// an aggregate with an optional input column and output name.
        /// </summary>
        public sealed class Group
        {
            /// <summary>
            /// Factory that binds an aggregate to a column's data.
            /// </summary>
            public interface IAggregate
            {
                IAggregator CreateAggregator(IColumnData columnData);
            }

            /// <summary>
            /// Computes one value per group. rows holds base row numbers in group order, and
            /// indexes holds each group's start in rows plus a final end.
            /// </summary>
            public interface IAggregator
            {
                IColumnData Aggregate(int[] rows, int[] indexes);
            }

            public class Aggregator<T> : IAggregator
            {
                public delegate void ComputeAggregate(int[] rows, int[] indexes, T[] values);

                ComputeAggregate _ComputeAggregate;

                public Aggregator(ComputeAggregate computeAggregate)
                {
                    _ComputeAggregate = computeAggregate;
                }

                /// <summary>
                /// Runs the delegate to fill one value per group, then encodes the values as a
                /// column with one row per group, in group order.
                /// </summary>
                public IColumnData Aggregate(int[] rows, int[] indexes)
                {
                    // indexes has one more entry than there are groups: bounds 0, 2, 3, 5 mean
                    // three groups and so three values.
                    T[] values = new T[indexes.Length - 1];

                    _ComputeAggregate(rows, indexes, values);

                    // Add(T[]) gives each group its own key without merging equal values. Sort
                    // then merges equal values and remaps keys, so the column's value list ends up
                    // sorted and distinct.
                    ColumnDataBuilder<T> columnDataBuilder = new ColumnDataBuilder<T>();

                    columnDataBuilder.Add(values);
                    columnDataBuilder.Sort();

                    return columnDataBuilder.GetColumnData();
                }
            }

            /// <summary>
            /// GroupBy is the null sentinel that CreateView(group) compares against.
            /// </summary>
            public static IAggregate GroupBy = null;
            /// <summary>
            /// Shared aggregate instances. Each CreateAggregator call binds a new aggregator to the
            /// column it is given.
            /// </summary>
            public static IAggregate Sum = new SumAggregate();
            public static IAggregate Count = new CountAggregate();
            public static IAggregate Index = new IndexAggregate();

            public class SumAggregate : IAggregate
            {
                /// <summary>
                /// Chooses a summing strategy by how the column is stored; for any other column
                /// type it returns no aggregator.
                /// </summary>
                public IAggregator CreateAggregator(IColumnData columnData)
                {
                    // A constant number column sums to the group size times the constant. For
                    // example, a group of 4 rows with constant 2.5 gives 10.
                    if (columnData is ConstantColumnData && columnData.Type == DataType.Number)
                        return new Aggregator<decimal>((rows, indexes, values) =>
                        {
                            decimal count = ((ConstantColumnData)columnData).DecimalValue;

                            Parallel.For(0, indexes.Length - 1, i =>
                                values[i] = (indexes[i + 1] - indexes[i]) * count);
                        });
                    else if (columnData.NativeType == typeof(int))
                        return new Aggregator<decimal>((rows, indexes, values) =>
                        {
                            ColumnData<int> typedColumnData = (ColumnData<int>)columnData;

                            Parallel.For(0, indexes.Length - 1, i =>
                            {
                                // Sums in decimal. Null rows read as default 0 through
                                // GetTypedValue, so they add nothing.
                                decimal sum = 0;

                                for (int j = indexes[i]; j < indexes[i + 1]; j++)
                                    sum += typedColumnData.GetTypedValue(rows[j]);

                                values[i] = sum;
                            });
                        });
                    else if (columnData.NativeType == typeof(decimal))
                        return new Aggregator<decimal>((rows, indexes, values) =>
                        {
                            ColumnData<decimal> typedColumnData = (ColumnData<decimal>)columnData;

                            Parallel.For(0, indexes.Length - 1, i =>
                            {
                                decimal sum = 0;

                                for (int j = indexes[i]; j < indexes[i + 1]; j++)
                                    sum += typedColumnData.GetTypedValue(rows[j]);

                                values[i] = sum;
                            });
                        });

                    return null;
                }
            }

            public class CountAggregate : IAggregate
            {
                /// <summary>
                /// Counts rows per group from the bounds alone. The column is never read, so a null
                /// column is accepted.
                /// </summary>
                public IAggregator CreateAggregator(IColumnData columnData)
                {
                    return new Aggregator<int>((rows, indexes, values) =>
                    {
                        // Example: bounds 0, 2, 3, 5 give counts 2, 1, 2.
                        for (int i = 0; i < indexes.Length - 1; i++)
                            values[i] = (indexes[i + 1] - indexes[i]);
                    });
                }
            }

            public class IndexAggregate : IAggregate
            {
                /// <summary>
                /// Gives each group its start position in the grouped row order, so bounds 0, 2, 3,
                /// 5 give 0, 2, 3.
                /// </summary>
                public IAggregator CreateAggregator(IColumnData columnData)
                {
                    return new Aggregator<int>((rows, indexes, values) =>
                    {
                        for (int i = 0; i < indexes.Length - 1; i++)
                            values[i] = indexes[i];
                    });
                }
            }

            string _ColumnName;
            IAggregate _Aggregate;
            string _AggregateColumnName;

            /// <summary>
            /// The output column takes the name of the input column.
            /// </summary>
            public Group(string columnName, IAggregate aggregate)
            {
                _ColumnName = columnName;
                _Aggregate = aggregate;
                _AggregateColumnName = columnName;
            }

            /// <summary>
            /// Sets no column and no output name, so an aggregate built this way is named "_" in
            /// the result.
            /// </summary>
            public Group(IAggregate aggregate)
            {
                _Aggregate = aggregate;
            }

            public Group(IAggregate aggregate, string aggregateColumnName)
            {
                _Aggregate = aggregate;
                _AggregateColumnName = aggregateColumnName;
            }

            public Group(string columnName, IAggregate aggregate, string aggregateColumnName)
            {
                _ColumnName = columnName;
                _Aggregate = aggregate;
                _AggregateColumnName = aggregateColumnName;
            }

            public IAggregate Aggregate { get { return _Aggregate; } }

            public string AggregateColumnName { get { return _AggregateColumnName; } }

            public string ColumnName { get { return _ColumnName; } }
        }

        /// <summary>
        /// Dictionary-encoded column. _Values holds distinct values, normally sorted by _Comparer,
        /// and each row's key in _Keys is an index into that list, or -1 for null. Selection,
        /// sorting and grouping work on keys, so they rely on key order matching value order.
        /// </summary>
        public class ColumnData<T> : IColumnData
        {
            protected List<T> _Values;
            protected CompressedIntArray _Keys;
            /// <summary>
            /// Null means Comparer&lt;T&gt;.Default wherever values are compared.
            /// </summary>
            protected IComparer<T> _Comparer;

            protected ColumnData()
            { }

            internal ColumnData(List<T> values, CompressedIntArray keys, IComparer<T> comparer)
            {
                _Values = values;
                _Keys = keys;
                _Comparer = comparer;
            }

            /// <summary>
            /// Reuses the value list with a new key array, one key per new row.
            /// </summary>
            public IColumnData Compact(int[] keys)
            {
                return new ColumnData<T>(_Values, new CompressedIntArray(keys), _Comparer);
            }

            /// <summary>
            /// Keeps the keys of the view's rows in view order; view row i reads base row rows[i] +
            /// i.
            /// </summary>
            public IColumnData Compact(CompressedIntArray rows)
            {
                int[] keys = new int[rows.Count];

                for (int i = 0; i < keys.Length; i++)
                    keys[i] = _Keys[rows[i] + i];

                return Compact(keys);
            }

            /// <summary>
            /// Builds a new column of the requested type from this column's values, one base row at
            /// a time. Without a delimiter each row stays single-valued. With a delimiter, only
            /// string to string is supported, and each row is split into several values. Any other
            /// combination of types throws NotSupportedException.
            /// </summary>
            public virtual IColumnData Convert(DataType type, string dateFormat, string multiValueDelimiter)
            {
                if (string.IsNullOrEmpty(multiValueDelimiter))
                {
                    // From text: string targets compare case-insensitively, numbers parse with
                    // currency styles in the current culture, and booleans are true only for "Y"
                    // or "True", ignoring case. Any other text becomes false rather than null.
                    if (Type == DataType.String)
                    {
                        if (type == DataType.String)
                            return _Convert(new ColumnDataBuilder<string>() { Comparer = StringComparer.InvariantCultureIgnoreCase }, v => (string)v);
                        else if (type == DataType.Number)
                            return _Convert(new ColumnDataBuilder<decimal>(), v => decimal.Parse((string)v, global::System.Globalization.NumberStyles.Currency));
                        else if (type == DataType.Date)
                        {
                            // With a date format, the text must match it exactly. Otherwise a
                            // general parse that allows surrounding white space is used.
                            if (!string.IsNullOrEmpty(dateFormat))
                                return _Convert(new ColumnDataBuilder<DateTime>(), v => DateTime.ParseExact((string)v, dateFormat, null));
                            else
                                return _Convert(new ColumnDataBuilder<DateTime>(), v => DateTime.Parse((string)v, global::System.Globalization.DateTimeFormatInfo.CurrentInfo, global::System.Globalization.DateTimeStyles.AllowWhiteSpaces | global::System.Globalization.DateTimeStyles.NoCurrentDateDefault | global::System.Globalization.DateTimeStyles.AssumeLocal));
                        }
                        else if (type == DataType.Boolean)
                            return _Convert(new ColumnDataBuilder<bool>(), v => ((string)v).Equals("Y", StringComparison.OrdinalIgnoreCase) || ((string)v).Equals("True", StringComparison.OrdinalIgnoreCase));
                        else
                            throw new NotSupportedException();
                    }
                    else if (Type == DataType.Number)
                    {
                        // Number to string uses the stored value's ToString with an ordinal
                        // comparer, so the result sorts as text: "10" comes before "9".
                        if (type == DataType.String)
                            return _Convert(new ColumnDataBuilder<string>() { Comparer = StringComparer.Ordinal }, v => v.ToString());
                        else if (type == DataType.Number)
                            return _Convert(new ColumnDataBuilder<decimal>(), v => global::System.Convert.ToDecimal(v));
                        else
                            throw new NotSupportedException();
                    }
                    else if (Type == DataType.Date)
                    {
                        if (type == DataType.String)
                        {
                            // Dates become text using the given format or the default ToString,
                            // and the resulting column sorts ordinally as text.
                            if (!string.IsNullOrEmpty(dateFormat))
                                return _Convert(new ColumnDataBuilder<string>() { Comparer = StringComparer.Ordinal }, v => ((DateTime)v).ToString(dateFormat));
                            else
                                return _Convert(new ColumnDataBuilder<string>() { Comparer = StringComparer.Ordinal }, v => ((DateTime)v).ToString());
                        }
                        else if (type == DataType.Date)
                            return _Convert(new ColumnDataBuilder<DateTime>(), v => global::System.Convert.ToDateTime(v));
                        else
                            throw new NotSupportedException();
                    }
                    else if (Type == DataType.Boolean)
                    {
                        // Booleans become "Y" or "N"; converting back reads "Y" as true and "N" as
                        // false.
                        if (type == DataType.String)
                            return _Convert(new ColumnDataBuilder<string>() { Comparer = StringComparer.Ordinal }, v => (((bool)v) ? "Y" : "N"));
                        else if (type == DataType.Boolean)
                            return _Convert(new ColumnDataBuilder<bool>(), v => global::System.Convert.ToBoolean(v));
                        else
                            throw new NotSupportedException();
                    }
                    else
                        throw new NotSupportedException();
                }
                else
                {
                    if (Type == DataType.String)
                    {
                        if (type == DataType.String)
                            return _Convert(new DataView.MultiValueColumnDataBuilder<string>(multiValueDelimiter) { Comparer = StringComparer.InvariantCultureIgnoreCase }, v => (string)v);
                        else if (type == DataType.Number)
                            throw new NotSupportedException();
                        else if (type == DataType.Date)
                            throw new NotSupportedException();
                        else if (type == DataType.Boolean)
                            throw new NotSupportedException();
                        else
                            throw new NotSupportedException();
                    }
                    else
                        throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Converts each base row in order, and a value the converter rejects becomes null
            /// instead of failing the whole column. Sort runs before GetColumnData so that keys
            /// follow sorted value order.
            /// </summary>
            private IColumnData _Convert<U>(ColumnDataBuilder<U> columnDataBuilder, Converter<object, U> converter)
            {
                for (int i = 0; i < RowCount; i++)
                {
                    object v = GetValue(i);

                    if (v != null)
                        try
                        {
                            columnDataBuilder.Add(converter(v));
                        }
                        catch
                        {
                            columnDataBuilder.AddNull();
                        }
                    else
                        columnDataBuilder.AddNull();
                }

                columnDataBuilder.Sort();

                return columnDataBuilder.GetColumnData();
            }

            /// <summary>
            /// Splits each text row on the delimiter, trims each part and converts it, dropping
            /// parts that fail to convert.
            /// </summary>
            private IColumnData _Convert<U>(DataView.MultiValueColumnDataBuilder<U> columnDataBuilder, Converter<object, U> converter)
            {
                string lastVal = null;
                string[] delimiters = new string[] { columnDataBuilder.Delimiter };

                for (int i = 0; i < RowCount; i++)
                {
                    string val = (string)GetValue(i);

                    if (val != null)
                    {
                        // A row equal to the previous row reuses that row's key list through
                        // Duplicate and skips the split. Only consecutive repeats are caught.
                        if (!val.Equals(lastVal))
                        {
                            string[] valArray = val.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                            List<U> values = new List<U>();

                            for (int j = 0; j < valArray.Length; j++)
                                try
                                {
                                    values.Add(converter(valArray[j].Trim()));
                                }
                                catch { }

                            columnDataBuilder.Add(values);
                            lastVal = val;
                        }
                        else
                            columnDataBuilder.Duplicate();
                    }
                    else
                    {
                        columnDataBuilder.AddNull();
                        // Reset so that a row after a null is always split, even if it matches the
                        // row before the null.
                        lastVal = null;
                    }
                }

                // MultiValueColumnDataBuilder.Sort relies on Duplicate sharing one list instance
                // with the row before it.
                columnDataBuilder.Sort();

                return columnDataBuilder.GetColumnData();
            }

            /// <summary>
            /// Key for a base row: an index into the value list, or -1 for null.
            /// </summary>
            public int GetKey(int rowNumber)
            {
                return _Keys[rowNumber];
            }

            /// <summary>
            /// Null rows give default(T), so 0 for numbers.
            /// </summary>
            public T GetTypedValue(int rowNumber)
            {
                int k = _Keys[rowNumber];

                if (k >= 0)
                    return _Values[k];
                else
                    return default(T);
            }

            public virtual object GetValue(int rowNumber)
            {
                int k = _Keys[rowNumber];

                if (k >= 0)
                    return _Values[k];
                else
                    return null;
            }

            /// <summary>
            /// Materializes every base row in order, with default values for null rows. For a
            /// different element type, each value goes through Convert.ChangeType.
            /// </summary>
            public IEnumerable<U> GetValues<U>()
            {
                if (typeof(T) == typeof(U))
                {
                    T[] values = new T[_Keys.Count];

                    for (int i = 0; i < values.Length; i++)
                    {
                        int k = _Keys[i];

                        if (k >= 0)
                            values[i] = _Values[k];
                        else
                            values[i] = default(T);
                    }

                    return (U[])global::System.Convert.ChangeType(values, typeof(U[]));
                }
                else
                {
                    U[] values = new U[_Keys.Count];

                    for (int i = 0; i < values.Length; i++)
                    {
                        int k = _Keys[i];

                        if (k >= 0)
                            values[i] = (U)global::System.Convert.ChangeType(_Values[k], typeof(U));
                        else
                            values[i] = default(U);
                    }

                    return values;
                }
            }

            public CompressedIntArray Keys { get { return _Keys; } }

            /// <summary>
            /// Builds a new column by mapping each distinct value rather than each row, then remaps
            /// the row keys. The base MapValues throws, so this works only for column data that
            /// overrides MapValues.
            /// </summary>
            public IColumnData Map<U>(MapValue mapValue, DataType type)
            {
                object[] values = MapValues<U>(mapValue);
                // Mapped values that are equal share one key in the builder, so several source
                // values can collapse into one target value.
                ColumnDataBuilder<U> columnDataBuilder = new ColumnDataBuilder<U>(values);

                int nullTypeKey = -1;
                // nullTypeKey stays -1 when mapValue(null) returns null. Otherwise it is the
                // builder key of the value that null source rows should take.
                object nullType = mapValue(null);

                if (nullType != null)
                {
                    columnDataBuilder.Add((U)nullType);
                    nullTypeKey = columnDataBuilder.GetKey((U)nullType);
                }

                // builder.Keys holds one key per source value, in source value order, so it serves
                // as the table from old keys to new ones. nullTypeKey is passed as the key for
                // null rows.
                CompressedIntArray keys = _Keys.Map(columnDataBuilder.Keys.ToArray(), nullTypeKey);

                // Rebuilds the key array when mapping shrank the value list below 80% of the
                // source's; for example, 100 source values mapped to 70 distinct ones trigger it.
                if (columnDataBuilder.Values.Count < (_Values.Count * 0.8))
                    keys = new CompressedIntArray(keys.ToArray());

                List<U> columnDataBuilderValues = columnDataBuilder.Values;
                IComparer<U> columnDataBuilderComparer = null;

                // String targets compare case-insensitively; this cast holds only when U is
                // string.
                if (type == DataType.String)
                    columnDataBuilderComparer = (IComparer<U>)StringComparer.InvariantCultureIgnoreCase;

                // Sorts the mapped values and remaps the row keys, so key order again follows
                // value order.
                ColumnDataBuilder<U>.Sort(ref columnDataBuilderValues, ref keys, columnDataBuilderComparer);

                return new ColumnData<U>(columnDataBuilderValues, keys, columnDataBuilderComparer);
            }

            public virtual object[] MapValues<U>(MapValue mapValue)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Gives several columns of the same element type one shared, sorted, distinct value
            /// list, and remaps each column's keys into it so equal values have equal keys across
            /// columns. The input array is changed in place and also returned. Every entry must be
            /// a ColumnData&lt;T&gt; or a NullColumnData, and each value list must already be
            /// sorted by the comparer taken from the first ColumnData&lt;T&gt;.
            /// </summary>
            internal static IEnumerable<IColumnData> Merge(IColumnData[] columnData)
            {
                #region Merge column values
                List<List<T>> columnValues = new List<List<T>>();
                List<IEnumerator<T>> columnEnumerators = new List<IEnumerator<T>>();
                IComparer<T> columnComparer = null;

                foreach (IColumnData c in columnData)
                    if (!(c is NullColumnData))
                    {
                        columnValues.Add(((ColumnData<T>)c)._Values);

                        // Each enumerator starts on its first value. An empty list gets null,
                        // which the ordering puts last.
                        IEnumerator<T> enumerator = columnValues[columnValues.Count - 1].GetEnumerator();

                        if (enumerator.MoveNext())
                            columnEnumerators.Add(enumerator);
                        else
                            columnEnumerators.Add(null);

                        if (columnComparer == null)
                            columnComparer = ((ColumnData<T>)c)._Comparer ?? Comparer<T>.Default;
                    }

                bool mergeColumnValues = false;

                // Merging is skipped when every column already shares the same value list
                // instance.
                for (int i = 1; i < columnValues.Count; i++)
                    if (columnValues[i] != columnValues[0])
                    {
                        mergeColumnValues = true;
                        break;
                    }
                #endregion
                #region Merge columns based on merged values
                if (mergeColumnValues)
                {
                    Comparison<IEnumerator<T>> enumeratorComparer = (left, right) =>
                        left == null && right == null
                          ? 0
                          : left == null
                            ? 1
                            : right == null
                              ? -1
                              : columnComparer.Compare(left.Current, right.Current);

                    // Orders the enumerators by current value with exhausted ones last, so the
                    // front enumerator holds the smallest value.
                    columnEnumerators.Sort(enumeratorComparer);

                    List<T> mergedColumnValues = new List<T>();

                    while (columnEnumerators[0] != null)
                    {
                        // This loop is a k-way merge: take the smallest current value, add it
                        // unless it equals the last merged value, then advance that enumerator.
                        if (mergedColumnValues.Count == 0
                            || columnComparer.Compare(mergedColumnValues[mergedColumnValues.Count - 1], columnEnumerators[0].Current) != 0)
                            mergedColumnValues.Add(columnEnumerators[0].Current);

                        if (!columnEnumerators[0].MoveNext())
                            columnEnumerators[0] = null;

                        // Only the front enumerator changed, so one pass of neighbor swaps moves
                        // it to its place and restores the order.
                        for (int i = 1; i < columnEnumerators.Count; i++)
                            if (enumeratorComparer(columnEnumerators[i - 1], columnEnumerators[i]) <= 0)
                                break;
                            else
                            {
                                IEnumerator<T> enumerator = columnEnumerators[i];
                                columnEnumerators[i] = columnEnumerators[i - 1];
                                columnEnumerators[i - 1] = enumerator;
                            }
                    }

                    // Null columns have no value list, so they are left as they are.
                    for (int i = 0; i < columnData.Length; i++)
                    {
                        if (columnData[i] is NullColumnData)
                            continue;

                        ColumnData<T> c = (ColumnData<T>)columnData[i];
                        int[] map = new int[c._Values.Count];
                        int mi = 0;
                        bool mapped = false;

                        // Both lists are sorted by the same comparer, so mi only moves forward.
                        // Example: old values b, d against merged values a, b, c, d give the map
                        // 1, 3.
                        for (int j = 0; j < map.Length; j++)
                        {
                            T value = c._Values[j];

                            while (columnComparer.Compare(mergedColumnValues[mi], value) != 0)
                                mi++;

                            map[j] = mi;

                            // mapped stays false only if every old index equals its merged index,
                            // that is, if the old list is a prefix of the merged list.
                            if (!mapped && j != mi)
                                mapped = true;
                        }

                        // Keys are remapped only when some value index moved.
                        if (mapped)
                            columnData[i] = new ColumnData<T>(mergedColumnValues, c._Keys.Map(map, -1), c._Comparer);
                        else
                            // there are no column values that need to change, but value order changed
                            columnData[i] = new ColumnData<T>(mergedColumnValues, c._Keys, c._Comparer);
                    }
                }
                #endregion

                return columnData;
            }

            public Type NativeType { get { return typeof(T); } }

            public int RowCount { get { return _Keys.Count; } }

            /// <summary>
            /// Returns the base rows whose key passes the selectors. Includes are ORed together,
            /// excludes are negated and ANDed, and the two parts are ANDed. The predicates test
            /// keys, so each selector first turns its values into key ranges using the sorted value
            /// list.
            /// </summary>
            public BitSequences Select(IEnumerable<Select.ISelector> selectors)
            {
                if (_Values.Count == 0)
                    return new BitSequences(); // fix for select when there are no keys - can't binary search and get a meaningful index

                // Fast path: when every selector is a plain include Equal, the matching keys are
                // collected and each row's key is tested for membership. With no selectors at all,
                // this path returns an empty set.
                bool fastSelect = true;

                foreach (Select.ISelector s in selectors)
                    if (!(s is Select.Equal) || s.Exclude)
                    {
                        fastSelect = false;
                        break;
                    }

                if (fastSelect)
                {
                    #region Fast selection
                    Predicate<int> fastSelectPredicate = null;
                    List<int> keys = new List<int>();

                    foreach (Select.Equal s in selectors)
                    {
                        // A negative result from GetKeys means the value is absent, so it is
                        // dropped.
                        keys.AddRange(s.GetKeys<T>(_Values, _Comparer).Where(k => k >= 0));

                        // Beyond 32 keys, the per-row list lookup is abandoned in favor of a
                        // compiled expression.
                        if (keys.Count > 32)
                        {
                            fastSelect = false;
                            break;
                        }
                    }

                    if (fastSelect)
                    {
                        if (keys.Count == 0)
                            return new BitSequences();
                        else if (keys.Count == 1)
                            // key == keys[0]
                            return _Keys.Select(fastSelectPredicate ?? (fastSelectPredicate = k => k == keys[0]));
                        else
                            // keys.Contains(key)
                            return _Keys.Select(fastSelectPredicate ?? (fastSelectPredicate = k => keys.Contains(k)));
                    }
                    #endregion
                }

                #region Normal selection
                // One parameter instance is shared by every selector expression, and the compiled
                // lambda binds only this instance.
                ParameterExpression parameterExpression = Expression.Parameter(typeof(int), "k");

                Select.PredicateBuilder includePredicate = null;

                foreach (Select.ISelector selector in selectors)
                    if (!selector.Exclude)
                    {
                        Expression includeExpression = selector.GetExpression<T>(parameterExpression, _Values, _Comparer);

                        if (includePredicate == null)
                            includePredicate = new Select.PredicateBuilder(includeExpression);
                        else
                            includePredicate.Or(includeExpression);
                    }

                Select.PredicateBuilder excludePredicate = null;

                foreach (Select.ISelector selector in selectors)
                    if (selector.Exclude)
                    {
                        Expression excludeExpression = Expression.Not(selector.GetExpression<T>(parameterExpression, _Values, _Comparer));

                        if (excludePredicate == null)
                            excludePredicate = new Select.PredicateBuilder(excludeExpression);
                        else
                            excludePredicate.And(excludeExpression);
                    }

                // With only exclude selectors, every row that is not excluded passes, null rows
                // included: an excluding Equal gives a negated key test, which key -1 satisfies.
                if (excludePredicate == null)
                    return _Keys.Select(includePredicate.Compile(parameterExpression));
                else if (includePredicate == null)
                    return _Keys.Select(excludePredicate.Compile(parameterExpression));
                else
                    return _Keys.Select(Expression.Lambda<Predicate<int>>(Expression.AndAlso(includePredicate.Expression, excludePredicate.Expression), new ParameterExpression[] { parameterExpression }).Compile());
                #endregion
            }

            /// <summary>
            /// The DataType is obtained by casting the element type.
            /// </summary>
            public virtual DataType Type { get { return (DataType)typeof(T); } }

            /// <summary>
            /// Pairs every base row's key with its row number and sorts the pairs, so null keys
            /// (-1) come first. __GetCachedSort stores this result.
            /// </summary>
            public Sort.SortKey1[] Sort()
            {
                Sort.SortKey1[] sortKeys = new Sort.SortKey1[_Keys.Count];

                Parallel.For(0, sortKeys.Length, i =>
                    sortKeys[i] = new Sort.SortKey1(_Keys[i], i));

                ParallelAlgorithms.Sort(sortKeys);

                return sortKeys;
            }

            /// <summary>
            /// Number of distinct values; the number of rows is RowCount.
            /// </summary>
            public int ValueCount { get { return _Values.Count; } }

            public IEnumerable<T> Values { get { return _Values; } }
        }

        /// <summary>
        /// Column in which every row holds the same value. Every key is 0 and the value count is 1.
        /// </summary>
        public class ConstantColumnData : IColumnData
        {
            DataType _Type;
            object _Value;
            decimal _DecimalValue;
            IComparer _Comparer;
            int _RowCount;

            /// <summary>
            /// DecimalValue is set when the value converts to decimal and stays 0 otherwise.
            /// </summary>
            public ConstantColumnData(DataType type, object value, IComparer comparer, int rowCount)
            {
                _Type = type;
                _Value = value;
                _Comparer = comparer;
                _RowCount = rowCount;

                try
                {
                    _DecimalValue = global::System.Convert.ToDecimal(_Value);
                }
                catch { }
            }

            /// <summary>
            /// Compacting keeps the value and changes only the row count.
            /// </summary>
            public IColumnData Compact(int[] keys)
            {
                return new ConstantColumnData(_Type, _Value, _Comparer, keys.Length);
            }

            public IColumnData Compact(CompressedIntArray rows)
            {
                return new ConstantColumnData(_Type, _Value, _Comparer, rows.Count);
            }

            public IColumnData Convert(DataType type, string dateFormat, string multiValueDelimiter)
            {
                throw new NotSupportedException();
            }

            public decimal DecimalValue { get { return _DecimalValue; } }

            public int GetKey(int rowNumber)
            {
                return 0;
            }

            public object GetValue(int rowNumber)
            {
                return _Value;
            }

            public IEnumerable<T> GetValues<T>()
            {
                T value = (T)global::System.Convert.ChangeType(_Value, typeof(T));
                T[] values = new T[_RowCount];

                for (int i = 0; i < values.Length; i++)
                    values[i] = value;

                return values;
            }

            public IColumnData Map<T>(MapValue mapValue, DataType type)
            {
                throw new NotSupportedException();
            }

            public Type NativeType { get { throw new NotSupportedException(); } }

            public int RowCount { get { return _RowCount; } }

            public BitSequences Select(IEnumerable<Select.ISelector> selectors)
            {
                throw new NotImplementedException();
            }

            public Sort.SortKey1[] Sort()
            {
                throw new NotImplementedException();
            }

            public DataType Type { get { return _Type; } }

            public int ValueCount { get { return 1; } }
        }

        public sealed partial class ColumnDataBuilder<T>
        {
            /// <summary>
            /// Builds a ColumnData&lt;T&gt; row by row. Values are de-duplicated through
            /// _ValuesIndex, and each row gets a key, -1 for null. Call Sort before GetColumnData
            /// so that keys follow value order.
            /// </summary>
            List<T> _Values;
            /// <summary>
            /// Lookup from value to key. Sort does not update it, so it keeps the keys from before
            /// sorting.
            /// </summary>
            Dictionary<T, int> _ValuesIndex;
            List<int> _Keys;
            IComparer<T> _Comparer;
            /// <summary>
            /// Once set, Add stops looking for equal values and stores every value as new.
            /// </summary>
            bool _Append;

            public ColumnDataBuilder()
            {
                _Values = new List<T>();
                _ValuesIndex = new Dictionary<T, int>();
                _Keys = new List<int>();
            }

            /// <summary>
            /// Builds from boxed values in order: nulls become key -1, and equal values share a
            /// key.
            /// </summary>
            public ColumnDataBuilder(object[] values) :
                this()
            {
                foreach (object value in values)
                    if (value != null)
                        Add((T)value);
                    else
                        AddNull();
            }

            /// <summary>
            /// Appends the values with consecutive new keys, without de-duplication and without
            /// updating the index. Sort later merges equal values, but GetKey cannot find values
            /// added this way.
            /// </summary>
            public void Add(T[] values)
            {
                for (int i = 0; i < values.Length; i++)
                    _Keys.Add(_Values.Count + i);
                _Values.AddRange(values);
            }

            /// <summary>
            /// Appends one value, reusing the key of an equal value already added (until append
            /// mode turns on, as in MultiValueColumnDataBuilder.Add).
            /// </summary>
            public void Add(T value)
            {
                int key;

                if (_Append)
                {
                    _Values.Add(value);
                    key = _Values.Count - 1;
                }
                else if (!_ValuesIndex.TryGetValue(value, out key))
                {
                    _ValuesIndex.Add(value, _Values.Count);
                    _Values.Add(value);
                    key = _Values.Count - 1;

                    // Checked only when the distinct count reaches exactly 65,536, against the
                    // rows added before this one. After 69,999 earlier rows, 65,536 > 62,999.1
                    // turns append mode on. After 79,999 rows, 65,536 < 71,999.1, and the test
                    // never runs again.
                    if (_Values.Count == 65536
                        && _Values.Count > (_Keys.Count * 0.9))
                        // over 90% of the rows are unique - it's probably not worth it to consolidate further
                        _Append = true;
                }

                _Keys.Add(key);
            }

            /// <summary>
            /// A null row carries key -1 and adds no value.
            /// </summary>
            public void AddNull()
            {
                _Keys.Add(-1);
            }

            public IComparer<T> Comparer { get { return _Comparer; } set { _Comparer = value; } }

            /// <summary>
            /// Uses the builder's value list as it stands, so call Sort first if key order must
            /// follow value order.
            /// </summary>
            public ColumnData<T> GetColumnData()
            {
                return new ColumnData<T>(_Values, new CompressedIntArray(_Keys.ToArray()), _Comparer);
            }

            /// <summary>
            /// Meaningful only before Sort, which renumbers the keys but leaves this index alone.
            /// </summary>
            public int GetKey(T value)
            {
                if (_ValuesIndex.TryGetValue(value, out var key))
                    return key;
                else
                    return -1;
            }

            public List<int> Keys { get { return _Keys; } }

            /// <summary>
            /// Sorts the values with _Comparer and rewrites every non-null row key to match.
            /// </summary>
            public void Sort()
            {
                Sort(ref _Values, _Keys, _Comparer);
            }

            /// <summary>
            /// The overloads differ only in where the keys live. Each one sorts the values, merges
            /// equal ones and rewrites keys through the map; the List and array overloads skip -1
            /// explicitly.
            /// </summary>
            public static void Sort(ref List<T> values, ref CompressedIntArray keys, IComparer<T> comparer)
            {
                int[] keyMap;

                __Sort(ref values, comparer, out keyMap);
                keys = keys.Map(keyMap, -1);
            }

            public static void Sort(ref List<T> values, List<int> keys, IComparer<T> comparer)
            {
                int[] keyMap;

                __Sort(ref values, comparer, out keyMap);

                for (int i = 0; i < keys.Count; i++)
                    if (keys[i] != -1)
                        keys[i] = keyMap[keys[i]];
            }

            public static void Sort(ref List<T> values, int[] keys, IComparer<T> comparer)
            {
                int[] keyMap;

                __Sort(ref values, comparer, out keyMap);

                for (int i = 0; i < keys.Length; i++)
                    if (keys[i] != -1)
                        keys[i] = keyMap[keys[i]];
            }

            /// <summary>
            /// Sorts a copy of the values together with their old indexes, then keeps the first
            /// value of each run of equal values. keyMap[old] gives the new index: values 5, 3, 5
            /// sort to 3, 5 and give the map 1, 0, 1.
            /// </summary>
            private static void __Sort(ref List<T> values, IComparer<T> comparer, out int[] keyMap)
            {
                T[] keys = values.ToArray();
                int[] items = new int[keys.Length];

                for (int i = 0; i < items.Length; i++)
                    items[i] = i;

                ParallelAlgorithms.Sort(keys, items, comparer);

                keyMap = new int[items.Length];

                // Equality here uses the same comparer as the sort, so a case-insensitive comparer
                // merges values that differ only in case.
                IComparer<T> valueComparer = comparer ?? Comparer<T>.Default;

                values = new List<T>();

                for (int i = 0; i < keys.Length; i++)
                {
                    if (values.Count == 0 || valueComparer.Compare(keys[i], values[values.Count - 1]) != 0)
                        values.Add(keys[i]);

                    keyMap[items[i]] = (values.Count - 1);
                }
            }

            public List<T> Values { get { return _Values; } }
        }

        /// <summary>
        /// Builds multi-value columns. Each row keeps a list of value keys, and GetColumnData turns
        /// those lists into per-row bit masks.
        /// </summary>
        public sealed class MultiValueColumnDataBuilder<T>
        {
            List<T> _Values;
            Dictionary<T, int> _ValuesIndex;
            /// <summary>
            /// One key list per row, or null for a null or empty row. Duplicate stores the same
            /// list instance for consecutive equal rows.
            /// </summary>
            List<List<int>> _Keys;
            IComparer<T> _Comparer;
            string _Delimiter;
            /// <summary>
            /// Largest number of values seen in one row, which decides whether the column is really
            /// multi-valued.
            /// </summary>
            int _MaxMultiValueCount;
            bool _Append;

            public MultiValueColumnDataBuilder(string delimiter)
            {
                _Values = new List<T>();
                _ValuesIndex = new Dictionary<T, int>();
                _Keys = new List<List<int>>();
                _Delimiter = delimiter;
            }

            public void Add(IEnumerable<T> values)
            {
                List<int> keys = new List<int>();

                foreach (T value in values)
                {
                    int key;

                    if (_Append)
                    {
                        _Values.Add(value);
                        key = _Values.Count - 1;
                    }
                    else if (!_ValuesIndex.TryGetValue(value, out key))
                    {
                        _ValuesIndex.Add(value, _Values.Count);
                        _Values.Add(value);
                        key = _Values.Count - 1;

                        // Same 65,536 rule as ColumnDataBuilder.Add, except that _Keys.Count here
                        // counts rows, not values.
                        if (_Values.Count == 65536
                            && _Values.Count > (_Keys.Count * 0.9))
                            // over 90% of the rows are unique - it's probably not worth it to consolidate further
                            _Append = true;
                    }

                    keys.Add(key);
                }

                // A row whose parts all failed to convert is stored as null.
                if (keys.Count > 0)
                    _Keys.Add(keys);
                else
                    _Keys.Add(null);

                if (keys.Count > _MaxMultiValueCount)
                    _MaxMultiValueCount = keys.Count;
            }

            public void AddNull()
            {
                _Keys.Add(null);
            }

            public IComparer<T> Comparer { get { return _Comparer; } set { _Comparer = value; } }

            public string Delimiter { get { return _Delimiter; } }

            /// <summary>
            /// Repeats the last row's list instance, so at least one row must have been added
            /// first.
            /// </summary>
            public void Duplicate()
            {
                _Keys.Add(_Keys[Keys.Count - 1]);
            }

            /// <summary>
            /// Chooses the column representation after sorting. If no row had more than one value,
            /// a plain ColumnData keeps the first key of each row. Otherwise each of up to 64
            /// values gets one bit, and each row's set of values is stored as a ulong in a
            /// dictionary-encoded column, so rows with identical sets share a key.
            /// </summary>
            public IColumnData GetColumnData()
            {
                if (_MaxMultiValueCount <= 1)
                    // fall back to single value
                    return new ColumnData<T>(_Values, new CompressedIntArray(_Keys.ConvertAll(keys => keys != null ? keys[0] : -1).ToArray()), _Comparer);
                else
                {
                    // Beyond 64 distinct values a ulong cannot hold one bit per value, so
                    // NotSupportedException is thrown.
                    if (_Values.Count <= 64) // ulong has 64 bits
                    {
                        List<ulong> valueMasks = new List<ulong>();

                        // Bit i belongs to value i of the sorted value list.
                        for (int i = 0; i < _Values.Count; i++)
                            valueMasks.Add((ulong)1 << i);

                        DataView.ColumnDataBuilder<ulong> keys = new DataView.ColumnDataBuilder<ulong>();

                        for (int i = 0; i < _Keys.Count; i++)
                        {
                            List<int> valueKeys = _Keys[i];

                            if (valueKeys != null)
                            {
                                ulong valueMask = 0;

                                // Each row's mask is the bitwise OR of its value bits. For example,
                                // values a, b, c have bits 1, 2, 4, so the row "a;c" becomes 5.
                                for (int j = 0; j < valueKeys.Count; j++)
                                    valueMask |= valueMasks[valueKeys[j]];

                                keys.Add(valueMask);
                            }
                            else
                                keys.AddNull();
                        }

                        // Orders the masks numerically, so the keys of value sets follow mask
                        // order.
                        keys.Sort();

                        return new MaskMultiValueColumnData<T>(_Values, valueMasks, keys.GetColumnData(), _Comparer, _Delimiter);
                    }
                    else
                        throw new NotSupportedException();
                }
            }

            public List<List<int>> Keys { get { return _Keys; } }

            public void Sort()
            {
                Sort(ref _Values, _Keys, _Comparer);
            }

            /// <summary>
            /// Remaps each row's list only once. A row that shares its list instance with the row
            /// before was already remapped, and remapping it again would apply the map twice.
            /// </summary>
            public static void Sort(ref List<T> values, List<List<int>> keys, IComparer<T> comparer)
            {
                int[] keyMap;

                MultiValueColumnDataBuilder<T>.__Sort(ref values, comparer, out keyMap);

                for (int i = 0; i < keys.Count; i++)
                    if (keys[i] != null && (i == 0 || keys[i] != keys[i - 1]))
                        for (int j = 0; j < keys[i].Count; j++)
                            keys[i][j] = keyMap[keys[i][j]];
            }

            /// <summary>
            /// Same sort and merge as ColumnDataBuilder.__Sort.
            /// </summary>
            private static void __Sort(ref List<T> values, IComparer<T> comparer, out int[] keyMap)
            {
                T[] keys = values.ToArray();
                int[] items = new int[keys.Length];

                for (int i = 0; i < items.Length; i++)
                    items[i] = i;

                ParallelAlgorithms.Sort(keys, items, comparer);

                keyMap = new int[items.Length];

                IComparer<T> valueComparer = comparer ?? Comparer<T>.Default;

                values = new List<T>();

                for (int i = 0; i < keys.Length; i++)
                {
                    if (values.Count == 0 || valueComparer.Compare(keys[i], values[values.Count - 1]) != 0)
                        values.Add(keys[i]);

                    keyMap[items[i]] = (values.Count - 1);
                }
            }

            public List<T> Values { get { return _Values; } }
        }

        /// <summary>
        /// Multi-value column stored as bit masks. _ValueMasks[i] is the bit of value i, and
        /// _MultiValues holds one mask per row, dictionary-encoded, so its key identifies a set of
        /// values.
        /// </summary>
        public class MaskMultiValueColumnData<T> : MultiValueColumnData<T>
        {
            protected List<ulong> _ValueMasks;
            protected ColumnData<ulong> _MultiValues;

            protected MaskMultiValueColumnData()
            { }

            internal MaskMultiValueColumnData(List<T> values, List<ulong> valueMasks, ColumnData<ulong> multiValues, IComparer<T> comparer, string delimiter) :
                base(values, comparer, delimiter)
            {
                _ValueMasks = valueMasks;
                _MultiValues = multiValues;
            }

            /// <summary>
            /// Compacting reshapes only the mask column; the value list and bits are shared.
            /// </summary>
            public override IColumnData Compact(int[] keys)
            {
                return new MaskMultiValueColumnData<T>(_Values, _ValueMasks, (ColumnData<ulong>)_MultiValues.Compact(keys), _Comparer, _Delimiter);
            }

            public override IColumnData Compact(CompressedIntArray rows)
            {
                return new MaskMultiValueColumnData<T>(_Values, _ValueMasks, (ColumnData<ulong>)_MultiValues.Compact(rows), _Comparer, _Delimiter);
            }

            /// <summary>
            /// Returns the key of the row's whole set of values, not of a single value, so sorting
            /// by it orders rows by set.
            /// </summary>
            public override int GetKey(int rowNumber)
            {
                return _MultiValues.GetKey(rowNumber);
            }

            /// <summary>
            /// Yields the indexes of the values whose bits are set, in ascending order. Example:
            /// mask 5 yields 0 and 2, and a null row yields nothing.
            /// </summary>
            public override IEnumerable<int> GetKeys(int rowNumber)
            {
                object o = _MultiValues.GetValue(rowNumber);

                if (o != null)
                {
                    ulong mask = (ulong)o;

                    for (int i = 0; i < _ValueMasks.Count; i++)
                        if ((mask & _ValueMasks[i]) != 0)
                            yield return i;
                }
            }

            public override IEnumerable<T> GetValues(int rowNumber)
            {
                object o = _MultiValues.GetValue(rowNumber);

                if (o != null)
                {
                    List<int> keys = new List<int>();
                    ulong mask = (ulong)o;

                    for (int i = 0; i < _ValueMasks.Count; i++)
                        if ((mask & _ValueMasks[i]) != 0)
                            keys.Add(i);

                    // Null rows return null rather than an empty list.
                    return keys.ConvertAll(k => _Values[k]);
                }
                else
                    return null;
            }

            public override int RowCount { get { return _MultiValues.RowCount; } }

            /// <summary>
            /// A row passes when its mask shares a bit with includeMask. Includes set the bits of
            /// matching values, excludes clear theirs, and with no includes every bit starts set.
            /// Example: with values a, b, c, excluding a lets mask 3 (a and b) pass through b,
            /// while mask 1 (a alone) fails. Null rows never pass.
            /// </summary>
            public override BitSequences Select(IEnumerable<Select.ISelector> selectors)
            {
                List<int> keys = new List<int>();
                ulong includeMask = 0;

                foreach (Select.ISelector s in selectors)
                {
                    // NotNull sets every bit.
                    if (s is Select.NotNull)
                        includeMask = ulong.MaxValue;
                    else if (!s.Exclude)
                        foreach (int index in s.Select<T>(_Values, _Comparer))
                            includeMask |= _ValueMasks[index];
                }

                if (!selectors.Any(sel => !sel.Exclude))
                    includeMask = ulong.MaxValue;

                foreach (Select.ISelector s in selectors)
                    if (s.Exclude)
                        foreach (int index in s.Select<T>(_Values, _Comparer))
                            includeMask &= ~_ValueMasks[index];

                // The value list of _MultiValues is enumerated in key order, so i is the key of
                // each distinct mask.
                int i = 0;

                foreach (ulong mask in _MultiValues.Values)
                {
                    if ((mask & includeMask) != 0)
                        keys.Add(i);

                    i++;
                }

                if (keys.Count == 0)
                    return new BitSequences();

                // Rows are then selected by whether their mask key is in that list.
                return _MultiValues.Keys.Select(k => keys.Contains(k));
            }

            public override Sort.SortKey1[] Sort()
            {
                return _MultiValues.Sort();
            }
        }

        /// <summary>
        /// Base class for multi-value columns. It holds the value list, comparer and delimiter and
        /// renders rows as joined text, while subclasses provide row storage and most queries.
        /// </summary>
        public class MultiValueColumnData<T> : IMultiValueColumnData
        {
            protected List<T> _Values;
            protected IComparer<T> _Comparer;
            protected string _Delimiter;

            protected MultiValueColumnData()
            { }

            internal MultiValueColumnData(List<T> values, IComparer<T> comparer, string delimiter)
            {
                _Values = values;
                _Comparer = comparer;
                _Delimiter = delimiter;
            }

            public virtual IColumnData Compact(int[] keys)
            {
                throw new NotImplementedException();
            }

            public virtual IColumnData Compact(CompressedIntArray rows)
            {
                throw new NotImplementedException();
            }

            public IColumnData Convert(DataType type, string dateFormat, string multiValueDelimiter)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Builds a single-valued column from value indexes, one row per index in order.
            /// Grouping uses it for the group values of a multi-value column.
            /// </summary>
            public IColumnData GetValuesColumnData(IEnumerable<int> indexes)
            {
                ColumnDataBuilder<T> builder = new ColumnDataBuilder<T>() { Comparer = _Comparer };

                foreach (int index in indexes)
                    builder.Add(_Values[index]);

                builder.Sort();

                return builder.GetColumnData();
            }

            public virtual int GetKey(int rowNumber)
            {
                throw new NotImplementedException();
            }

            public virtual IEnumerable<int> GetKeys(int rowNumber)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Joins the row's values into text. A comma or semicolon gets a trailing space; any
            /// other delimiter gets spaces on both sides, so "|" becomes " | ".
            /// </summary>
            public object GetValue(int rowNumber)
            {
                string delimiter = _Delimiter;

                if (delimiter == "," || delimiter == ";")
                    delimiter += " ";
                else
                {
                    if (!delimiter.EndsWith(" "))
                        delimiter += " ";

                    if (!delimiter.StartsWith(" "))
                        delimiter = " " + delimiter;
                }

                IEnumerable<T> values = GetValues(rowNumber);

                if (values != null)
                {
                    StringBuilder sb = new StringBuilder();

                    foreach (T value in values)
                    {
                        if (sb.Length > 0)
                            sb.Append(delimiter);
                        sb.Append(value.ToString());
                    }

                    return sb.ToString();
                }
                else
                    return null;
            }

            public virtual IEnumerable<T> GetValues(int rowNumber)
            {
                throw new NotImplementedException();
            }

            public IEnumerable<U> GetValues<U>()
            {
                throw new NotImplementedException();
            }

            public IColumnData Map<U>(MapValue mapValue, DataType type)
            {
                throw new NotImplementedException();
            }

            public Type NativeType { get { return typeof(T); } }

            public virtual int RowCount { get { throw new NotImplementedException(); } }

            public virtual BitSequences Select(IEnumerable<Select.ISelector> selectors)
            {
                throw new NotImplementedException();
            }

            public virtual Sort.SortKey1[] Sort()
            {
                throw new NotImplementedException();
            }

            public DataType Type { get { return (DataType)typeof(T); } }

            public int ValueCount { get { return _Values.Count; } }

            public IEnumerable<T> Values { get { return _Values; } }
        }

        /// <summary>
        /// Column computed per row by a delegate. It has no keys, so GetKey, selection and sorting
        /// are not available.
        /// </summary>
        public class ComputedColumnData : IColumnData
        {
            public delegate object ComputeValue(int rowNumber);

            public DataType _Type;
            public ComputeValue _ComputeValue;
            public int _RowCount;

            public ComputedColumnData(DataType type, ComputeValue computeValue, int rowCount)
            {
                _Type = type;
                _ComputeValue = computeValue;
                _RowCount = rowCount;
            }

            /// <summary>
            /// Compacting keeps the delegate and changes only the count, so after compacting, the
            /// delegate receives the new row numbers.
            /// </summary>
            public IColumnData Compact(int[] keys)
            {
                return new ComputedColumnData(_Type, _ComputeValue, keys.Length);
            }

            public IColumnData Compact(CompressedIntArray rows)
            {
                return new ComputedColumnData(_Type, _ComputeValue, rows.Count);
            }

            public IColumnData Convert(DataType type, string dateFormat, string multiValueDelimiter)
            {
                throw new NotSupportedException();
            }

            public int GetKey(int rowNumber)
            {
                throw new NotSupportedException();
            }

            public object GetValue(int rowNumber)
            {
                return _ComputeValue(rowNumber);
            }

            public IEnumerable<T> GetValues<T>()
            {
                throw new NotSupportedException();
            }

            public IColumnData Map<T>(MapValue mapValue, DataType type)
            {
                throw new NotSupportedException();
            }

            public Type NativeType { get { throw new NotSupportedException(); } }

            public int RowCount { get { return _RowCount; } }

            public BitSequences Select(IEnumerable<Select.ISelector> selectors)
            {
                throw new NotImplementedException();
            }

            public Sort.SortKey1[] Sort()
            {
                throw new NotImplementedException();
            }

            public DataType Type { get { return _Type; } }

            public int ValueCount { get { throw new NotSupportedException(); } }
        }

        /// <summary>
        /// Number column whose value is the row number, or a stored key array once compacted.
        /// </summary>
        public class SequenceColumnData : IColumnData
        {
            int _RowCount;
            int[] _Keys;

            public SequenceColumnData(int rowCount)
            {
                _RowCount = rowCount;
            }

            public SequenceColumnData(int[] keys)
            {
                _Keys = keys;
                _RowCount = keys.Length;
            }

            public IColumnData Compact(int[] keys)
            {
                return new SequenceColumnData(keys);
            }

            public IColumnData Compact(CompressedIntArray rows)
            {
                // Stores the value of each view row as explicit keys.
                int[] keys = new int[rows.Count];

                // Example: offsets 2, 2, -1 give base rows 2, 3, 1, which become the keys when no
                // keys were stored.
                for (int i = 0; i < keys.Length; i++)
                    keys[i] = GetKey(rows[i] + i);

                return new SequenceColumnData(keys);
            }

            public IColumnData Convert(DataType type, string dateFormat, string multiValueDelimiter)
            {
                throw new NotSupportedException();
            }

            public int GetKey(int rowNumber)
            {
                // Without stored keys, row r has value r; with stored keys, it has the stored
                // value.
                return _Keys == null ? rowNumber : _Keys[rowNumber];
            }

            public object GetValue(int rowNumber)
            {
                return _Keys == null ? rowNumber : _Keys[rowNumber];
            }

            public IEnumerable<T> GetValues<T>()
            {
                T[] values = new T[_RowCount];

                for (int i = 0; i < values.Length; i++)
                    values[i] = (T)global::System.Convert.ChangeType(_Keys == null ? i : _Keys[i], typeof(T));

                return values;
            }

            public IColumnData Map<T>(MapValue mapValue, DataType type)
            {
                throw new NotSupportedException();
            }

            public Type NativeType { get { throw new NotSupportedException(); } }

            public int RowCount { get { return _RowCount; } }

            public BitSequences Select(IEnumerable<Select.ISelector> selectors)
            {
                throw new NotImplementedException();
            }

            public Sort.SortKey1[] Sort()
            {
                throw new NotImplementedException();
            }

            public DataType Type { get { return DataType.Number; } }

            public int ValueCount { get { return _RowCount; } }
        }

        /// <summary>
        /// Column of nulls of a given type, in which every key is -1.
        /// </summary>
        public class NullColumnData : IColumnData
        {
            DataType _Type;
            int _RowCount;

            public NullColumnData(DataType type, int rowCount)
            {
                _Type = type;
                _RowCount = rowCount;
            }

            public IColumnData Compact(int[] keys)
            {
                return new NullColumnData(_Type, keys.Length);
            }

            public IColumnData Compact(CompressedIntArray rows)
            {
                return new NullColumnData(_Type, rows.Count);
            }

            /// <summary>
            /// Conversion changes only the reported type.
            /// </summary>
            public IColumnData Convert(DataType type, string dateFormat, string multiValueDelimiter)
            {
                return new NullColumnData(type, _RowCount);
            }

            public int GetKey(int rowNumber)
            {
                return -1;
            }

            public object GetValue(int rowNumber)
            {
                return null;
            }

            public IEnumerable<T> GetValues<T>()
            {
                T value = default(T);
                T[] values = new T[_RowCount];

                for (int i = 0; i < values.Length; i++)
                    values[i] = value;

                return values;
            }

            public IColumnData Map<T>(MapValue mapValue, DataType type)
            {
                throw new NotSupportedException();
            }

            public Type NativeType { get { throw new NotSupportedException(); } }

            public int RowCount { get { return _RowCount; } }

            public BitSequences Select(IEnumerable<Select.ISelector> selectors)
            {
                throw new NotImplementedException();
            }

            public Sort.SortKey1[] Sort()
            {
                throw new NotImplementedException();
            }

            public DataType Type { get { return _Type; } }

            public int ValueCount { get { return 1; } }
        }

        /// <summary>
        /// Contract shared by every kind of column data. Keys are indexes into the value list, with
        /// -1 for null, and keys and row numbers refer to the data's own rows.
        /// </summary>
        public interface IColumnData
        {
            IColumnData Compact(int[] keys);
            IColumnData Compact(CompressedIntArray rows);
            IColumnData Convert(DataType type, string dateFormat, string multiValueDelimiter);
            int GetKey(int rowNumber);
            object GetValue(int rowNumber);
            IEnumerable<T> GetValues<T>();
            IColumnData Map<T>(MapValue mapValue, DataType type);
            Type NativeType { get; }
            int RowCount { get; }
            BitSequences Select(IEnumerable<Select.ISelector> selectors);
            DataView.Sort.SortKey1[] Sort();
            DataType Type { get; }
            int ValueCount { get; }
        }

        /// <summary>
        /// Adds per-row value keys for columns in which a row can hold several values.
        /// </summary>
        public interface IMultiValueColumnData : IColumnData
        {
            IColumnData GetValuesColumnData(IEnumerable<int> indexes);
            IEnumerable<int> GetKeys(int rowNumber);
        }

        /// <summary>
        /// Named column data with tags, optionally bound to a view. Type and RowCount are captured
        /// when the column is created.
        /// </summary>
        public struct Column : IDataBufferColumn
        {
            private string _Name;
            private IColumnData _Data;
            private List<string> _Tags;
            private DataType _Type;
            private int _RowCount;
            /// <summary>
            /// Null for a free-standing column, in which case GetValue reads base rows directly.
            /// </summary>
            private DataView _DataView;

            public Column(string name, IColumnData data) :
                this(name, data, new string[0])
            { }

            public Column(string name, IColumnData data, IEnumerable<string> tags)
            {
                _DataView = null;
                _Name = name;
                _Data = data;
                // Tags are copied into a new list rather than shared with the argument.
                _Tags = new List<string>(tags);
                _Type = data.Type;
                _RowCount = data.RowCount;
            }

            public Column(DataView dataView, Column column)
            {
                _DataView = dataView;
                _Name = column._Name;
                _Data = column._Data;
                _Type = column._Type;
                _Tags = new List<string>(column._Tags);
                _RowCount = column._RowCount;
            }

            /// <summary>
            /// Returns a free-standing column that holds only the given view rows.
            /// </summary>
            internal Column Compact(CompressedIntArray rows)
            {
                return new Column(_Name, _Data.Compact(rows), _Tags);
            }

            public IColumnData Data
            {
                get { return _Data; }
            }

            public object GetBaseValue(int rowNumber)
            {
                return _Data.GetValue(rowNumber);
            }

            /// <summary>
            /// Maps a view row to a base row by adding the view's stored offset to rowNumber; an
            /// unbound column uses rowNumber as is.
            /// </summary>
            public object GetValue(int rowNumber)
            {
                return _Data.GetValue((_DataView == null ? 0 : _DataView._Rows[rowNumber]) + rowNumber);
            }

            public IEnumerable<T> GetValues<T>()
            {
                return _Data.GetValues<T>();
            }

            /// <summary>
            /// Tag matching ignores case, and null tags never match.
            /// </summary>
            public bool Is(string tag)
            {
                return _Tags.FindIndex(t => t == null ? false : t.Equals(tag, StringComparison.OrdinalIgnoreCase)) != -1;
            }

            public string Name
            {
                get { return _Name; }
            }

            /// <summary>
            /// Row count of the data, not of the view.
            /// </summary>
            public int RowCount
            {
                get { return _RowCount; }
            }

            public List<string> Tags
            {
                get { return _Tags; }
            }

            public DataType Type
            {
                get { return _Type; }
            }
        }

        /// <summary>
        /// Filter on one column: a list of selectors evaluated against the column's sorted value
        /// list to produce a bit set of base rows.
        /// </summary>
        public sealed class Select
        {
            /// <summary>
            /// Selectors answer in value indexes. GetExpression builds a predicate over a row key,
            /// GetKeys finds matching indexes by binary search, and Select scans the values.
            /// </summary>
            public interface ISelector
            {
                bool Exclude { get; set; }
                Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer);
                IEnumerable<int> GetKeys<T>(List<T> values, IComparer<T> comparer);
                IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer);
            }

            public class Selector : ISelector
            {
                bool _Exclude;

                public Selector()
                { }

                /// <summary>
                /// Objects that are not selectors fall back to reference equality.
                /// </summary>
                public override bool Equals(object o)
                {
                    if (o == null || !(o is ISelector))
                        return base.Equals(o);

                    return Equals((ISelector)o);
                }

                /// <summary>
                /// Two selectors are equal only if they have the same concrete type and the same
                /// Exclude flag; subclasses add their own fields.
                /// </summary>
                public virtual bool Equals(ISelector selector)
                {
                    if (this.GetType() != selector.GetType())
                        return false;

                    if (_Exclude != selector.Exclude)
                        return false;

                    return true;
                }

                public bool Exclude { get { return _Exclude; } set { _Exclude = value; } }

                /// <summary>
                /// Converts a selector value to the column's element type. decimal to int
                /// truncates, so 3.7 becomes 3; other types go through the TypeDescriptor
                /// converter.
                /// </summary>
                public T Convert<T>(object value)
                {
                    if (value.GetType() == typeof(T))
                        return (T)value;

                    if ((value is decimal) && (typeof(T) == typeof(int)))
                        return (T)(object)(int)(decimal)value;

                    return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(value);
                }

                public virtual Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    throw new NotSupportedException();
                }

                public virtual IEnumerable<int> GetKeys<T>(List<T> values, IComparer<T> comparer)
                {
                    throw new NotSupportedException();
                }

                /// <summary>
                /// Yields every index equal to value, from the first to the last of its run,
                /// because BinarySearch may land anywhere in the run. When the value is absent,
                /// yields once the negative result, which is the bitwise complement of the
                /// insertion point. Example: in 1, 3, 3, 5, value 3 yields 1 and 2, and value 4
                /// yields -4.
                /// </summary>
                public IEnumerable<int> GetKeys<T>(T value, List<T> values, IComparer<T> comparer)
                {
                    if (comparer == null)
                        comparer = Comparer<T>.Default;
                    int key = values.BinarySearch(value, comparer);

                    if (key >= 0)
                    {
                        key--;

                        while (key >= 0 && comparer.Compare(values[key], value) == 0)
                            key--;

                        key++;

                        while (key < values.Count && comparer.Compare(values[key], value) == 0)
                        {
                            yield return key;
                            key++;
                        }
                    }
                    else
                        yield return key;
                }

                public override int GetHashCode()
                {
                    return _GetHashCode();
                }

                /// <summary>
                /// The hash starts at 5381 and is multiplied by 33 before each part is added: the
                /// type, Exclude, then the given values.
                /// </summary>
                protected int _GetHashCode(params object[] values)
                {
                    unchecked
                    {
                        int hash = 5381;

                        hash = (hash << 5) + hash + this.GetType().GetHashCode();
                        hash = (hash << 5) + hash + _Exclude.GetHashCode();

                        for (int i = 0; i < values.Length; i++)
                            hash = (hash << 5) + hash + values[i].GetHashCode();

                        return hash;
                    }
                }

                public virtual IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Matches rows whose value equals Value under the column's comparer.
            /// </summary>
            public class Equal : Selector
            {
                public readonly object Value;

                public Equal(object value)
                {
                    Value = value;
                }

                public override bool Equals(ISelector selector)
                {
                    if (!base.Equals(selector))
                        return false;

                    Equal s = (Equal)selector;

                    if (!Value.Equals(s.Value))
                        return false;

                    return true;
                }

                /// <summary>
                /// Equal values form one contiguous run in the sorted list, so the match is the key
                /// range from first to last.
                /// </summary>
                public override Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    int first = -1;
                    int last = -1;

                    foreach (int key in GetKeys<T>(values, comparer))
                        if (key >= 0)
                        {
                            if (first == -1)
                                first = key;

                            last = key;
                        }

                    if (first == -1)
                        // key is missing
                        return Expression.Constant(false);
                    else if (first == last)
                        // key == first
                        return Expression.Equal(parameter, Expression.Constant(first));
                    else
                        // key >= first && key <= last
                        return Expression.AndAlso(Expression.GreaterThanOrEqual(parameter, Expression.Constant(first)), Expression.LessThanOrEqual(parameter, Expression.Constant(last)));
                }

                public override int GetHashCode()
                {
                    return _GetHashCode(Value);
                }

                public override IEnumerable<int> GetKeys<T>(List<T> values, IComparer<T> comparer)
                {
                    return GetKeys<T>(Convert<T>(Value), values, comparer);
                }

                public override IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    if (comparer == null)
                        comparer = Comparer<T>.Default;

                    T value = Convert<T>(Value);

                    for (int i = 0; i < values.Count; i++)
                        if (comparer.Compare(values[i], value) == 0)
                            yield return i;
                }
            }

            /// <summary>
            /// Matches values at or above Value.
            /// </summary>
            public class GreaterThanOrEqual : Selector
            {
                public readonly object Value;

                public GreaterThanOrEqual(object value)
                {
                    Value = value;
                }

                public override bool Equals(ISelector selector)
                {
                    if (!base.Equals(selector))
                        return false;

                    GreaterThanOrEqual s = (GreaterThanOrEqual)selector;

                    if (!Value.Equals(s.Value))
                        return false;

                    return true;
                }

                /// <summary>
                /// Uses the first key yielded: the first equal index, or the insertion point when
                /// Value is absent. Example: in 10, 20, 30, value 15 gives ~(-2) = 1, so keys 1 and
                /// up (20 and 30) match. The bound is never negative, so null keys never pass.
                /// </summary>
                public override Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    foreach (int key in GetKeys<T>(Convert<T>(Value), values, comparer))
                        return Expression.GreaterThanOrEqual(parameter, Expression.Constant(key >= 0 ? key : ~key));

                    throw new InvalidOperationException();
                }

                public override int GetHashCode()
                {
                    return _GetHashCode(Value);
                }

                public override IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    if (comparer == null)
                        comparer = Comparer<T>.Default;

                    T value = Convert<T>(Value);

                    for (int i = 0; i < values.Count; i++)
                        if (comparer.Compare(values[i], value) >= 0)
                            yield return i;
                }
            }

            /// <summary>
            /// Matches values at or below Value.
            /// </summary>
            public class LessThanOrEqual : Selector
            {
                public readonly object Value;

                public LessThanOrEqual(object value)
                {
                    Value = value;
                }

                public override bool Equals(ISelector selector)
                {
                    if (!base.Equals(selector))
                        return false;

                    LessThanOrEqual s = (LessThanOrEqual)selector;

                    if (!Value.Equals(s.Value))
                        return false;

                    return true;
                }

                /// <summary>
                /// Uses the last key yielded: the last equal index, or, when Value is absent, the
                /// insertion point with a strict test. Example: in 10, 20, 30, value 25 gives ~(-3)
                /// = 2, so keys below 2 (10 and 20) match.
                /// </summary>
                public override Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    int key = 0;

                    foreach (int k in GetKeys<T>(Convert<T>(Value), values, comparer))
                        key = k;

                    if (key < 0)
                        return Expression.LessThan(parameter, Expression.Constant(~key));
                    else
                        return Expression.LessThanOrEqual(parameter, Expression.Constant(key));
                }

                public override int GetHashCode()
                {
                    return _GetHashCode(Value);
                }

                public override IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    if (comparer == null)
                        comparer = Comparer<T>.Default;

                    T value = Convert<T>(Value);

                    for (int i = 0; i < values.Count; i++)
                        if (comparer.Compare(values[i], value) <= 0)
                            yield return i;
                }
            }

            /// <summary>
            /// Inclusive range of values.
            /// </summary>
            public class Between : Selector
            {
                public readonly object MinValue;
                public readonly object MaxValue;

                public Between(object minValue, object maxValue)
                {
                    MinValue = minValue;
                    MaxValue = maxValue;
                }

                public override bool Equals(ISelector selector)
                {
                    if (!base.Equals(selector))
                        return false;

                    Between s = (Between)selector;

                    if (!MinValue.Equals(s.MinValue))
                        return false;

                    if (!MaxValue.Equals(s.MaxValue))
                        return false;

                    return true;
                }

                /// <summary>
                /// ANDs the two bound predicates, and the lower bound keeps null keys out.
                /// </summary>
                public override Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    return Expression.AndAlso(
                        new GreaterThanOrEqual(MinValue).GetExpression(parameter, values, comparer),
                        new LessThanOrEqual(MaxValue).GetExpression(parameter, values, comparer));
                }

                public override int GetHashCode()
                {
                    return _GetHashCode(MinValue, MaxValue);
                }

                public override IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    if (comparer == null)
                        comparer = Comparer<T>.Default;

                    T minValue = Convert<T>(MinValue);
                    T maxValue = Convert<T>(MaxValue);

                    for (int i = 0; i < values.Count; i++)
                        if (comparer.Compare(values[i], minValue) >= 0 && comparer.Compare(values[i], maxValue) <= 0)
                            yield return i;
                }
            }

            /// <summary>
            /// Matches every value. The key test is a constant true, so null rows pass as well.
            /// </summary>
            public class True : Selector
            {
                public override Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    return Expression.Constant(true);
                }

                public override IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    for (int i = 0; i < values.Count; i++)
                        yield return i;
                }
            }

            /// <summary>
            /// Text match on string or NumericString columns by prefix, suffix, substring or
            /// regular expression. One of the four is set and the others stay null.
            /// </summary>
            public class Like : Selector
            {
                public enum SubstringMatch
                {
                    Prefix,
                    Suffix,
                    Substring
                }

                public readonly string Prefix;
                public readonly string Suffix;
                public readonly string Substring;
                public readonly Regex Regex;

                /// <summary>
                /// A single plain string means a prefix match.
                /// </summary>
                public Like(string prefix)
                {
                    Prefix = prefix;
                }

                public Like(string substring, SubstringMatch substringMatch)
                {
                    switch (substringMatch)
                    {
                        case SubstringMatch.Prefix:
                            Prefix = substring;
                            break;
                        case SubstringMatch.Suffix:
                            Suffix = substring;
                            break;
                        default:
                            Substring = substring;
                            break;
                    }
                }

                public Like(Regex regex)
                {
                    Regex = regex;
                }

                /// <summary>
                /// Missing patterns compare as empty text, and regular expressions compare by their
                /// pattern.
                /// </summary>
                public override bool Equals(ISelector selector)
                {
                    if (!base.Equals(selector))
                        return false;

                    Like s = (Like)selector;

                    if (!(Prefix ?? "").Equals(s.Prefix ?? ""))
                        return false;

                    if (!(Suffix ?? "").Equals(s.Suffix ?? ""))
                        return false;

                    if (!(Substring ?? "").Equals(s.Substring ?? ""))
                        return false;

                    if (!(Regex != null ? Regex.ToString() : "").Equals(s.Regex != null ? s.Regex.ToString() : ""))
                        return false;

                    return true;
                }

                /// <summary>
                /// Prefix matches form a contiguous key range in the sorted list, while the other
                /// kinds compile a per-key test on the value text. Null keys fail every test.
                /// </summary>
                public override Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    if (typeof(T) == typeof(string) || typeof(T) == typeof(NumericString))
                    {
                        StringComparison comparison = _GetStringComparison<T>(comparer);

                        if (Prefix != null)
                        {
                            int first = 0;

                            // The prefix itself is searched for as a value; its index or insertion
                            // point is where the values that start with it begin.
                            foreach (int key in GetKeys<T>(Convert<T>(Prefix), values, comparer))
                            {
                                first = (key >= 0 ? key : ~key);
                                break;
                            }

                            if (first < values.Count && values[first].ToString().StartsWith(Prefix, comparison))
                            {
                                int last = first + 1;

                                // Example: in ab, abc, b with prefix ab, first is 0 and last stops
                                // at 2, giving keys 0 and 1.
                                while (last < values.Count
                                    && values[last].ToString().StartsWith(Prefix, comparison))
                                    last++;

                                return Expression.AndAlso(Expression.GreaterThanOrEqual(parameter, Expression.Constant(first)), Expression.LessThan(parameter, Expression.Constant(last)));
                            }
                            else
                                return Expression.Constant(false);
                        }
                        else if (Suffix != null)
                        {
                            // The lambda captures values and Suffix and is invoked with the shared
                            // key parameter.
                            Expression<Predicate<int>> expression = k => k >= 0 && values[k].ToString().EndsWith(Suffix, comparison);

                            return Expression.Invoke(expression, parameter);
                        }
                        else if (Substring != null)
                        {
                            Expression<Predicate<int>> expression = k => k >= 0 && values[k].ToString().IndexOf(Substring, comparison) != -1;

                            return Expression.Invoke(expression, parameter);
                        }
                        else
                        {
                            Expression<Predicate<int>> expression = k => k >= 0 && Regex.Match(values[k].ToString()).Success;

                            return Expression.Invoke(expression, parameter);
                        }
                    }
                    else throw new InvalidOperationException();
                }

                public override int GetHashCode()
                {
                    return _GetHashCode(Prefix ?? "", Suffix ?? "", Substring ?? "", (Regex != null ? Regex.ToString() : ""));
                }

                /// <summary>
                /// Matches the column's comparer against the framework's StringComparer instances
                /// by reference. Any other comparer, including the default one, falls back to
                /// InvariantCultureIgnoreCase.
                /// </summary>
                private StringComparison _GetStringComparison<T>(IComparer<T> comparer)
                {
                    if (comparer == null)
                        comparer = Comparer<T>.Default;

                    if ((object)comparer == (object)StringComparer.CurrentCulture)
                        return StringComparison.CurrentCulture;
                    else if ((object)comparer == (object)StringComparer.CurrentCultureIgnoreCase)
                        return StringComparison.CurrentCultureIgnoreCase;
                    else if ((object)comparer == (object)StringComparer.InvariantCulture)
                        return StringComparison.InvariantCulture;
                    else if ((object)comparer == (object)StringComparer.InvariantCultureIgnoreCase)
                        return StringComparison.InvariantCultureIgnoreCase;
                    else if ((object)comparer == (object)StringComparer.Ordinal)
                        return StringComparison.Ordinal;
                    else if ((object)comparer == (object)StringComparer.OrdinalIgnoreCase)
                        return StringComparison.OrdinalIgnoreCase;
                    else
                        return StringComparison.InvariantCultureIgnoreCase;
                }

                /// <summary>
                /// Scans the values with the same tests as GetExpression; mask multi-value
                /// selection uses this method.
                /// </summary>
                public override IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    if (typeof(T) == typeof(string) || typeof(T) == typeof(NumericString))
                    {
                        StringComparison comparison = _GetStringComparison<T>(comparer);

                        if (Prefix != null)
                        {
                            for (int i = 0; i < values.Count; i++)
                            {
                                T value = values[i];

                                if (value.ToString().StartsWith(Prefix, comparison))
                                    yield return i;
                            }
                        }
                        else if (Suffix != null)
                        {
                            for (int i = 0; i < values.Count; i++)
                            {
                                T value = values[i];

                                if (value.ToString().EndsWith(Suffix, comparison))
                                    yield return i;
                            }
                        }
                        else if (Substring != null)
                        {
                            for (int i = 0; i < values.Count; i++)
                            {
                                T value = values[i];

                                if (value.ToString().IndexOf(Substring, comparison) != -1)
                                    yield return i;
                            }
                        }
                        else
                            for (int i = 0; i < values.Count; i++)
                                if (Regex.Match(values[i].ToString()).Success)
                                    yield return i;
                    }
                    else throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// Rejects only key -1.
            /// </summary>
            public class NotNull : Selector
            {
                public override Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    return Expression.NotEqual(parameter, Expression.Constant(-1));
                }

                public override IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    for (int i = 0; i < values.Count; i++)
                        yield return i;
                }
            }

            /// <summary>
            /// Matches only key -1.
            /// </summary>
            public class Null : Selector
            {
                public override Expression GetExpression<T>(ParameterExpression parameter, List<T> values, IComparer<T> comparer)
                {
                    return Expression.Equal(parameter, Expression.Constant(-1));
                }

                public override IEnumerable<int> GetKeys<T>(List<T> values, IComparer<T> comparer)
                {
                    yield return -1;
                }

                /// <summary>
                /// No value index is null, so nothing is yielded, and in mask columns an include
                /// Null adds no bits.
                /// </summary>
                public override IEnumerable<int> Select<T>(List<T> values, IComparer<T> comparer)
                {
                    yield break;
                }
            }

            /// <summary>
            /// Ordered list of selectors with equality and hashing by content, so equal requests
            /// compare equal.
            /// </summary>
            public class Selectors : IEnumerable<ISelector>
            {
                private List<ISelector> _Selectors;

                public Selectors(IEnumerable<ISelector> selectors)
                {
                    _Selectors = new List<ISelector>(selectors);
                }

                public override bool Equals(object o)
                {
                    if (o == null)
                        return false;

                    if (o.GetType() != typeof(Selectors))
                        return base.Equals(o);

                    return Equals((Selectors)o);
                }

                /// <summary>
                /// Order matters: the same selectors in another order are not equal.
                /// </summary>
                public bool Equals(Selectors selectors)
                {
                    if (_Selectors.Count != selectors._Selectors.Count)
                        return false;

                    for (int i = 0; i < _Selectors.Count; i++)
                        if (!_Selectors[i].Equals(selectors._Selectors[i]))
                            return false;

                    return true;
                }

                public IEnumerator<ISelector> GetEnumerator()
                {
                    return _Selectors.GetEnumerator();
                }

                global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
                {
                    return GetEnumerator();
                }

                /// <summary>
                /// Same multiply-by-33 hash, taken over the selectors in order.
                /// </summary>
                public override int GetHashCode()
                {
                    unchecked
                    {
                        int hash = 5381;

                        foreach (ISelector selector in _Selectors)
                            hash = (hash << 5) + hash + selector.GetHashCode();

                        return hash;
                    }
                }
            }

            string _ColumnName;
            Selectors _Selectors;

            /// <summary>
            /// Both list forms wrap into a new Selectors that copies the selectors.
            /// </summary>
            public Select(string columnName, params ISelector[] selectors) :
                this(columnName, new Selectors(selectors))
            { }

            public Select(string columnName, IEnumerable<ISelector> selectors) :
                this(columnName, new Selectors(selectors))
            { }

            public Select(string columnName, Selectors selectors)
            {
                _ColumnName = columnName;
                _Selectors = selectors;
            }

            public string ColumnName { get { return _ColumnName; } }

            /// <summary>
            /// Runs on the named column's base data, so the bits cover all base rows regardless of
            /// the view's current rows. CreateView(select) intersects them with the existing
            /// selection.
            /// </summary>
            internal BitSequences Process(DataView dataView)
            {
                return dataView.GetColumn(_ColumnName).Data.Select(_Selectors);
            }

            /// <summary>
            /// Builds up a predicate expression over a single key parameter.
            /// </summary>
            public class PredicateBuilder
            {
                private Expression _PredicateExpression;

                public PredicateBuilder(Expression expression)
                {
                    _PredicateExpression = expression;
                }

                /// <summary>
                /// New terms go in front, joined with AndAlso, so the latest term is tested first.
                /// </summary>
                public PredicateBuilder And(Expression expression)
                {
                    _PredicateExpression = Expression.AndAlso(expression, _PredicateExpression);
                    return this;
                }

                /// <summary>
                /// The expression must use this parameter instance; otherwise compiling the lambda
                /// fails.
                /// </summary>
                public Predicate<int> Compile(ParameterExpression parameterExpression)
                {
                    return Expression.Lambda<Predicate<int>>(_PredicateExpression, new ParameterExpression[] { parameterExpression }).Compile();
                }

                public Expression Expression { get { return _PredicateExpression; } }

                /// <summary>
                /// Same as And, but joined with OrElse.
                /// </summary>
                public PredicateBuilder Or(Expression expression)
                {
                    _PredicateExpression = Expression.OrElse(expression, _PredicateExpression);
                    return this;
                }
            }
        }
    }
}
