/*
 * Holds the settings shared by all query elements, plus the Results buffer and ResultsIndex that
 * the interpreters fill. It also keeps a static cache of query results keyed by string.
 * GetCachedQuery fetches an entry or reserves its key, the CacheQuery overloads store an entry,
 * and PurgeCachedQuery removes it from the dictionary and from LongLivedObjectManager. CachedQuery
 * answers later queries from a stored DataBuffer, either by seeking one row or by scanning or
 * index-filtering rows. It adds an index when a filter proves selective.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using Dralenex;
using Dralenex.System;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
	public class QueryElementProperties : TemplateProperties
	{
		[TemplateDocumentation("A true/false value (default = true) that indicates whether leading and trailing spaces are trimmed from text values (ex. Trim=\"N\").")]
		[OptionalTemplateAttribute]
		public bool Trim = true;
		
		[TemplateDocumentation("A true/false value (default = true) that indicates whether columns are selected by default.")]
		[OptionalTemplateAttribute]
		public bool DefaultSelect = true;
		
		[TemplateDocumentation("A script that determines whether rows are included in the results.")]
		[OptionalTemplateAttribute]
		public ScriptClosure RowFilter;
		
		[TemplateDocumentation("A number (default = 100) that indicates how many rows to process when sample-only is enabled.")]
		[OptionalTemplateAttribute]
		public int SampleSize = 100;

		[TemplateDocumentation("A true/false value that indicates whether the results will be grouped. When grouping is enabled, data is grouped by all non-summed fields.")]
		[OptionalTemplateAttribute]
		public bool Group;
		
		[TemplateDocumentation("A true/false value that indicates whether column selection can be specified by the query string. If auto-select is enabled, the value of the 'Select' query string parameter is used to determine which columns are selected.")]
		[OptionalTemplateAttribute]
		public bool AutoSelect;
		
		[TemplateDocumentation("A true/false value that indicates whether column filters can be specified by the query string. If auto-filter is enabled, the value of the column name's query string parameter is used as the filter.")]
		[OptionalTemplateAttribute]
		public bool AutoFilter;
		
		[TemplateDocumentation("A true/false value that indicates whether sorting can be specified by the query string. If auto-sort is enabled, the value of the 'Sort' query string parameter is used to determine which columns are sorted.")]
		[OptionalTemplateAttribute]
		public bool AutoSort;

		[TemplateDocumentation("A string that specifies the type of user access criteria to use to filter the results.")]
		[OptionalTemplateAttribute]
		public string UserAccessCriteriaType;

		[TemplateDocumentation("A true/false value that indicates whether to process only a sample of the results.")]
		[OptionalTemplateAttribute]
		public bool SampleOnly;

		[TemplateDocumentation("A true/false value that indicates whether to return only the results schema.")]
		[OptionalTemplateAttribute]
		public bool SchemaOnly;
		
		[TemplateDocumentation("A number that indicates the maximum number of rows to return.")]
		[OptionalTemplateAttribute]
		public int RowLimit = -1;

		[TemplateDocumentation("A true/false value that indicates whether to ignore type conversion errors. If a value can't be converted to the specified type, a NULL value will be substituted.")]
		[OptionalTemplateAttribute]
		public bool IgnoreTypeConversionErrors;
		
		[OptionalTemplateAttribute]
		public bool TransposeColumns;
		
		public IDataBuffer Results;
		
		public DataIndex ResultsIndex;
		
		private static object __CacheLock = new object();
		
		/// <summary>
		/// This dictionary is null until __Initialize runs. A key may map to null while its load is
		/// still pending.
		/// </summary>
		private static Dictionary<string, CachedQuery> __Cache;
		
		public void CacheQuery(string key)
		{
			// Registers an entry with no results, so Cached is false, as ObjectSize.Small. It
			// replaces any earlier entry under the same key.
			var cachedQuery = LongLivedObjectManager.Add(new CachedQuery(key, null), ObjectSize.Small) as CachedQuery;
			
			lock (__CacheLock)
				__Cache[key] = cachedQuery;
		}

		public CachedQuery CacheQuery(string key, QueryElementProperties query, Template template, ITemplateContext context, List<ColumnProperties> columns)
		{
			var cachedQuery = LongLivedObjectManager.Add(new CachedQuery(key, (DataBuffer)query.Results), ObjectSize.Large) as CachedQuery;
			
			// Execute runs after the buffer has been captured, so the entry keeps the full results
			// while query.Results and ResultsIndex are overwritten with the filtered output.
			cachedQuery.Execute(template, query, context, columns);
			
			lock (__CacheLock)
				__Cache[key] = cachedQuery;

			return cachedQuery;
		}
		
		/// <summary>
		/// If the key is missing, it is reserved with a null entry and load comes back true. The
		/// first caller therefore loads the data, and later callers get load false and null until
		/// CacheQuery replaces the entry.
		/// </summary>
		public CachedQuery GetCachedQuery(string key, out bool load)
		{
			CachedQuery cachedQuery;
			
			lock (__CacheLock)
			{
				if (__Cache.ContainsKey(key))
				{
					cachedQuery = __Cache[key];
					load = false;
				}
				else
				{
					cachedQuery = null;
					__Cache.Add(key, cachedQuery);
					load = true;
				}
			}
			
			return cachedQuery;
		}

		public override void Initialize(Template template, ITemplateContext context)
		{
			base.Initialize(template, context);
			
			// The context value can only switch SchemaOnly on, never off. A non-bool value makes
			// the cast throw.
			if (context["$SchemaOnly", true] != null && ((bool)context["$SchemaOnly", true]))
				SchemaOnly = true;
		}

		[InvokeDuringInitialization]
		private static void __Initialize()
		{
			lock (__CacheLock)
				__Cache = new Dictionary<string, CachedQuery>();
		}

		public static void PurgeCachedQuery(string key)
		{
			lock (__CacheLock)
			{
				// The key must be present, because the Dictionary indexer throws
				// KeyNotFoundException otherwise.
				var cachedQuery = __Cache[key];

				LongLivedObjectManager.Remove(cachedQuery, ObjectSize.Small, ObjectSize.Large);

				__Cache.Remove(key);
			}
		}

	}
	
	/// <summary>
	/// Wraps one cached DataBuffer and its DataIndex objects. Each index is keyed by the names of
	/// its columns joined with "+", and _Lock guards that dictionary.
	/// </summary>
	public class CachedQuery : ILongLivedObject
	{
		private string _Key;
		
		private DataBuffer _Results;
		
		private Dictionary<string, DataIndex> _Indexes;
		
		private object _Lock = new object();
		
		public CachedQuery(string key, DataBuffer results)
		{
			_Key = key;
			_Results = results;
			_Indexes = new Dictionary<string, DataIndex>();
		}
		
		public bool Cached
		{
			get
			{
				return (_Results != null);
			}
		}
		
		public void Execute(Template template, QueryElementProperties query, ITemplateContext context, List<ColumnProperties> columns)
		{
			Log.Message("Executing query from cache");

			var sourceColumnNames = new List<string>();
			var sourceTypes = new List<DataType>();
			
			for (int i = 0; i < _Results.ColumnCount; i++)
			{
				sourceColumnNames.Add(_Results.GetColumn(i).Name);
				sourceTypes.Add(_Results.GetColumn(i).Type);
			}

			var seekColumnNames = new List<string>();
			var seekValues = new List<Object>();

			foreach (var column in columns)
			{
				if (column.Seek != null)
				{
					seekColumnNames.Add(column.Name);
					seekValues.Add(column.Seek);
				}
			}

			// Seek path: any Seek value turns the query into an exact lookup of at most one row.
			// When Seek returns -1, nothing is loaded and the result is empty.
			if (seekColumnNames.Count > 0)
			{
				var indexKey = string.Join("+", seekColumnNames.ToArray());
				
				DataIndex index = null;
				
				// The lookup and the creation share one lock, so concurrent seeks on the same
				// columns add the index only once.
				lock (_Lock)
				{
					_Indexes.TryGetValue(indexKey, out index);
					
					if (index == null)
					{
						index = new DataIndex(_Results, true, false, true, seekColumnNames.ToArray());
						_Indexes.Add(indexKey, index);
					}
				}
				
				var seekRow = index.Seek(seekValues.ToArray());
				
				// Auto-filter, auto-sort, row filter, grouping and transposition are switched off
				// here. Only selection and user access criteria shape the row.
				var buffer = new DataBufferBuilder(sourceColumnNames, sourceTypes, columns, query.DefaultSelect, query.AutoSelect, false, false, null, false, false, query.UserAccessCriteriaType, context);
				
				buffer.BeginLoadData(query.SampleOnly, query.SampleSize);
				
				if (seekRow != -1)
				{
					var row = new object[_Results.ColumnCount];
					
					for (int i = 0; i < _Results.ColumnCount; i++)
						row[i] = _Results.GetColumn(i).GetValue(seekRow);
					
					buffer.LoadData(row);
				}
				
				buffer.EndLoadData(out query.Results, out query.ResultsIndex, query.RowLimit);
			}
			else
			{
				var buffer = new DataBufferBuilder(sourceColumnNames, sourceTypes, columns, query.DefaultSelect, query.AutoSelect, query.AutoFilter, query.AutoSort, query.RowFilter, query.Group, query.TransposeColumns, query.UserAccessCriteriaType, context);
				
				var sourceColumnIndices = new List<int>();
				
				// Rows carry only the columns that TrimSourceColumns names. Their positions are
				// resolved once here rather than once per row.
				foreach (var columnName in buffer.TrimSourceColumns())
					sourceColumnIndices.Add(sourceColumnNames.IndexOf(columnName));
				
				List<string> filterColumnNames;
				List<Object> filterValues;
				
				// Equality filters form the index key. For example, filters on "State" and "City"
				// give "State+City".
				buffer.EqualityFilter(out filterColumnNames, out filterValues);
				
				string indexKey = null;

				DataIndex index = null;

				if (filterColumnNames.Count > 0)
				{
					indexKey = string.Join("+", filterColumnNames.ToArray());
					
					lock (_Lock)
						_Indexes.TryGetValue(indexKey, out index);
				}
				
				buffer.BeginLoadData(query.SampleOnly, query.SampleSize);
				
				if (index != null)
				{
					var rows = index.Filter(filterValues.ToArray());
					
					foreach (var rowIndex in rows)
					{
						var row = new object[sourceColumnIndices.Count];
						
						for (int i = 0; i < sourceColumnIndices.Count; i++)
							row[i] = _Results.GetColumn(sourceColumnIndices[i]).GetValue(rowIndex);
						
						if (!buffer.LoadData(row))
							break;
					}
				}
				else
				{
					for (int i = 0; i < _Results.RowCount; i++)
					{
						var row = new object[sourceColumnIndices.Count];
						
						for (int j = 0; j < sourceColumnIndices.Count; j++)
							row[j] = _Results.GetColumn(sourceColumnIndices[j]).GetValue(i);

						if (!buffer.LoadData(row))
							break;
					}
				}
				
				buffer.EndLoadData(out query.Results, out query.ResultsIndex, query.RowLimit);
				
				// An index is built only when none existed, filters were present and the result
				// kept under 5% of the cached rows. For example, 10,000 rows filtered to 400 gives
				// 0.04, so later queries with the same filter columns use the index. The RowCount
				// check prevents division by zero.
				if (index == null && filterColumnNames.Count > 0 && _Results.RowCount > 0 && ((double)query.Results.RowCount / (double)_Results.RowCount) < .05)
				{
					lock (_Lock)
					{
						// The key is checked again under the lock, since another query may have
						// added the same index after the lookup above.
						if (!_Indexes.ContainsKey(indexKey))
							_Indexes.Add(indexKey, new DataIndex(_Results, filterColumnNames.ToArray()));
					}
				}
			}
		}
		
		public string GetName()
		{
			return null;
		}
		
		public void Purge()
		{
			QueryElementProperties.PurgeCachedQuery(_Key);
		}
	}
}
