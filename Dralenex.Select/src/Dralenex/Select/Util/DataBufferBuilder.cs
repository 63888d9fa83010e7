/*
 * Turns rows from a data source into a DataBuffer of selected output columns, applying column
 * mapping, per-column filters, a script row filter, per-user access criteria, optional
 * transposition of source columns into rows, grouping with sums, and sorting. The constructor
 * reads the column properties and context values into select, sort, filter and XPath lists plus a
 * name-keyed map of every DataMap. SqlPassThrough, DataViewPassThrough and TrimSourceColumns can
 * hand filters and sorts to an upstream query, mark them Prefiltered or Presorted, and replace the
 * source column list. They must run before BeginLoadData, which prepares every map against that
 * list; then LoadData is called once per source row and EndLoadData groups, sorts and returns the
 * buffer.
 */
using System;
using System.Collections.Generic;
using Dralenex;
using Dralenex.System;
using Dralenex.Select.Query;

namespace Dralenex.Select.Util
{
  /// <summary>
  /// One instance holds the state of a single load cycle: the source column lists and
  /// Prefiltered/Presorted flags change as pass-through and load methods run.
  /// </summary>
  public sealed class DataBufferBuilder
  {
    /// <summary>
    /// Source column names in row order: index i matches value i of each row given to LoadData and
    /// _SourceTypes[i], so the two lists are always rewritten together.
    /// </summary>
    private List<string> _SourceNames;
    private List<DataType> _SourceTypes;
    /// <summary>
    /// Maps that become output columns, in output order after the constructor sorts them by Order;
    /// columns that are only sorted are added here too, so they also appear in the output.
    /// </summary>
    private List<DataMap> _Select;
    /// <summary>
    /// Per-column filters, kept only when non-empty; in group mode those on Sum maps act as HAVING
    /// tests on aggregated rows instead of on source rows.
    /// </summary>
    private List<Filters> _Criteria;
    /// <summary>
    /// Sort keys ordered by Sort.Order, which the constructor builds from the requested sort
    /// position and declaration order.
    /// </summary>
    private List<Sort> _Sort;
    /// <summary>
    /// XPath extractions whose results are appended as extra string source columns after the real
    /// ones.
    /// </summary>
    private List<XPath> _XPath;
    private ScriptClosure _RowFilter;
    private bool _Group;
    private bool _TransposeColumns;
    /// <summary>
    /// Passed to DataIndex as its presorted flag; set by the pass-through methods when ordering is
    /// done upstream, and recomputed after grouping.
    /// </summary>
    private bool _Presorted;

    private DataBuffer _DataBuffer;
    private DataBuffer.Initializer _DataBufferInitializer;
    /// <summary>
    /// Null unless a user access criteria type was given; otherwise a list of alternatives where
    /// each inner list must match entirely and a row is kept when any alternative matches.
    /// </summary>
    private List<List<Filters>> _AccessCriteria;
    /// <summary>
    /// Source columns that become rows when transposing, kept after TransposeName filters;
    /// _TransposeSourceIndexes holds their positions in the same order.
    /// </summary>
    private List<string> _TransposeNames;
    private List<int> _TransposeSourceIndexes;
    /// <summary>
    /// Every DataMap by output name, case-insensitive, including maps that are neither selected nor
    /// sorted; Dictionary.Add throws on a second column with the same name.
    /// </summary>
    private Dictionary<string, DataMap> _DataMaps;
    private bool _SampleOnly;
    private int _SampleSize;
    /// <summary>
    /// Counts every row attempt in _LoadData, filtered or not, and each transposed row separately;
    /// used only for the filtering and grouping warnings.
    /// </summary>
    private int _RowsProcessed;

    /// <summary>
    /// Builds a DataMap for each column, decides from explicit properties or context values whether
    /// it is selected, sorted and filtered, and collects the user's access criteria for the given
    /// type.
    /// </summary>
    public DataBufferBuilder(IEnumerable<string> sourceColumnNames, IEnumerable<DataType> sourceColumnTypes, IEnumerable<ColumnProperties> columns, bool defaultSelect, bool autoSelect, bool autoFilter, bool autoSort, ScriptClosure rowFilter, bool group, bool transpose, string userAccessCriteriaType, ITemplateContext context)
    {
      this._SourceNames = new List<string>(sourceColumnNames);
      this._SourceTypes = new List<DataType>(sourceColumnTypes);
      this._Select = new List<DataMap>();
      this._Criteria = new List<Filters>();
      this._Sort = new List<Sort>();
      this._XPath = new List<XPath>();
      this._RowFilter = rowFilter;
      this._Group = group;
      this._TransposeColumns = transpose;
      this._TransposeNames = new List<string>();
      this._TransposeSourceIndexes = new List<int>();
      this._DataMaps = new Dictionary<string, DataMap>(StringComparer.OrdinalIgnoreCase);

      // Default select and sort lists
      ScriptValue selectNames = (context["Select"] != null) ? ScriptInterpreter.Evaluate("{Select}", context) : ScriptValue.Null;
      // Sort names and descending names are read from context only when present; a Null list
      // disables automatic sorting for all columns.
      ScriptValue sortNames = (context["sort"] != null) ? ScriptInterpreter.Evaluate("{Sort}", context) : ScriptValue.Null;
      ScriptValue sortDescending = (context["sortDescending"] != null) ? ScriptInterpreter.Evaluate("{SortDescending}", context) : ScriptValue.Null;

      foreach (ColumnProperties columnProperties in columns)
      {
        // Select
        DataMap dataMap = null;
        bool select = false;
        // Columns without a listed position keep declaration order behind listed ones: with Select
        // = [B, A], A gets 1, B gets 0, and an unlisted selected column gets 32767 plus the number
        // of maps already in _Select.
        int selectOrder = Int16.MaxValue + this._Select.Count;
        // Automatic selection only applies when the column leaves Select unset; a single string
        // selects just the column with that name, a list selects its members.
        if (columnProperties.Select == null && autoSelect)
        {
          if (selectNames.IsNull)
            select = defaultSelect;
          else if (selectNames.IsString)
            select = selectNames.Equals(new ScriptValue(columnProperties.Name));
          else
            select = (ListFunctions.Contains(selectNames, new ScriptValue(columnProperties.Name)).AsBool() ?? false);
          if (select)
          {
            int selectValueOrder;
            // A Null list keeps the default order and a single string puts its one column first
            // (order 0).
            if (selectNames.IsNull)
              selectValueOrder = -1;
            else if (selectNames.IsString)
              selectValueOrder = 0;
            else
              selectValueOrder = ListFunctions.IndexOf(selectNames, new ScriptValue(columnProperties.Name)).AsInt() ?? -1;
            if (selectValueOrder != -1) 
              selectOrder = selectValueOrder;
          }
        }
        else if (columnProperties.Select ?? defaultSelect)
          select = true;

        // Sort
        bool sort = false;
        int? sortOrder = null;
        bool sortDsc = false;
        // Automatic sorting sorts a column only when its name is in the context sort list, taking
        // its rank from list position unless SortOrder is set, and descending from the
        // SortDescending list unless set on the column.
        if (columnProperties.Sort == null && autoSort)
        {
          if (!sortNames.IsNull)
          {
            sort = ListFunctions.Contains(sortNames, new ScriptValue(columnProperties.Name)).AsBool() ?? false;
            if (columnProperties.SortOrder == null)
              sortOrder = ListFunctions.IndexOf(sortNames, new ScriptValue(columnProperties.Name)).AsInt() ?? Int16.MaxValue;
            else
              sortOrder = columnProperties.SortOrder;
            if (columnProperties.SortDescending == null)
              sortDsc = ListFunctions.Contains(sortDescending, new ScriptValue(columnProperties.Name)).AsBool() ?? false;
            else
              sortDsc = columnProperties.SortDescending.Value;
          }
        }
        else if (columnProperties.Sort ?? false)
        {
          // An explicit Sort with no SortOrder gives a null order, which becomes 0 when the Sort
          // is built, so such columns sort by declaration order ahead of higher ranks.
          sort = true;
          sortOrder = columnProperties.SortOrder;
          sortDsc = columnProperties.SortDescending ?? false;
        }

        // DataMap
        if (columnProperties.TransposeName || columnProperties.TransposeValue)
          dataMap = new DataMap(
            columnProperties.Name, 
            (DataType)columnProperties.Type, 
            selectOrder, 
            columnProperties.Sum, 
            columnProperties.TransposeName, 
            columnProperties.TransposeValue);
        else if (columnProperties.Value != null)
          dataMap = new DataMap(
            columnProperties.Name, 
            (DataType)columnProperties.Type,
            selectOrder, 
            columnProperties.Sum, 
            columnProperties.XPath, 
            columnProperties.Value, 
            this._SourceNames);
        else
        {
          // Search for DataType
          string sourceName = columnProperties.SourceName ?? columnProperties.Name;
          // Source column is matched case-insensitively by SourceName or else by Name; an explicit
          // column Type overrides the source type.
          for (int i = 0; i < this._SourceNames.Count; i++)
          {
            if (this._SourceNames[i].Equals(sourceName, StringComparison.OrdinalIgnoreCase))
            {
              DataType dataType = (columnProperties.Type != null) ? (DataType)columnProperties.Type : this._SourceTypes[i];
              dataMap = new DataMap(columnProperties.Name, dataType, selectOrder, columnProperties.Sum, columnProperties.XPath, sourceName);
              break;
            }
          }
          // No source column of that name exists, so the column becomes a script yielding null
          // rather than failing construction.
          if (dataMap == null)
          {
            // DataType will be determined when expression is prepared
            dataMap = new DataMap(
              columnProperties.Name, 
              (DataType)columnProperties.Type, 
              selectOrder, 
              columnProperties.Sum, 
              null,
              new ScriptClosure("{null}", null),
              null);
          }
        }
        if (columnProperties.Tags != null)
          dataMap.Tags.AddRange(columnProperties.Tags);
        // Registered before filters and access criteria are built, since both look maps up here by
        // name.
        this._DataMaps.Add(dataMap.Name, dataMap);

        // Apply Select and Sort
        if (select || sort)
          this._Select.Add(dataMap);
        if (sort)
          this._Sort.Add(new Sort(dataMap, ((sortOrder ?? 0) * Int16.MaxValue) + this._Sort.Count, sortDsc));

        // Filter
        Filters columnFilters = null;
        // Automatic filtering uses a context value named after the column, evaluated as a list of
        // strings; without such a value the column is unfiltered.
        if (columnProperties.Filters == null && autoFilter)
        {
          if (context[columnProperties.Name] != null)
            columnFilters = new Filters(
              dataMap, 
              (List<string>)ScriptInterpreter.Evaluate("{\"" + columnProperties.Name + "\"}", context).AsType(typeof(List<string>)), 
              columnProperties.SqlFilterTransformation);
        }
        else if (columnProperties.Filters != null)
          columnFilters = new Filters(dataMap, columnProperties.Filters, columnProperties.SqlFilterTransformation);
        else if (columnProperties.Seek != null)
          columnFilters = new Filters(dataMap, new string[] { new ScriptValue(columnProperties.Seek).AsString() }, columnProperties.SqlFilterTransformation);
        // Filters with no values are dropped so they never cost a check per row.
        if (columnFilters != null && !columnFilters.IsEmpty)
          this._Criteria.Add(columnFilters);

        // XPath
        if (columnProperties.XPath != null)
          this._XPath.Add(new XPath(columnProperties.SourceName ?? columnProperties.Name, columnProperties.XPath, columnProperties.XPathValue));
      }
      
      // Management of access by user
      if (userAccessCriteriaType != null)
      {
        // A non-null list here switches on access checks in _LoadData even if no criteria match
        // the type, in which case every row is rejected.
        this._AccessCriteria = new List<List<Filters>>();
        
        foreach (UserAccessCriteria accessCriteria in context.User.AccessCriteria)
        {
          if (accessCriteria.Type.Equals(userAccessCriteriaType, StringComparison.OrdinalIgnoreCase))
          {
            bool oktoadd = true;

            // An access criteria set is used only if every filter in it names a declared column;
            // otherwise the whole set is skipped, which also keeps the _DataMaps lookup below from
            // throwing.
            foreach (UserAccessFilters filters in accessCriteria)
            {
              bool found = false;
              foreach (Query.ColumnProperties column in columns)
              {
                if (column.Name.Equals(filters.Name, StringComparison.OrdinalIgnoreCase))
                {
                  found = true;
                  break;
                }
              }
              if (!found)
              {
                oktoadd = false;
                break;
              }
            }
            if (oktoadd)
            {
              List<Filters> newAccessCriteria = new List<Filters>();
              
              foreach (UserAccessFilters filters in accessCriteria)
                newAccessCriteria.Add(new Filters(this._DataMaps[filters.Name], filters, null));
                        
              // Each accepted set is one alternative; _LoadData keeps a row if any one set matches
              // in full.
              this._AccessCriteria.Add(newAccessCriteria);
            }
          }
        }
      }
      
      // Complete construction
      if (this._TransposeColumns)
      {
        // Construct transpose name list
        int columnIndex = 0;
        // Each source column name is tested against the TransposeName filters as if it were a
        // transpose name; only names passing every such filter become rows later.
        foreach (string columnName in this._SourceNames)
        {
          bool includeName = true;
          foreach (Filters filter in this._Criteria)
          {
            if (filter.DataMap.TransposeName && !filter.Includes(null, columnName, null, false))
            {
              includeName = false;
              break;
            }
          }
          if (includeName)
            this._TransposeNames.Add(columnName);
          columnIndex++;
        }
        
        // If filtering any transposed columns, filters become prefiltered
        foreach (Filters filter in this._Criteria)
        {
          // The names were already filtered here, so these filters are marked Prefiltered:
          // BeginLoadData skips preparing them and pass-through and TrimSourceColumns leave them
          // out.
          if (filter.DataMap.TransposeName)
            filter.Prefiltered = true;
        }
      }

      // Sort Select and Sort by Order
      this._Select.Sort(delegate(DataMap c1, DataMap c2) { return c1.Order.CompareTo(c2.Order); });
      this._Sort.Sort(delegate(Sort c1, Sort c2) { return c1.Order.CompareTo(c2.Order); });
    }

    public void BeginLoadData()
    {
      // Loads every row with no sample limit.
      this.BeginLoadData(false, 0);
    }

    /// <summary>
    /// Prepares all maps against the final source column list and opens the output buffer; with
    /// sampleOnly set, LoadData returns false once sampleSize rows are stored.
    /// </summary>
    public void BeginLoadData(bool sampleOnly, int sampleSize)
    {
      // Add XPath source columns
      if (this._XPath.Count > 0)
      {
        // XPaths are prepared against the original columns before their own result columns are
        // appended, in _XPath order, matching how LoadData appends their values.
        foreach (XPath xPath in this._XPath)
          xPath.Prepare(this._SourceNames);
        foreach (XPath xPath in this._XPath)
        {
          this._SourceNames.Add(xPath.SourceName);
          this._SourceTypes.Add(DataType.String);
        }
      }

      // Prepare
      List<ScriptType> sourceTypes = new List<ScriptType>();
      foreach (DataType dataType in this._SourceTypes)
        sourceTypes.Add(dataType);
      // A map shared by several lists may be prepared more than once; filters already marked
      // Prefiltered are not prepared.
      foreach (DataMap dataMap in this._Select)
        dataMap.Prepare(this._SourceNames, sourceTypes);
      foreach (Filters criteria in this._Criteria)
      {
        if (!criteria.Prefiltered)
          criteria.DataMap.Prepare(this._SourceNames, sourceTypes);
      }
      foreach (Sort sort in this._Sort)
        sort.DataMap.Prepare(this._SourceNames, sourceTypes);
      if (this._AccessCriteria != null)
      {
        foreach (List<Filters> accessCriteria in this._AccessCriteria)
        {
          foreach (Filters criteria in accessCriteria)
          {
            if (!criteria.Prefiltered)
              criteria.DataMap.Prepare(this._SourceNames, sourceTypes);
          }
        }
      }
      
      // TransposeSourceIndexes are computed after adding XPath columns
      if (this._TransposeColumns)
      {
        // Positions are looked up after XPath columns are appended and after any pass-through has
        // rewritten _SourceNames.
        foreach (string transposeName in this._TransposeNames)
          this._TransposeSourceIndexes.Add(this._SourceNames.IndexOf(transposeName));
      }
      
      // BeginLoadData command to DataBuffer
      string[] columnNames = new string[this._Select.Count];
      // Output column names and types come from _Select in its sorted order, so buffer column i
      // matches _Select[i].
      DataType[] columnTypes = new DataType[this._Select.Count];
      for (int i = 0; i < this._Select.Count; i++)
      {
        columnNames[i] = this._Select[i].Name;
        columnTypes[i] = this._Select[i].DataType;
      }
      this._DataBuffer = new DataBuffer();
      this._DataBufferInitializer = (DataBuffer.Initializer)this._DataBuffer.CreateInitializer();
      this._DataBufferInitializer.BeginLoadData(columnNames, columnTypes);
      
      // BeginLoadData complete
      this._SampleOnly = sampleOnly;
      this._SampleSize = sampleSize;
    }

    public void EndLoadData(out IDataBuffer dataBuffer, out DataIndex dataIndex)
    {
      // Uses -1 as the row limit.
      this.EndLoadData(out dataBuffer, out dataIndex, -1);
    }

    /// <summary>
    /// Closes the buffer, optionally groups and sums it, then builds a sort index; dataIndex is
    /// null when there are no sort keys.
    /// </summary>
    public void EndLoadData(out IDataBuffer dataBuffer, out DataIndex dataIndex, int rowLimit)
    {
      dataIndex = null;
      
      // Set RowLimit
      if (!this._Group)
        this._DataBufferInitializer.RowLimit = rowLimit;

      this._DataBufferInitializer.EndLoadData();
      
      // Warns when over 1000 rows were processed and under a third kept, e.g. 3000 processed and
      // 900 kept gives 0.3, which warns.
      if (this._RowsProcessed > 1000 && this._DataBuffer.RowCount / (double)this._RowsProcessed < 0.333)
        Log.Warning("Filtered " + this._RowsProcessed.ToString("#,##0") + " rows to " + this._DataBuffer.RowCount.ToString("#,##0"));

      // Group
      if (this._Group)
      {
        // From here the grouping warning compares grouped rows against the filtered row count
        // rather than the raw count.
        this._RowsProcessed = this._DataBuffer.RowCount;
        
        List<string> columnNames = new List<string>();
        List<DataType> columnTypes = new List<DataType>();
        List<DataBuffer.Column> groupByColumns = new List<DataBuffer.Column>();
        List<DataBuffer.Column> sumColumns = new List<DataBuffer.Column>();
        // Columns are split into group-by and sum lists in _Select order, so the aggregation loop
        // can walk both with separate counters.
        foreach (DataMap sourceColumn in this._Select)
        {
          DataBuffer.Column column = this._DataBuffer.GetColumn(sourceColumn.Name);
          columnNames.Add(column.Name);
          columnTypes.Add(column.Type);
          if (!sourceColumn.Sum)
            groupByColumns.Add(column);
          else
            sumColumns.Add(column);
        }
        
        // Prepare
        List<string> sortNames = new List<string>();
        List<bool> sortDescending = new List<bool>();
        // Group keys start with the non-sum sort columns in sort order, then any remaining
        // group-by columns ascending: sort [Region desc] with group-by Region and Year gives
        // Region desc, Year asc.
        if (this._Sort.Count > 0)
        {
          foreach (Sort sort in this._Sort)
          {
            if (!sort.DataMap.Sum)
            {
              sortNames.Add(sort.DataMap.Name);
              sortDescending.Add(sort.Descending);
            }
          }
        }
        foreach (DataBuffer.Column groupColumn in groupByColumns)
        {
          if (sortNames.FindIndex(delegate(string s) { return s.Equals(groupColumn.Name, StringComparison.OrdinalIgnoreCase); }) == -1)
          {
            sortNames.Add(groupColumn.Name);
            sortDescending.Add(false);
          }
        }
        // Every group-by column ends up in sortNames, so an empty list means every selected column
        // is a Sum, which the single-row branch below relies on.
        if (sortNames.Count > 0)
        {
          // The index groups rows of the old buffer by the key columns; each key number i yields
          // the row indexes sharing one key combination, i.e. one output group.
          DataIndex sortIndex = new DataIndex(this._DataBuffer, true, this._Presorted, false, sortNames.ToArray(), sortDescending.ToArray());
          // A fresh buffer receives the grouped rows while the old one stays reachable through
          // sortIndex.
          this._DataBuffer = new DataBuffer();
          this._DataBufferInitializer = (DataBuffer.Initializer)this._DataBuffer.CreateInitializer();
          this._DataBufferInitializer.BeginLoadData(columnNames.ToArray(), columnTypes.ToArray());
  
          for (int i = 0; i < sortIndex.KeyCount; i++)
          {
            int[] rowIndexes = sortIndex.Filter(i);
            
            // Aggregate
            object[] aggregateRow = new object[this._DataBuffer.ColumnCount];
            int destinationIndex = 0;
            int groupColIndex = 0;
            int sumColIndex = 0;
            foreach (DataMap destinationColumn in this._Select)
            {
              // Group By
              if (!destinationColumn.Sum)
              {
                // All rows of a group share the group-by values, so the first row supplies them.
                aggregateRow[destinationIndex] = groupByColumns[groupColIndex].GetValue(rowIndexes[0]);
                groupColIndex++;
              }
              // Sum
              else
              {
                // Sums start at 0m and skip nulls, e.g. 2, null and 3.5 sum to 5.5; the unboxing
                // cast requires each stored value to be a boxed decimal.
                aggregateRow[destinationIndex] = 0m;
                for (int j = 0; j < rowIndexes.Length; j++)
                {
                  object value = sumColumns[sumColIndex].GetValue(rowIndexes[j]);
                  if (value != null)
                    aggregateRow[destinationIndex] = (decimal)aggregateRow[destinationIndex] + (decimal)value;
                }
                sumColIndex++;
              }
              destinationIndex++;
            }
            
            // HAVING
            bool include = true;
            foreach (Filters criteria in this._Criteria)
            {
              // HAVING: only filters on Sum maps are tested here, against the aggregated row; the
              // others were already applied per source row in _LoadData.
              if (criteria.DataMap.Sum && !criteria.Includes(aggregateRow, null, null, false))
              {
                include = false;
                break;
              }
            }
            if (include)
              this._DataBufferInitializer.LoadData(aggregateRow);
          }
          
          // Complete
          this._DataBufferInitializer.RowLimit = rowLimit;
          // The row limit is applied to the grouped output.
          this._DataBufferInitializer.EndLoadData();
        }
        else
        {
          // Aggregate every column
          object[] aggregateRow = new object[columnNames.Count];
          // With no group keys the whole buffer collapses to one row of sums, indexed by output
          // position since every column is a Sum; an empty buffer gives one row of zeros.
          int destinationIndex = 0;
          foreach (DataMap destinationColumn in this._Select)
          {
            aggregateRow[destinationIndex] = 0m;
            for (int i = 0; i < this._DataBuffer.RowCount; i++)
            {
              object value = sumColumns[destinationIndex].GetValue(i);
              if (value != null)
                aggregateRow[destinationIndex] = (decimal)aggregateRow[destinationIndex] + (decimal)value;
            }
            destinationIndex++;
          }
          
          // HAVING
          bool include = true;
          foreach (Filters criteria in this._Criteria)
          {
            if (criteria.DataMap.Sum && !criteria.Includes(aggregateRow, null, null, false))
            {
              include = false;
              break;
            }
          }

          // The buffer is replaced only after the sums are read from the old one.
          this._DataBuffer = new DataBuffer();
          this._DataBufferInitializer = (DataBuffer.Initializer)this._DataBuffer.CreateInitializer();
          this._DataBufferInitializer.BeginLoadData(columnNames.ToArray(), columnTypes.ToArray());
          
          if (include)
            this._DataBufferInitializer.LoadData(aggregateRow);
            
          this._DataBufferInitializer.RowLimit = rowLimit;    
          this._DataBufferInitializer.EndLoadData();
        }
        
        if (this._RowsProcessed > 1000 && this._DataBuffer.RowCount / (double)this._RowsProcessed < 0.333)
          Log.Warning("Grouped " + this._RowsProcessed.ToString("#,##0") + " rows to " + this._DataBuffer.RowCount.ToString("#,##0"));
        
        // Reevaluate Presorted
        this._Presorted = true;
        if (this._Sort.Count > 0)
        {
          for (int i = 0; i < this._Sort.Count; i++)
          {
            if (i >= sortNames.Count || !this._Sort[i].DataMap.Name.Equals(sortNames[i], StringComparison.OrdinalIgnoreCase))
            {
              this._Presorted = false;
              break;
            }
          }
        }
      }
      
      // Sort
      if (this._Sort.Count > 0)
      {
        string[] columnNames = new string[this._Sort.Count];
        bool[] descending = new bool[this._Sort.Count];
        for (int i = 0; i < this._Sort.Count; i++)
        {
          columnNames[i] = this._Sort[i].DataMap.Name;
          descending[i] = this._Sort[i].Descending;
        }
        // A DataIndex is built over the final buffer; a warning notes an in-memory sort of over
        // 1000 unsorted rows.
        if (!this._Presorted && this._DataBuffer.RowCount > 1000)
          Log.Warning("Sorting on " + string.Join(", ", columnNames));
        dataIndex = new DataIndex(this._DataBuffer, true, this._Presorted, false, columnNames, descending);
      }
      
      // Tags are copied by position, relying on buffer column i matching _Select[i] in both the
      // plain and grouped buffers.
      for (int i = 0; i < this._Select.Count; i++)
        this._DataBuffer.GetColumn(i).Tags.AddRange(this._Select[i].Tags);

      dataBuffer = this._DataBuffer;
    }

    // Pass equality columns and values to find the first row
    public void EqualityFilter(out List<string> equalityColumnNames, out List<object> equalityValues)
    {
      // Lists are filled in _Criteria order, with one name and value per equality filter found.
      equalityColumnNames = new List<string>();
      equalityValues = new List<object>();
      foreach (Filters criteria in this._Criteria)
      {
        // Only consider filtering on simple columns here
        if (!criteria.DataMap.IsExpression)
        {
          // And columns have been filtered already
          if (!this._Group || !criteria.DataMap.Sum)
          {
            // Equality filters contribute their source column name, not the output name, since the
            // caller looks up source rows.
            if (criteria.IsEquality)
            {
              equalityColumnNames.Add(criteria.DataMap.SourceName);
              equalityValues.Add(criteria.EqualityValue);
            }
          }
        }
      }
    }

    public bool LoadData(params object[] sourceRow)
    {
      // Type conversion errors are not ignored on this path.
      return this.LoadData(sourceRow, false);
    }

    /// <summary>
    /// Returns false only to tell the caller to stop reading (sample size reached); a row that is
    /// filtered out still returns true.
    /// </summary>
    public bool LoadData(object[] sourceRow, bool ignoreTypeConversionErrors)
    {
      // Append data to sourceRow for XPath
      object[] sourceRow2;
      // XPath results are appended after the given values in _XPath order: 4 source values and 2
      // XPaths give a 6-slot row, slots 4 and 5 filled by the XPaths; each XPath sees the widened
      // row with later slots still null.
      if (this._XPath.Count > 0)
      {
        sourceRow2 = new object[sourceRow.Length + this._XPath.Count];
        for (int i = 0; i < sourceRow.Length; i++)
          sourceRow2[i] = sourceRow[i];
        for (int i = 0; i < this._XPath.Count; i++)
          sourceRow2[sourceRow.Length + i] = this._XPath[i].Select(sourceRow2);
      }
      else
        sourceRow2 = sourceRow;
      
      // Load row(s)
      if (!this._TransposeColumns || this._TransposeNames.Count == 0)
        return this._LoadData(sourceRow2, null, null, ignoreTypeConversionErrors);

      // Each kept transpose name produces its own output row carrying that name and that column's
      // value: names [Jan, Feb] load two rows from one source row, stopping early if the sample is
      // full.
      for (int i = 0; i < this._TransposeNames.Count; i++)
      {
        if (!this._LoadData(sourceRow2, this._TransposeNames[i], sourceRow2[this._TransposeSourceIndexes[i]], ignoreTypeConversionErrors))
          return false;
      }
      
      return true;
    }

    /// <summary>
    /// Runs WHERE filters, the script row filter and access criteria in that order, then maps and
    /// stores the row.
    /// </summary>
    private bool _LoadData(object[] sourceRow, string transposeName, object transposeValue, bool ignoreTypeConversionErrors)
    {
      this._RowsProcessed++;

      // WHERE/Group WHERE
      foreach (Filters criteria in this._Criteria)
      {
        // In group mode Sum filters are deferred to the HAVING step in EndLoadData.
        if (!this._Group || !criteria.DataMap.Sum)
        {
          if (!criteria.Includes(sourceRow, transposeName, transposeValue, ignoreTypeConversionErrors))
            return true;
        }
      }

      // CustomFilter
      if (this._RowFilter != null)
      {
        // The row filter is executed with the current source names as parameter names and the row
        // as their values; a false result drops the row.
        if (!this._RowFilter.PrepareAndExecute<bool>(this._SourceNames, (ScriptClosureParameterValues)sourceRow))
          return true;
      }

      // Management of access by user
      if (this._AccessCriteria != null)
      {
        bool includeRow = false;
        
        // A row passes when every filter of some group matches; the matching group is swapped to
        // the front so later similar rows match on the first try, e.g. groups [A, B, C] with C
        // matching become [C, B, A].
        for (int i = 0; i < this._AccessCriteria.Count; i++)
        {
          List<Filters> criteriaGroup = this._AccessCriteria[i];
          
          bool filterIncludeRow = true;
          foreach (Filters criteria in criteriaGroup)
          {
            if (!criteria.Includes(sourceRow, transposeName, transposeValue, ignoreTypeConversionErrors))
            {
              filterIncludeRow = false;
              break;
            }
          }

          if (filterIncludeRow)
          {
            includeRow = true;
            if (i > 0)
            {
              this._AccessCriteria[i] = this._AccessCriteria[0];
              this._AccessCriteria[0] = criteriaGroup;
            }
            break;
          }
        }
        
        if (!includeRow)
          return true;
      }
      
      // Map to columns
      ScriptClosureParameterValues sourceRow2 = sourceRow;
      // Values are computed in _Select order, matching the buffer's column order.
      object[] row = new object[this._Select.Count];
      for (int i = 0; i < this._Select.Count; i++)
        row[i] = this._Select[i].MapValue(sourceRow2, transposeName, transposeValue, ignoreTypeConversionErrors);

      // Write row
      this._DataBufferInitializer.LoadData(row);

      // The row just stored is kept; with sampleOnly and a size of 0 the load stops after the
      // first stored row.
      if (this._SampleOnly && this._DataBuffer.RowCount >= this._SampleSize)
        return false;
        
      return true;
    }
    
    /// <summary>
    /// Fills data view lists from this builder's maps, filters, grouping, sorts and selection, and
    /// marks the handed-over filters Prefiltered and the rows Presorted so they are not redone in
    /// memory.
    /// </summary>
    public void DataViewPassThrough(List<DataView.Map> map, List<object> compute, List<DataView.Select> select, List<DataView.Group> group, List<DataView.Sort> sort, List<string> project, int rowCount)
    {
      // Map/Compute
      foreach (DataMap dataMap in this._DataMaps.Values)
      {
        if (!dataMap.IsExpression)
        {
          map.Add(new DataView.Map(dataMap.Name, dataMap.DataType, dataMap.SourceName));
          compute.Add(dataMap.Name);
        }
        else if (dataMap.IsMapExpression)
        {
          // The map script is prepared with a single List parameter named after its source column;
          // errors while running it are swallowed and give null.
          ScriptClosure dataMapExpression = dataMap.SourceScript;
          dataMapExpression.Prepare(new string[] { dataMap.SourceName }, new ScriptType[] { ScriptType.List });
          // An explicit map type wins; otherwise the type comes from the prepared script.
          DataType dataType = dataMap.DataType ?? (DataType)dataMapExpression.ScriptType;
          DataView.ValueMap valueMap = new DataView.ValueMap(
            delegate(object value)
            {
              try
              {
                return dataMapExpression._Execute<object>(new ScriptClosureParameterValues(new object[] { value }));
              }
              catch { }
              return null;
            },
            dataMapExpression.Quote(true));
          if (dataType == DataType.String)
            map.Add(new DataView.Map<string>(dataMap.Name, DataType.String, valueMap, dataMap.SourceName));
          else if (dataType == DataType.Date)
            map.Add(new DataView.Map<DateTime>(dataMap.Name, DataType.Date, valueMap, dataMap.SourceName));
          else if (dataType == DataType.Number)
            map.Add(new DataView.Map<decimal>(dataMap.Name, DataType.Number, valueMap, dataMap.SourceName));
          else if (dataType == DataType.Boolean)
            map.Add(new DataView.Map<bool>(dataMap.Name, DataType.Boolean, valueMap, dataMap.SourceName));
          else
            map.Add(new DataView.Map<object>(dataMap.Name, DataType.Other, valueMap, dataMap.SourceName));
          compute.Add(dataMap.Name);
        }
        else if (dataMap.IsConstantExpression)
        {
          // A constant map becomes a column repeating its value rowCount times.
          compute.Add(new DataView.Column(dataMap.Name, new DataView.ConstantColumnData(dataMap.DataType, dataMap.ConstantValue, null, rowCount)));
        }
      }

      // Select
      foreach (Filters criteria in this._Criteria)
      {
        // Every filter not yet applied is handed to the view and then marked Prefiltered.
        if (!criteria.Prefiltered)
        {
          select.Add(criteria.DataViewSelect());
          criteria.Prefiltered = true;
        }
      }

      // Group
      if (this._Group)
      {
        foreach (DataMap dataMap in this._Select)
          group.Add(new DataView.Group(dataMap.Name, dataMap.Sum ? DataView.Group.Sum : DataView.Group.GroupBy));
      }

      // Sort
      foreach (Sort s in this._Sort)
        sort.Add(new DataView.Sort(s.DataMap.Name, s.Descending ? DataView.Sort.SortOrder.Descending : DataView.Sort.SortOrder.Ascending));
      // Sorts are always handed to the view, so the rows are taken as already ordered.
      this._Presorted = true;

      // Project
      foreach (DataMap dataMap in this._Select)
        project.Add(dataMap.Name);
    }

    /// <summary>
    /// Builds SQL SELECT, WHERE, GROUP BY, HAVING and ORDER BY fragments for what the database can
    /// do, then replaces _SourceNames and _SourceTypes with the columns the query will return, in
    /// SELECT order.
    /// </summary>
    public void SqlPassThrough(DataSource dataSource, ISqlParameterManager parameterManager, List<string> select, List<string> where, List<string> groupBy, List<string> having, List<string> orderBy)
    {
      List<string> sourceColumnNames = new List<string>();
      
      // Prepare Group By/Sum/Having criteria
      bool sqlSumPassThrough = this._Group && !this._TransposeColumns;
      bool sqlHavingPassThrough = sqlSumPassThrough;
      if (sqlSumPassThrough)
      {
        foreach (DataMap dataMap in this._Select)
        {
          if (sqlSumPassThrough && dataMap.Sum && dataMap.IsExpression)
          {
            sqlSumPassThrough = false;
            break;
          }
        }
      }
      if (sqlSumPassThrough)
      {
        // The first expression filter stops the check: it always disables HAVING pass-through and,
        // if it is a Sum filter, also SUM pass-through.
        foreach (Filters criteria in this._Criteria)
        {
          if (sqlSumPassThrough && criteria.DataMap.IsExpression)
          {
            sqlHavingPassThrough = false;
            if (!criteria.DataMap.Sum)
              break;
            sqlSumPassThrough = false;
            break;
          }
        }
      }

      // Sort SQL pass through
      bool sqlSortPassThrough = true;
      // ORDER BY is pushed only if no sort key is an expression or a transpose column, and no Sum
      // key when sums are computed in SQL.
      foreach (Sort sort in this._Sort)
      {
        if (sqlSortPassThrough)
        {
          if (sort.DataMap.IsExpression || sort.DataMap.TransposeName || sort.DataMap.TransposeValue || sqlSumPassThrough && sort.DataMap.Sum)
          {
            sqlSortPassThrough = false;
            break;
          }
        }
      }
  
      // Select
      foreach (DataMap dataMap in this._Select)
      {
        // Each source column is selected once, compared case-insensitively; with sums pushed, the
        // first map using a source name decides whether it is selected raw and grouped, or wrapped
        // in SUM(...).
        foreach (string sourceName in dataMap.SourceNames)
        {
          Predicate<string> match = null;
          string identifier = dataSource.DelimitIdentifier(sourceName);
          if (!sqlSumPassThrough)
          {
            if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); }) == -1)
            {
              sourceColumnNames.Add(sourceName);
              select.Add(identifier);
            }
          }
          else
          {
            if (dataMap.Sum)
            {
              if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); }) == -1)
              {
                sourceColumnNames.Add(sourceName);
                select.Add("SUM(" + identifier + ")");
              }
            }
            else
            {
              if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); }) == -1)
              {
                sourceColumnNames.Add(sourceName);
                select.Add(identifier);
              }
              // The match predicate is created on first use for this source column.
              if (groupBy.FindIndex(match ?? (match = delegate(string s) { return s.Equals(identifier, StringComparison.OrdinalIgnoreCase); })) == -1)
                groupBy.Add(identifier);
            }
          }
        }
      }

      // Filter pass through
      if (this._TransposeColumns)
      {
        // Transpose source columns are selected so their values reach LoadData.
        foreach (string transposeName in this._TransposeNames)
        {
          string identifier = dataSource.DelimitIdentifier(transposeName);
          if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(transposeName, StringComparison.OrdinalIgnoreCase); }) == -1)
          {
            sourceColumnNames.Add(transposeName);
            select.Add(identifier);
          }
        }
      }
      foreach (Filters filter in this._Criteria)
      {
        if (!filter.Prefiltered)
        {
          // Filters on plain columns become WHERE clauses, or HAVING with SUM for Sum filters when
          // allowed, and are marked Prefiltered so they are not handed on again.
          if (!filter.DataMap.IsExpression && !filter.DataMap.TransposeName && !filter.DataMap.TransposeValue && filter.DataMap.XPath == null)
          {
            if (!filter.DataMap.Sum)
            {
              where.Add(filter.SqlExpression(dataSource, parameterManager));
              filter.Prefiltered = true;
            }
            else if (sqlHavingPassThrough)
            {
              having.Add(filter.SqlExpression(dataSource, "SUM", parameterManager));
              filter.Prefiltered = true;
            }
          }
          else
          {
            // Filters SQL cannot express get their source columns selected so they can run in
            // memory, and grouped when sums are pushed and the filter is not a Sum.
            foreach (string sourceName in filter.DataMap.SourceNames)
            {
              Predicate<string> match = null;
              string identifier = dataSource.DelimitIdentifier(sourceName);
              if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); }) == -1)
              {
                sourceColumnNames.Add(sourceName);
                select.Add(identifier);
              }
              if (sqlSumPassThrough && !filter.DataMap.Sum)
              {
                if (groupBy.FindIndex(match ?? (match = delegate(string s) { return s.Equals(identifier, StringComparison.OrdinalIgnoreCase); })) == -1)
                  groupBy.Add(identifier);
              }
            }
          }
        }
      }

      // Management of access by user
      if (this._AccessCriteria != null)
      {
        // Access criteria stay in memory, so their source columns are always selected, and grouped
        // when sums are pushed.
        foreach (List<Filters> accessCriteria in this._AccessCriteria)
        {
          foreach (Filters criteria in accessCriteria)
          {
            foreach (string sourceName in criteria.DataMap.SourceNames)
            {
              Predicate<string> match = null;
              string identifier = dataSource.DelimitIdentifier(sourceName);
              if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); }) == -1)
              {
                sourceColumnNames.Add(sourceName);
                select.Add(identifier);
              }
              if (sqlSumPassThrough)
              {
                if (groupBy.FindIndex(match ?? (match = delegate(string s) { return s.Equals(identifier, StringComparison.OrdinalIgnoreCase); })) == -1)
                  groupBy.Add(identifier);
              }
            }
          }
        }
      }
      
      // Sort pass through
      if (sqlSortPassThrough)
      {
        foreach (Sort sort in this._Sort)
          orderBy.Add(sort.SqlExpression(dataSource));
        // Rows arrive in ORDER BY order, so EndLoadData's index need not sort again.
        this._Presorted = true;
      }
      
      // SourceName
      List<DataType> sourceTypes = new List<DataType>();
      // Types are found by case-insensitive name in the old lists; each name came from the old
      // columns, so the lookup finds it.
      foreach (string sourceName in sourceColumnNames)
        sourceTypes.Add(this._SourceTypes[this._SourceNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); })]);
      this._SourceNames = sourceColumnNames;
      this._SourceTypes = sourceTypes;
    }
    
    /// <summary>
    /// Narrows the source columns to those still needed in memory, in the order they are collected,
    /// and returns that list; rows given to LoadData must then follow it.
    /// </summary>
    public IEnumerable<string> TrimSourceColumns()
    {
      List<string> sourceColumnNames = new List<string>();
      
      // Select
      foreach (DataMap dataMap in this._Select)
      {
        foreach (string sourceName in dataMap.SourceNames)
        {
          if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); }) == -1)
            sourceColumnNames.Add(sourceName);
        }
      }

      // Transpose source columns are kept since their values become rows.
      if (this._TransposeColumns)
      {
        // TransposeCategoryName
        foreach (string transposeName in this._TransposeNames)
        {
          if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(transposeName, StringComparison.OrdinalIgnoreCase); }) == -1)
            sourceColumnNames.Add(transposeName);
        }
      }

      // Filter
      foreach (Filters filter in this._Criteria)
      {
        foreach (string sourceName in filter.DataMap.SourceNames)
        {
          // Filters already applied upstream need no source columns.
          if (!filter.Prefiltered)
          {
            if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); }) == -1)
              sourceColumnNames.Add(sourceName);
          }
        }
      }
      if (this._AccessCriteria != null)
      {
        foreach (List<Filters> accessCriteria in this._AccessCriteria)
        {
          foreach (Filters criteria in accessCriteria)
          {
            foreach (string sourceName in criteria.DataMap.SourceNames)
            {
              if (!criteria.Prefiltered)
              {
                if (sourceColumnNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); }) == -1)
                  sourceColumnNames.Add(sourceName);
              }
            }
          }
        }
      }
      
      // The new types list is built from the old lists before both are replaced, keeping index i
      // of names and types aligned.
      List<DataType> sourceTypes = new List<DataType>();
      foreach (string sourceName in sourceColumnNames)
        sourceTypes.Add(this._SourceTypes[this._SourceNames.FindIndex(delegate(string s) { return s.Equals(sourceName, StringComparison.OrdinalIgnoreCase); })]);
      this._SourceNames = sourceColumnNames;
      this._SourceTypes = sourceTypes;

      return this._SourceNames;
    }
  }
}
