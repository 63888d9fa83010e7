/*
 * Turns filter text into an include or exclude condition on one mapped column, and applies it in
 * three ways: as an in-memory test of row values, as a DataView selector, and as a parameterized
 * SQL condition. The constructor splits the text into a single value or a ".." range of start and
 * end bounds. Each part is held as a nested Value that converts itself on first use, either to the
 * column's data type or to a wildcard Pattern. Pattern chooses a prefix, suffix, substring or
 * regular-expression match, and also renders the LIKE text for SQL. A grammar is loaded from an
 * embedded resource during initialization.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Dralenex.System;
using static Dralenex.System.DataView.Select;

namespace Dralenex.Select.Util
{

	public sealed class Filter
	{



		#region Private
		#region Fields

		/// <summary>
		/// Read from the embedded Filter.cgt resource by __Initialize.
		/// </summary>
		private static GoldParser.Grammar __FilterGrammar;

		/// <summary>
		/// Supplies the column's data type to each Value, maps a source row to a value in Includes,
		/// and provides the SQL column expression.
		/// </summary>
		private DataMap _DataMap;
		private FilterType _Type;
		/// <summary>
		/// Set for a single value or pattern; null for a range, where _StartValue and/or _EndValue
		/// hold the bounds.
		/// </summary>
		private Value _Value;
		private Value _StartValue;
		private Value _EndValue;
		/// <summary>
		/// When true, both Includes overloads accept every value without testing it.
		/// </summary>
		private bool _Prefiltered;

		/// <summary>
		/// Optional SQL template whose "?" is replaced. For example, "UPPER(?)" is applied both to
		/// the column and to each parameter placeholder.
		/// </summary>
		private string _SqlTransformation;

		#endregion

		#region Constructors

		/// <summary>
		/// Scans with a small state machine. State 0 reads ordinary characters, state 1 skips the
		/// character after a backtick escape, and state 2 follows an unescaped dot to look for a
		/// second one. The first unescaped ".." splits the text into range bounds. Backticks stay
		/// in the substrings for the Value constructor to resolve.
		/// </summary>
		public Filter(DataMap dataMap, string filter, string sqlTransformation)
		{
			_DataMap = dataMap;
			_Type = FilterType.Include;
			_SqlTransformation = sqlTransformation;
			// Null or empty text still sets _Value, as an empty single value.
			if(string.IsNullOrEmpty(filter))
			{
				_Value = new Value(_DataMap, "");
				return;
			}
			
			int c = 0;
			// Only a leading '!' counts. It is stripped before scanning so that the positions
			// below refer to the remainder.
			if(filter[c] == '!')
			{
				_Type = FilterType.Exclude;
				c++;
				filter = filter.Substring(c);
				c = 0;
			}
			
			int s = 0;
			while(c < filter.Length)
			{
				char ch = filter[c];
				c++;
				switch(s)
				{
					#region Start of value

					case 0:
						if(ch == '`')
						{
							s = 1;
						}
						else if(ch == '.')
						{
							s = 2;
						}
						break;

					#endregion

					#region Escape character

					case 1:
						s = 0;
						break;

					#endregion

					#region Dot

					case 2:
						if(ch == '.')
						{
							// c is one past the second dot. For "..5", c == 2, giving an end bound
							// "5" only. For "3..", c equals the length, giving a start bound "3"
							// only. For "10..20", c == 4, so the start is Substring(0, 2) "10" and
							// the end is Substring(4) "20".
							if(c == 2)
							{
								_EndValue = new Value(dataMap, filter.Substring(c));
								return;
							}
							else if(c == filter.Length)
							{
								_StartValue = new Value(dataMap, filter.Substring(0, c - 2));
								return;
							}
							else
							{
								_StartValue = new Value(dataMap, filter.Substring(0, c - 2));
								_EndValue = new Value(dataMap, filter.Substring(c));
								return;
							}
						}
						else
						{
							s = 0;
						}
						break;
						
					#endregion
				}
			}
			
			// Reached when no ".." was found, including text with a single dot such as "1.5".
			_Value = new Value(dataMap, filter);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Valid only for single-value filters, since _Value is null for ranges. Reading it
		/// triggers the Value's conversion.
		/// </summary>
		public object EqualityValue
		{
			get{return _Value.EqualityValue;}
		}
		
		/// <summary>
		/// True only when none of the three values is set.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				return
					_Value == null &&
					_StartValue == null && _EndValue == null;
			}
		}

		public bool IsEquality
		{
			// Reading IsPattern triggers the conversion, so text that doesn't parse as the
			// column's type throws here.
			get{return _Value != null && !_Value.IsPattern;}
		}

		public bool Prefiltered
		{
			get
			{
				return _Prefiltered;
			}
			set
			{
				_Prefiltered = value;
			}
		}

		public FilterType Type
		{
			get
			{
				return _Type;
			}
		}
		
		#endregion
		
		#region Methods

		/// <summary>
		/// Chooses a selector from the parsed shape. A lone "*" pattern becomes a null test whose
		/// sense follows Include or Exclude. Other patterns become Like using the strategy Pattern
		/// chose, and plain values become Equal. Ranges become &gt;=, &lt;= or Between on the
		/// converted bounds.
		/// </summary>
		public ISelector DataViewSelect()
		{
			if(this.IsEmpty)
			{
				return new True();
			}
			
			if(_Value != null)
			{
				if(_Value.IsPattern)
				{
					// The IsPattern check matters because ToString drops backticks: an escaped
					// "`*" also prints "*" but is a literal.
					if(_Value.ToString() == "*")
					{
						if(_Type == FilterType.Include)
						{
							return new NotNull();
						}
						return new Null();
					}
					
					// Pattern sets exactly one of Regex, Suffix, Substring or Prefix, so Prefix is
					// what remains when the other three are null.
					Value.Pattern pattern = (Value.Pattern)_Value.EqualityValue;
					if(pattern.Regex != null)
					{
						return new Like(pattern.Regex);
					}
					if(pattern.Suffix != null)
					{
						return new Like(pattern.Suffix, Like.SubstringMatch.Suffix);
					}
					if(pattern.Substring != null)
					{
						return new Like(pattern.Substring, Like.SubstringMatch.Substring);
					}
					return new Like(pattern.Prefix);
				}
				return new Equal(_Value.EqualityValue);
			}
			else if(_StartValue != null && _EndValue == null)
			{
				return new GreaterThanOrEqual(_StartValue.EqualityValue);
			}
			else if(_StartValue == null && _EndValue != null)
			{
				return new LessThanOrEqual(_EndValue.EqualityValue);
			}
			else
			{
				return new Between(_StartValue.EqualityValue, _EndValue.EqualityValue);
			}
		}

		/// <summary>
		/// Maps the raw row through the DataMap, passing the transpose name, the transpose value
		/// and the error flag. It then applies the single-value test below to the result.
		/// </summary>
		public bool Includes(object[] sourceRow, string transposeName, object transposeValue, bool ignoreTypeConversionErrors)
		{
			if(_Prefiltered)
			{
				return true;
			}
			
			if(this.IsEmpty)
			{
				return _Type == FilterType.Include;
			}
			
			return this.Includes(_DataMap.MapValue((ScriptClosureParameterValues)sourceRow, transposeName, transposeValue, ignoreTypeConversionErrors));
		}

		public bool Includes(object value)
		{
			if(_Prefiltered)
			{
				return true;
			}
			
			if(this.IsEmpty)
			{
				return _Type == FilterType.Include;
			}
			
			// A null value is accepted only by an Exclude "*" filter, matching the IS NULL SQL
			// form. This check must come before the Value calls, which read the value's type.
			if(value == null)
			{
				return _Type == FilterType.Exclude && _Value != null && _Value.ToString() == "*";
			}
			
			if(_Value != null)
			{
				if(_Value.IsPattern && _Type == FilterType.Exclude && _Value.ToString() == "*")
				{
					return false;
				}
				if(_Value.IsPattern && _Type == FilterType.Include && _Value.ToString() == "*")
				{
					return true;
				}
				// Equals converts the filter text on first use, then compares or pattern-matches.
				return _Value.Equals(value);
			}
			else if(_StartValue != null && _EndValue == null)
			{
				// CompareTo orders the bound against the value, so <= 0 means value >= start.
				// Example: start 10 and value 12 give a negative result, so 12 is included.
				return _StartValue.CompareTo(value) <= 0;
			}
			else if(_StartValue == null && _EndValue != null)
			{
				return _EndValue.CompareTo(value) >= 0;
			}
			else
			{
				return _StartValue.CompareTo(value) <= 0 && _EndValue.CompareTo(value) >= 0;
			}
		}

		/// <summary>
		/// Run through the initialization attribute. Reads the compiled grammar from the assembly's
		/// manifest resource, and the using block disposes the reader.
		/// </summary>
		[Dralenex.System.InvokeDuringInitialization()]
		private static void __Initialize()
		{
			using(global::System.IO.BinaryReader reader =
				new global::System.IO.BinaryReader(global::System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Dralenex.Select.Util.Filter.cgt")))
			{
				__FilterGrammar = new GoldParser.Grammar(reader);
			}
		}

		#endregion

		#endregion

		#region Public

		/// <summary>
		/// Single-value filters only: registers the value, or its LIKE text, with the manager.
		/// </summary>
		public string SetSqlParameter(ISqlParameterManager parameterManager)
		{
			return _Value.SetSqlParameter(parameterManager);
		}

		public string SqlExpression(DataSource dataSource, ISqlParameterManager parameterManager)
		{
			return this.SqlExpression(dataSource, null, parameterManager);
		}

		/// <summary>
		/// Builds "column operator parameter" text. The column is the DataMap's SQL, optionally
		/// passed through the "?" transformation and wrapped in aggregate(...). Each parameter is
		/// written as the manager's returned string between colons. Each SetSqlParameter call sits
		/// in one branch of a conditional, so every value is registered once. Example: with
		/// "UPPER(?)", column NAME and an equality value, the result is "UPPER(NAME) = UPPER(:p:)",
		/// where p is the returned string.
		/// </summary>
		public string SqlExpression(DataSource dataSource, string aggregate, ISqlParameterManager parameterManager)
		{
			// An empty filter yields a constant condition: false for Exclude, true for Include.
			if(this.IsEmpty)
			{
				if(_Type == FilterType.Exclude)
				{
					return "0 = 1";
				}
				else
				{
					return "1 = 1";
				}
			}
			
			StringBuilder sb = new StringBuilder();
			if(aggregate != null)
			{
				sb.Append(aggregate + "(");
			}
			sb.Append(_SqlTransformation == null ? _DataMap.MapSql(dataSource) : _SqlTransformation.Replace("?", _DataMap.MapSql(dataSource)));
			if(aggregate != null)
			{
				sb.Append(")");
			}
			
			if(_Value != null)
			{
				if(_Value.IsPattern)
				{
					if(_Value.ToString() == "*")
					{
						if(this.Type == FilterType.Include)
						{
							sb.Append(" IS NOT NULL");
						}
						else
						{
							sb.Append(" IS NULL");
						}
					}
					else
					{
						// ESCAPE '\' pairs with the backslashes that Pattern.SetSqlParameter puts
						// before literal %, _, [, ] and \.
						sb.Append(" LIKE " + 
							(_SqlTransformation == null ?
								":" + _Value.SetSqlParameter(parameterManager) + ":" :
								_SqlTransformation.Replace("?", ":" + _Value.SetSqlParameter(parameterManager) + ":")) +
								" ESCAPE '\\'");
					}
				}
				else
				{
					sb.Append(" = " +
						(_SqlTransformation == null ?
							":" + _Value.SetSqlParameter(parameterManager) + ":" :
							_SqlTransformation.Replace("?", ":" + _Value.SetSqlParameter(parameterManager) + ":")));
				}
			}
			else if(_StartValue != null && _EndValue == null)
			{
				sb.Append(" >= " +
					(_SqlTransformation == null ?
						":" + _StartValue.SetSqlParameter(parameterManager) + ":" :
						_SqlTransformation.Replace("?", ":" + _StartValue.SetSqlParameter(parameterManager) + ":")));
			}
			else if(_StartValue == null && _EndValue != null)
			{
				sb.Append(" <= " +
					(_SqlTransformation == null ?
						":" + _EndValue.SetSqlParameter(parameterManager) + ":" :
						_SqlTransformation.Replace("?", ":" + _EndValue.SetSqlParameter(parameterManager) + ":")));
			}
			else
			{
				sb.Append(" BETWEEN " +
					(_SqlTransformation == null ?
						":" + _StartValue.SetSqlParameter(parameterManager) + ":" :
						_SqlTransformation.Replace("?", ":" + _StartValue.SetSqlParameter(parameterManager) + ":")) + " AND " +
					(_SqlTransformation == null ?
						":" + _EndValue.SetSqlParameter(parameterManager) + ":" :
						_SqlTransformation.Replace("?", ":" + _EndValue.SetSqlParameter(parameterManager) + ":")));
			}
			
			return sb.ToString();
		}

		#region Nested Types

		/// <summary>
		/// Keeps the filter text as characters tagged with whether a backtick preceded them. _Value
		/// is converted on first use, because when the DataMap's type is Other the type can come
		/// from the first value compared.
		/// </summary>
		private class Value:
			IComparable
		{
			#region Constructors

			public Value(DataMap dataMap, string s)
			{
				_DataMap = dataMap;
				
				_Characters = new List<ValueChar>();
				bool e = false;
				// A backtick escapes the next character and is itself dropped; a trailing backtick
				// escapes nothing. Example: "a`*b" stores a, * and b, with only * escaped.
				foreach(char c in s)
				{
					if(c == '`')
					{
						e = true;
					}
					else
					{
						_Characters.Add(new ValueChar(){Character = c, Escaped = e});
						e = false;
					}
				}
			}

			#endregion

			#region Properties

			public bool IsPattern
			{
				get
				{
					if(_Value == null)
					{
						_Initialize(DataType.Other);
					}
					
					return _Value is Pattern;
				}
			}
			
			#endregion
			
			#region Methods

			#region IComparable Members
			
			/// <summary>
			/// When the DataMap's type is Other, the type falls back to one derived from o's
			/// runtime type. A ScriptException passed in place of a value is rethrown. Only String,
			/// Number and Date compare; any other type throws NotSupportedException.
			/// </summary>
			public int CompareTo(object o)
			{
				if(_Value == null)
				{
					_Initialize((DataType)o.GetType());
				}
				
				if(o is ScriptException)
				{
					throw (ScriptException)o;
				}
				
				switch(_DataType.Code)
				{
					case DataTypeCode.String:
						return Dralenex.System.Configuration.StringComparer.Compare(_Value, o);

					case DataTypeCode.Number:
						if(o is decimal)
						{
							return ((decimal)_Value).CompareTo((decimal)o);
						}
						return ((decimal)_Value).CompareTo(Convert.ToDecimal(o));

					case DataTypeCode.Date:
						if(o is DateTime)
						{
							return ((DateTime)_Value).CompareTo((DateTime)o);
						}
						return ((DateTime)_Value).CompareTo(Convert.ToDateTime(o));
					
					default:
						throw new NotSupportedException();
				}
			}

			#endregion

			#region Object Members

			/// <summary>
			/// Uses the same first-use setup as CompareTo. Patterns on String or Number columns
			/// match o's string form; otherwise o is converted to the filter's type before
			/// comparing.
			/// </summary>
			public override bool Equals(object o)
			{
				if(_Value == null)
				{
					_Initialize((DataType)o.GetType());
				}
				
				if(o is ScriptException)
				{
					throw (ScriptException)o;
				}
				
				switch(_DataType.Code)
				{
					case DataTypeCode.String:
						if(_Value is Pattern)
						{
							return((Pattern)_Value).Matches(Convert.ToString(o));
						}
						else
						{
							return Dralenex.System.Configuration.StringComparer.Equals(_Value, o);
						}
					
					case DataTypeCode.Number:
						if(_Value is Pattern)
						{
							return ((Pattern)_Value).Matches(Convert.ToString(o));
						}
						if(o is decimal)
						{
							return ((decimal)_Value).Equals((decimal)o);
						}
						return ((decimal)_Value).Equals(Convert.ToDecimal(o));
					
					case DataTypeCode.Date:
						if(o is DateTime)
						{
							return ((DateTime)_Value).Equals((DateTime)o);
						}
						return ((DateTime)_Value).Equals(Convert.ToDateTime(o));
					
					case DataTypeCode.Boolean:
						if(o is bool)
						{
							return ((bool)_Value).Equals((bool)o);
						}
						return ((bool)_Value).Equals(Convert.ToBoolean(o));
					
					default:
						throw new NotSupportedException();
				}
			}

			public override int GetHashCode()
			{
				if(_Value == null)
				{
					_Initialize(DataType.Other);
				}
				
				return _Value.GetHashCode();
			}
			
			#endregion
			
			public object EqualityValue
			{
				get
				{
					if(_Value == null)
					{
						_Initialize(DataType.Other);
					}
					return _Value;
				}
			}

			/// <summary>
			/// _DataType is resolved once, and the default applies only when the map's type is
			/// Other. Wildcards produce a Pattern whatever the type; otherwise the text is
			/// converted. A FormatException becomes an ApplicationException naming the text and the
			/// type.
			/// </summary>
			private void _Initialize(DataType defaultDataType)
			{
				if(_DataType == null)
				{
					_DataType = _DataMap.DataType;
				}
				if(_DataType == DataType.Other)
				{
					_DataType = defaultDataType;
				}

				try
				{
					Pattern p = new Pattern(this);
					if(p.WildcardCount > 0)
					{
						_Value = p;
					}
					else
					{
						switch(_DataType.Code)
						{
							case DataTypeCode.String:
								_Value = this.ToString();
								break;
	
							case DataTypeCode.Number:
								_Value = Convert.ToDecimal(this.ToString());
								break;

							case DataTypeCode.Date:
								_Value = Convert.ToDateTime(this.ToString());
								break;

							case DataTypeCode.Boolean:
								// Only "N" or "False", ignoring case, give false. For example,
								// "Y", "Yes" and "" all give true.
								_Value = !this.ToString().Equals("N", StringComparison.OrdinalIgnoreCase) && !this.ToString().Equals("False", StringComparison.OrdinalIgnoreCase);
								break;
					
							default:
								throw new NotSupportedException();
						}
					}
				}
				catch (FormatException)
				{
					throw new ApplicationException("'" + this.ToString() +
						"' is not a valid " +  _DataType.ToString() + " value.");
				}
			}

			public string SetSqlParameter(ISqlParameterManager parameterManager)
			{
				if(_Value == null)
				{
					_Initialize(DataType.Other);
				}
				
				if(_Value is Pattern)
				{
					return ((Pattern)_Value).SetSqlParameter(parameterManager);
				}
				else
				{
					return parameterManager.SetParameter(_Value);
				}
			}

			/// <summary>
			/// Escape flags are dropped, so "`*" and "*" both print as "*".
			/// </summary>
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				foreach(ValueChar c in _Characters)
				{
					sb.Append(c.Character);
				}
				return sb.ToString();
			}

			#endregion

			#region Nested Types

			private struct ValueChar
			{
				public char Character;
				public bool Escaped;
			}

			#region Pattern

			/// <summary>
			/// Turns unescaped '%' or '*' into many-character wildcards and '?' into one-character
			/// wildcards, then picks a strategy. One trailing wildcard gives a prefix ("abc*" →
			/// "abc"), and one leading wildcard gives a suffix. Exactly two wildcards, at both
			/// ends, give a substring ("*abc*" → "abc"). Anything else becomes a regex ("a*b" →
			/// "a.*b"). A lone "*" is a prefix of "".
			/// </summary>
			internal class Pattern
			{
				#region Constructors

				public Pattern(Value value)
				{
					_Characters = new List<PatternChar>();
					foreach(ValueChar c in value._Characters)
					{
						if((c.Character == '%' || c.Character == '*') && !c.Escaped)
						{
							_Characters.Add(new PatternChar(){Wildcard = Wildcard.Many});
							_WildcardCount++;
						}
						else if(c.Character == '?' && !c.Escaped)
						{
							_Characters.Add(new PatternChar(){Wildcard = Wildcard.One});
							_WildcardCount++;
						}
						else
						{
							_Characters.Add(new PatternChar(){Character = c.Character});
						}
					}

					if(_WildcardCount == 1 && _Characters[_Characters.Count - 1].Wildcard == Wildcard.Many)
					{
						StringBuilder prefix = new StringBuilder();
						for(int i = 0; i != _Characters.Count - 1; i++)
						{
							prefix.Append(_Characters[i].Character);
						}
						_Prefix = prefix.ToString();
					}
					else if(_WildcardCount == 1 && _Characters[0].Wildcard == Wildcard.Many)
					{
						StringBuilder suffix = new StringBuilder();
						for(int i = 1; i != _Characters.Count; i++)
						{
							suffix.Append(_Characters[i].Character);
						}
						_Suffix = suffix.ToString();
					}
					else if(_WildcardCount == 2 && _Characters[0].Wildcard == Wildcard.Many && _Characters[_Characters.Count - 1].Wildcard == Wildcard.Many)
					{
						StringBuilder substring = new StringBuilder();
						for(int i = 1; i != _Characters.Count - 1; i++)
						{
							substring.Append(_Characters[i].Character);
						}
						_Substring = substring.ToString();
					}
					else
					{
						StringBuilder r = new StringBuilder();
						// Regex metacharacters in this list get a backslash so that they match
						// literally.
						char[] b = new char[]{'.', '$', '^', '{', '[', '(', '|', ')', '*', '+', '?', '\\'};
						foreach(PatternChar c in _Characters)
						{
							if(c.Wildcard == Wildcard.Many)
							{
								r.Append(".*");
							}
							else if(c.Wildcard == Wildcard.One)
							{
								// ".?" accepts zero or one character.
								r.Append(".?");
								}
							else
							{
								if(Array.IndexOf(b, c.Character) != -1)
								{
									r.Append('\\');
								}
								r.Append(c.Character);
							}
						}
						_Regex = new Regex(r.ToString(), RegexOptions.Compiled | RegexOptions.Singleline | Dralenex.System.Configuration.RegexOptions);
					}
				}
					
				#endregion

				#region Properties
				
				public string Prefix
				{
					get{return _Prefix;}
				}
				
				public Regex Regex
				{
					get{return _Regex;}
				}
				
				public string Substring
				{
					get{return _Substring;}
				}
				
				public string Suffix
				{
					get{return _Suffix;}
				}
				
				public int WildcardCount
				{
					get{return _WildcardCount;}
				}
				
				#endregion
				
				#region Methods

				/// <summary>
				/// Prefix, suffix and substring tests ignore case using the invariant culture. The
				/// regex is unanchored, so a match counts only when it starts at 0 and covers the
				/// whole value.
				/// </summary>
				public bool Matches(string value)
				{
					if(value == null)
					{
						return false;
					}
					
					if(_Prefix != null)
					{
						return value.StartsWith(_Prefix, StringComparison.InvariantCultureIgnoreCase);
					}
					else if(_Suffix != null)
					{
						return value.EndsWith(_Suffix, StringComparison.InvariantCultureIgnoreCase);
					}
					else if(_Substring != null)
					{
						return value.IndexOf(_Substring, StringComparison.InvariantCultureIgnoreCase) != -1;
					}
					else
					{
						Match match = _Regex.Match(value);
						return match.Success && match.Index == 0 && match.Length == value.Length;
					}
				}
				
				/// <summary>
				/// Renders the LIKE text: wildcards become % and _, and literal [, ], %, _ and \
				/// are preceded by a backslash. Example: "a_b*" gives "a\_b%".
				/// </summary>
				public string SetSqlParameter(ISqlParameterManager parameterManager)
				{
					StringBuilder s = new StringBuilder();
					foreach(PatternChar c in _Characters)
					{
						if(c.Wildcard == Wildcard.Many)
						{
							s.Append('%');
						}
						else if(c.Wildcard == Wildcard.One)
						{
							s.Append('_');
						}
						else if(c.Character == '[' || c.Character == ']' || c.Character == '%' || c.Character == '_' || c.Character == '\\')
						{
							s.Append('\\');
							s.Append(c.Character);
						}
						else
						{
							s.Append(c.Character);
						}
					}
					return parameterManager.SetParameter(s.ToString());
				}

				#endregion

				#region Fields

				private List<PatternChar> _Characters;
				private int _WildcardCount;
				private string _Prefix;
				private string _Suffix;
				private string _Substring;
				private Regex _Regex;

				#endregion
			}
			
			enum Wildcard
			{
				Many,
				One
			}

			struct PatternChar
			{
				public char Character;
				/// <summary>
				/// Null for a literal character; Character is left unset for wildcards.
				/// </summary>
				public Wildcard? Wildcard;
			}

			#endregion

			#endregion

			#region Fields

			private DataMap _DataMap;
			private DataType _DataType;
			private List<ValueChar> _Characters;
			/// <summary>
			/// Null until _Initialize runs, then a Pattern, string, decimal, DateTime or bool.
			/// </summary>
			private object _Value;

			#endregion
		}

		#endregion

		#endregion
	}

}
