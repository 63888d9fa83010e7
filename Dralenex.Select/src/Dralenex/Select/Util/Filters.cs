/*
 * Holds the include and exclude filters parsed for one DataMap and turns them into three forms: a
 * test on an in-memory row or value, a DataView select, and a SQL condition. The include list and
 * the exclude list are filled once by the constructor, and every member reads from both of them.
 * Prefiltered lets callers mark the filters as already applied, and once they are marked the
 * in-memory tests pass everything.
 */
#region Using Directives

using Dralenex.System;
using static Dralenex.System.DataView;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

#endregion

namespace Dralenex.Select.Util
{
	public sealed class Filters
	{
		private DataMap _DataMap;
		private List<Filter> _IncludeFilters;
		private List<Filter> _ExcludeFilters;

		private Filters()
		{
		}

		public Filters(DataMap dataMap, IEnumerable<string> filters, string sqlTransformation)
		{
			_DataMap = dataMap;
			_IncludeFilters = new List<Filter>();
			_ExcludeFilters = new List<Filter>();
			if(filters != null)
			{
				foreach(string filter in filters)
				{
					if(!String.IsNullOrEmpty(filter))
					{
						Filter f = new Filter(dataMap, filter, sqlTransformation);
						// Include-typed filters and the literal strings "!*" and "!" go to the
						// include list whatever their parsed type; exclude-typed ones go to the
						// exclude list, and filters of any other type are dropped.
						if(f.Type == FilterType.Include || filter == "!*" || filter == "!")
						{
							_IncludeFilters.Add(f);
						}
						else if(f.Type == FilterType.Exclude)
						{
							_ExcludeFilters.Add(f);
						}
					}
				}
			}
		}

		public DataMap DataMap
		{
			get { return _DataMap; }
		}

		/// <summary>
		/// Returns null when there are no filters; exclude selectors get Exclude set, and all of
		/// them are grouped under the data map's name.
		/// </summary>
		public Dralenex.System.DataView.Select DataViewSelect()
		{
			if(this.IsEmpty)
			{
				return null;
			}
			List<Dralenex.System.DataView.Select.ISelector> s = new List<Dralenex.System.DataView.Select.ISelector>();
			foreach(Filter f in _IncludeFilters)
			{
				s.Add(f.DataViewSelect());
			}
			foreach(Filter f in _ExcludeFilters)
			{
				Dralenex.System.DataView.Select.ISelector es = f.DataViewSelect();
				es.Exclude = true;
				s.Add(es);
			}
			return new Dralenex.System.DataView.Select(_DataMap.Name, s);
		}

		public object EqualityValue
		{
			// Reads the first include filter, so it is meaningful only when IsEquality holds; with
			// no include filters the list indexer throws.
			get { return _IncludeFilters[0].EqualityValue; }
		}

		/// <summary>
		/// With only includes, any match passes; with only excludes, any match rejects; with both,
		/// a row needs one include match and no exclude match. Example: with includes A and B and
		/// exclude C, a row matching B and C is rejected, and one matching only A passes.
		/// </summary>
		public bool Includes(object[] sourceRow, string transposeName, object transposeValue, bool ignoreTypeConversionErrors)
		{
			if(this.IsEmpty || this.Prefiltered)
			{
				return true;
			}
			if(_ExcludeFilters.Count == 0)
			{
				foreach(Filter f in _IncludeFilters)
				{
					if(f.Includes(sourceRow, transposeName, transposeValue, ignoreTypeConversionErrors))
					{
						return true;
					}
				}
				return false;
			}
			else if(_IncludeFilters.Count == 0)
			{
				foreach(Filter f in _ExcludeFilters)
				{
					if(f.Includes(sourceRow, transposeName, transposeValue, ignoreTypeConversionErrors))
					{
						return false;
					}
				}
				return true;
			}
			else
			{
				bool b = false;
				foreach(Filter f in _IncludeFilters)
				{
					if(f.Includes(sourceRow, transposeName, transposeValue, ignoreTypeConversionErrors))
					{
						b = true;
						break;
					}
				}
				if(b)
				{
					foreach(Filter f in _ExcludeFilters)
					{
						if(f.Includes(sourceRow, transposeName, transposeValue, ignoreTypeConversionErrors))
						{
							b = false;
							break;
						}
					}
				}
				return b;
			}
		}

		/// <summary>
		/// Makes the same decision as the row overload, applied to one value.
		/// </summary>
		public bool Includes(object value)
		{
			if(this.IsEmpty || this.Prefiltered)
			{
				return true;
			}
			if(_ExcludeFilters.Count == 0)
			{
				foreach(Filter f in _IncludeFilters)
				{
					if(f.Includes(value))
					{
						return true;
					}
				}
				return false;
			}
			else if(_IncludeFilters.Count == 0)
			{
				foreach(Filter f in _ExcludeFilters)
				{
					if(f.Includes(value))
					{
						return false;
					}
				}
				return true;
			}
			else
			{
				bool b = false;
				foreach(Filter f in _IncludeFilters)
				{
					if(f.Includes(value))
					{
						b = true;
						break;
					}
				}
				if(b)
				{
					foreach(Filter f in _ExcludeFilters)
					{
						if(f.Includes(value))
						{
							b = false;
							break;
						}
					}
				}
				return b;
			}
		}

		public bool IsEmpty
		{
			get { return _IncludeFilters.Count == 0 && _ExcludeFilters.Count == 0; }
		}

		public bool IsEquality
		{
			get { return _IncludeFilters.Count == 1 && _ExcludeFilters.Count == 0 && _IncludeFilters[0].IsEquality; }
		}

		public bool Prefiltered
		{
			get
			{
				// True only when every filter is prefiltered, and also true when there are no
				// filters; after the first false, the remaining filters are not asked.
				bool b = true;
				foreach(Filter f in _IncludeFilters)
				{
					if(b)
					{
						b = f.Prefiltered;
					}
				}
				foreach(Filter f in _ExcludeFilters)
				{
					if(b)
					{
						b = f.Prefiltered;
					}
				}
				return b;
			}
			set
			{
				// Sets the flag on every filter, so for a non-empty set the getter then returns
				// this value.
				foreach(Filter f in _IncludeFilters)
				{
					f.Prefiltered = value;
				}
				foreach(Filter f in _ExcludeFilters)
				{
					f.Prefiltered = value;
				}
			}
		}

		public string SqlExpression(DataSource dataSource, ISqlParameterManager parameterManager)
		{
			return this.SqlExpression(dataSource, null, parameterManager);
		}

		public string SqlExpression(DataSource dataSource, string aggregate, ISqlParameterManager parameterManager)
		{
			if(this.IsEmpty)
			{
				// The always-true condition keeps the result valid SQL when there is nothing to
				// filter.
				return "1 = 1";
			}
			else
			{
				List<Filter> equalityFilters = new List<Filter>();
				StringBuilder positiveFilter = new StringBuilder();
				foreach(Filter f in _IncludeFilters)
				{
					// Without an aggregate, equality filters are set aside to be merged; with an
					// aggregate, every include filter is rendered on its own and ORed in.
					if(aggregate == null && f.IsEquality)
					{
						equalityFilters.Add(f);
					}
					else
					{
						if(positiveFilter.Length != 0)
						{
							positiveFilter.Append(" OR ");
						}
						positiveFilter.Append(f.SqlExpression(dataSource, aggregate, parameterManager));
					}
				}
				// A single equality keeps its own expression rather than a one-item IN list.
				if(equalityFilters.Count == 1)
				{
					if(positiveFilter.Length != 0)
					{
						positiveFilter.Append(" OR ");
					}
					positiveFilter.Append(equalityFilters[0].SqlExpression(dataSource, aggregate, parameterManager));
				}
				else if(equalityFilters.Count > 1)
				{
					if(positiveFilter.Length != 0)
					{
						positiveFilter.Append(" OR ");
					}
					// Two or more equalities become one IN list on the mapped column, so MapSql
					// throws here for expression or transposed maps; each value is bound as a
					// parameter whose name from SetSqlParameter is wrapped in colons, for example
					// col IN (:a:, :b:).
					positiveFilter.Append(_DataMap.MapSql(dataSource));
					positiveFilter.Append(" IN (");
					for(int i = 0; i < equalityFilters.Count; i++)
					{
						if(i > 0)
						{
							positiveFilter.Append(", ");
						}
						positiveFilter.Append(":" + equalityFilters[i].SetSqlParameter(parameterManager) + ":");
					}
					positiveFilter.Append(")");
				}
				StringBuilder negativeFilter = new StringBuilder();
				foreach(Filter f in _ExcludeFilters)
				{
					if(negativeFilter.Length != 0)
					{
						negativeFilter.Append(" AND ");
					}
					// Each exclude is negated, and all of them are joined with AND.
					negativeFilter.Append("NOT " + f.SqlExpression(dataSource, aggregate, parameterManager));
				}
				if(negativeFilter.Length == 0)
				{
					return positiveFilter.ToString();
				}
				else if(positiveFilter.Length == 0)
				{
					// With excludes only, the negated conditions are wrapped in parentheses and
					// ORed with the expression of a "!*" filter built on the same map.
					return "(" + negativeFilter.ToString() + ") OR " + new Filter(_DataMap, "!*", null).SqlExpression(dataSource, aggregate, parameterManager);
				}
				else
				{
					// With both sides the shape is (include OR include) AND NOT x AND NOT y, for
					// example (col IN (:a:, :b:)) AND NOT followed by the expression for C.
					return "(" + positiveFilter.ToString() + ") AND " + negativeFilter.ToString();
				}
			}
		}
	}
}
