/*
 * Describes how one target column gets its value from a source row: from a single named source
 * column with an optional XPath suffix, from a script expression over several source columns, or
 * from the name or value of a transposed pair. Each public constructor fills the shared fields
 * through the private one and then adds its own source script and source names. Prepare resolves
 * the script against the source row names and types and stores the resulting script type, which
 * DataType falls back to when no explicit type was given. MapValue then evaluates rows, and MapSql
 * renders a plain column reference for SQL.
 */
#region Using Directives

using Dralenex.System;
using static Dralenex.System.DataView;
using System;
using System.Collections.Generic;

#endregion

namespace Dralenex.Select.Util
{
	public sealed class DataMap
	{
		private string _Name;
		private DataType _DataType;
		private long _Order;
		private bool _Sum;
		private ScriptClosure _SourceScript;
		private ScriptType _ScriptType;
		private string _XPath;
		/// <summary>
		/// Source columns the map reads, matched ignoring case; index 0 is the entry that MapSql
		/// and SourceName use.
		/// </summary>
		private List<string> _SourceNames;
		private List<string> _Tags;
		private bool _TransposeName;
		private bool _TransposeValue;
		/// <summary>
		/// Set only by the expression constructor; together with the count of source names it
		/// separates constant expressions (none) from single-column ones (one).
		/// </summary>
		private bool _IsExpression;

		private DataMap(string name, DataType dataType, long order, bool sum, string xPath, bool transposeName, bool transposeValue)
		{
			_Name = name;
			_DataType = dataType;
			_Order = order;
			_Sum = sum;
			_XPath = xPath;
			_SourceNames = new List<string>();
			_TransposeName = transposeName;
			_TransposeValue = transposeValue;
			_Tags = new List<string>();
		}

		public DataMap(DataType dataType) : this(null, dataType, 0, false, null, false, false)
		{
		}

		public DataMap(string name, DataType dataType) : this(name, dataType, 0, false, null, false, false)
		{
		}

		public DataMap(string name, DataType dataType, long order, bool sum, string xPath, string sourceName) : this(name, dataType, order, sum, xPath, false, false)
		{
			// Builds a script that reads the source column, with the XPath appended after a slash,
			// and casts it to the script type; any double quote inside is doubled so it stays
			// within the quoted identifier. For source name Amount and XPath v, the text starts
			// {"Amount/v"} as, followed by the type text.
			_SourceScript = new ScriptClosure(@"{""" + (sourceName + (xPath != null ? "/" + xPath : "")).Replace(@"""", @"""""") + @"""} as " + (ScriptType)dataType, null);
			_SourceNames.Add(sourceName);
		}

		public DataMap(string name, DataType dataType, long order, bool sum, string xPath, ScriptClosure sourceValue, List<string> sourceRowNames) : this(name, dataType, order, sum, xPath, false, false)
		{
			_SourceScript = sourceValue;
			// A script that is already prepared knows its result type now; otherwise Prepare sets
			// it later.
			if(_SourceScript.Prepared)
			{
				_ScriptType = _SourceScript.ScriptType;
			}
			_IsExpression = true;
			// Only identifiers that match a source row name, ignoring case, become source names,
			// and each is added once, so an expression that mentions no source column ends with an
			// empty list.
			foreach(string identifier in sourceValue.Identifiers)
			{
				if(sourceRowNames.FindIndex(s => s.Equals(identifier, StringComparison.OrdinalIgnoreCase)) != -1 && _SourceNames.FindIndex(s => s.Equals(identifier, StringComparison.OrdinalIgnoreCase)) == -1)
				{
					_SourceNames.Add(identifier);
				}
			}
		}

		public DataMap(string name, DataType dataType, long order, bool sum, bool transposeName, bool transposeValue) : this(name, dataType, order, sum, null, transposeName, transposeValue)
		{
			// Prepare skips transposed maps, so without an explicit type they default to String
			// here.
			if(_DataType == null)
			{
				_ScriptType = ScriptType.String;
			}
		}

		/// <summary>
		/// Converts the script's constant to a string, decimal or DateTime according to DataType,
		/// and to a string for any other type.
		/// </summary>
		public object ConstantValue
		{
			get
			{
				DataType dataType = this.DataType;
				if(dataType == DataType.String)
				{
					return _SourceScript.ConstantValue.AsString();
				}
				else if(dataType == DataType.Number)
				{
					return _SourceScript.ConstantValue.AsDecimal();
				}
				else if(dataType == DataType.Date)
				{
					return _SourceScript.ConstantValue.AsDateTime();
				}
				else
				{
					return _SourceScript.ConstantValue.AsString();
				}
			}
		}

		public bool ContainsSourceName(string sourceName)
		{
			return _SourceNames.FindIndex(s => s.Equals(sourceName, StringComparison.OrdinalIgnoreCase)) != -1;
		}

		public DataType DataType
		{
			// An explicit type wins; otherwise the stored script type is converted, so for a map
			// that is neither typed nor prepared this reflects the field's default.
			get { return _DataType ?? (DataType)_ScriptType; }
		}

		public bool IsConstantExpression
		{
			get { return _IsExpression && _SourceNames.Count == 0; }
		}

		public bool IsExpression
		{
			get { return _IsExpression; }
		}

		public bool IsMapExpression
		{
			get { return _IsExpression && _SourceNames.Count == 1; }
		}

		public string MapSql(DataSource dataSource)
		{
			// Only plain single-column maps translate to SQL; expressions and transposed maps
			// throw NotSupportedException.
			if(_IsExpression || _TransposeName || _TransposeValue)
			{
				throw new NotSupportedException();
			}
			return dataSource.DelimitIdentifier(_SourceNames[0]);
		}

		/// <summary>
		/// Transposed maps convert the given name or value to the data type, other maps run the
		/// source script over the row values, and type Other yields the script null. Any exception
		/// is caught: with ignoreTypeConversionErrors the result is null, otherwise the exception
		/// object itself is returned, so callers must check whether the result is an Exception.
		/// </summary>
		public object MapValue(ScriptClosureParameterValues sourceRowValues, string transposeName, object transposeValue, bool ignoreTypeConversionErrors)
		{
			object value;
			DataType dataType = this.DataType;
			try
			{
				if(_TransposeName)
				{
					if(dataType == DataType.String)
					{
						value = new ScriptValue(transposeName).AsString();
					}
					else if(dataType == DataType.Number)
					{
						value = new ScriptValue(transposeName).AsDecimal();
					}
					else if(dataType == DataType.Date)
					{
						value = new ScriptValue(transposeName).AsDateTime();
					}
					else
					{
						value = new ScriptValue(transposeName).AsString();
					}
				}
				else if(_TransposeValue)
				{
					if(dataType == DataType.String)
					{
						value = new ScriptValue(transposeValue).AsString();
					}
					else if(dataType == DataType.Number)
					{
						value = new ScriptValue(transposeValue).AsDecimal();
					}
					else if(dataType == DataType.Date)
					{
						value = new ScriptValue(transposeValue).AsDateTime();
					}
					else
					{
						value = new ScriptValue(transposeValue).AsString();
					}
				}
				else if(dataType != DataType.Other)
				{
					value = _SourceScript._Execute<object>(sourceRowValues);
				}
				else
				{
					value = ScriptValue.Null.AsObject();
				}
			}
			catch(Exception e)
			{
				if(ignoreTypeConversionErrors)
				{
					value = null;
				}
				else
				{
					value = e;
				}
			}
			return value;
		}

		public string Name
		{
			get { return _Name; }
		}

		public long Order
		{
			get { return _Order; }
		}

		public void Prepare(IEnumerable<string> sourceRowNames, IEnumerable<ScriptType> sourceRowTypes)
		{
			// Transposed maps have no script to prepare, and an already prepared script is not
			// prepared again, so repeated calls change nothing.
			if(!_TransposeName && !_TransposeValue && !_SourceScript.Prepared)
			{
				_SourceScript.Prepare(sourceRowNames, sourceRowTypes);
				_ScriptType = _SourceScript.ScriptType;
			}
		}

		public string SourceName
		{
			// The list indexer throws when there are no source names, as with a constant
			// expression.
			get { return _SourceNames[0]; }
		}

		public IEnumerable<string> SourceNames
		{
			get { return _SourceNames; }
		}

		public ScriptClosure SourceScript
		{
			get { return _SourceScript; }
		}

		public bool Sum
		{
			get { return _Sum; }
		}

		public List<string> Tags
		{
			get { return _Tags; }
		}

		public bool TransposeName
		{
			get { return _TransposeName; }
		}

		public bool TransposeValue
		{
			get { return _TransposeValue; }
		}

		public string XPath
		{
			get { return _XPath; }
		}
	}
}
