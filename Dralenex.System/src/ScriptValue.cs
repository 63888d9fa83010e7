using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Xml.XPath;

namespace Dralenex.System
{
	/// <summary>
	/// Represents a strongly typed value for use within scripting.
	/// </summary>
	public sealed class ScriptValue : IComparable
	{
		#region Private Fields
		
		private ScriptType    _Type;
		
		/// <summary>
		/// The single sentinel that marks a null value of any type. Empty strings and empty lists
		/// are stored as this sentinel too, so IsNull is true for them and the As methods return
		/// null.
		/// </summary>
		private static object __NullValue = new object();
		private object        _Value;
		
		#endregion
		#region Private Constructors
		
		private ScriptValue(ScriptType type)
		{
			_Type  = type;
			_Value = __NullValue;
		}
		
		private ScriptValue(ScriptType type, object value)
		{
			_Type  = type;
			_Value = value;
		}
		
		#endregion
		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of the ScriptValue class.
		/// </summary>
		public ScriptValue(object value)
		{
			if (value == null || value == DBNull.Value)
			{
				// A system null or DBNull becomes the shared null with the list type, the same as
				// ScriptValue.Null.
				_Type  = ScriptType.List;
				_Value = __NullValue;
			}
			else if (value is ScriptValue)
			{
				_Type  = ((ScriptValue)value)._Type;
				_Value = ((ScriptValue)value)._Value;
			}
			else if (value is string)
			{
				_Type  = ScriptType.String;
				_Value = !String.IsNullOrEmpty((string)value) ? value : __NullValue;
			}
			else if (value is decimal)
			{
				_Type  = ScriptType.Number;
				_Value = value;
			}
			else if (value is DateTime)
			{
				_Type  = ScriptType.Date;
				_Value = value;
			}
			else if (value is bool)
			{
				_Type  = ScriptType.Boolean;
				_Value = value;
			}
			else if (value is List<ScriptValue>)
			{
				_Type  = ScriptType.List;
				_Value = ((List<ScriptValue>)value).Count > 0 ? value : __NullValue;
			}
			else if (value is Exception)
			{
				_Type  = ScriptType.Error;
				// Stores the exception wrapped as a ScriptException, because the As methods and
				// comparisons cast the stored value to ScriptException when they throw it.
				_Value = ((Exception)value).Wrap<ScriptException>();
			}
			else if (value is byte)
			{
				_Type  = ScriptType.Number;
				_Value = (decimal)(byte)value;
			}
			else if (value is int)
			{
				_Type  = ScriptType.Number;
				_Value = (decimal)(int)value;
			}
			else if (value is float)
			{
				_Type  = ScriptType.Number;
				_Value = (decimal)(Single)value;
			}
			else if (value is double)
			{
				_Type  = ScriptType.Number;
				_Value = (decimal)(Double)value;
			}
			else if (value is Identifier)
			{
				_Type  = ScriptType.String;
				_Value = ((Identifier)value).Value ?? __NullValue;
			}
			else if (value is NumericString)
			{
				_Type  = ScriptType.String;
				_Value = value.ToString();
			}
			else if (value is Url)
			{
				_Type  = ScriptType.Url;
				_Value = value;
			}
			else if (value is Lambda)
			{
				_Type  = ScriptType.Lambda;
				_Value = value;
			}
			else if (value is XPathNavigator)
			{
				_Type  = ScriptType.String;
				_Value = ((XPathNavigator)value).OuterXml;
			}
			else if (value is IEnumerable)
			{
				_Type     = ScriptType.List;
				var list  = new List<ScriptValue>();
				// Each item is converted recursively, so nested sequences become nested lists;
				// strings never reach this branch because they are matched earlier.
				foreach (var child in (IEnumerable)value)
				{
					list.Add(new ScriptValue(child));
				}
				_Value = list.Count > 0 ? list : __NullValue;
			}
			else
			{
				_Type  = ScriptType.Error;
				// Unsupported system types give an error value instead of an exception, so
				// construction itself never fails on them.
				_Value = new ScriptException("A system value of type '" + value.GetType().FullName + "' cannot be converted to a script value.");
			}
		}

		#endregion
		#region Public Operator Overloads
		
		/// <summary>
		/// Converts a boolean system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(bool b)
		{
			return new ScriptValue(ScriptType.Boolean, b);
		}
		
		/// <summary>
		/// Converts a date system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(DateTime d)
		{
			return new ScriptValue(ScriptType.Date, d);
		}
		
		/// <summary>
		/// Converts a number system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(decimal n)
		{
			return new ScriptValue(ScriptType.Number, n);
		}
		
		/// <summary>
		/// Converts a number system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(int n)
		{
			return new ScriptValue(ScriptType.Number, (decimal)n);
		}
		
		/// <summary>
		/// Converts a number system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(long n)
		{
			return new ScriptValue(ScriptType.Number, (decimal)n);
		}

		/// <summary>
		/// Converts a string system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(string s)
		{
			return new ScriptValue(ScriptType.String, !String.IsNullOrEmpty(s) ? s : __NullValue);
		}

		/// <summary>
		/// Converts a NumericString system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(NumericString s)
		{
			return new ScriptValue(ScriptType.String, s.ToString());
		}
		
		/// <summary>
		/// Converts a list system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(List<ScriptValue> l)
		{
			return new ScriptValue(ScriptType.List, l.Count > 0 ? l : __NullValue);
		}
		
		/// <summary>
		/// Converts a list system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(List<bool> l)
		{
			return new ScriptValue(ScriptType.List, l.Count > 0 ? l.ConvertAll(b => (ScriptValue)b) : __NullValue);
		}
		
		/// <summary>
		/// Converts a list system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(List<DateTime> l)
		{
			return new ScriptValue(ScriptType.List, l.Count > 0 ? l.ConvertAll(d => (ScriptValue)d) : __NullValue);
		}
		
		/// <summary>
		/// Converts a list system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(List<decimal> l)
		{
			return new ScriptValue(ScriptType.List, l.Count > 0 ? l.ConvertAll(n => (ScriptValue)n) : __NullValue);
		}
		
		/// <summary>
		/// Converts a list system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(List<int> l)
		{
			return new ScriptValue(ScriptType.List, l.Count > 0 ? l.ConvertAll(n => (ScriptValue)n) : __NullValue);
		}
		
		/// <summary>
		/// Converts a list system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(List<string> l)
		{
			return new ScriptValue(ScriptType.List, l.Count > 0 ? l.ConvertAll(s => (ScriptValue)s) : __NullValue);
		}
		
		/// <summary>
		/// Converts a Url system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(Url url)
		{
			return new ScriptValue(ScriptType.Url, url);
		}
		
		/// <summary>
		/// Converts a Lambda system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(Lambda lambda)
		{
			return new ScriptValue(ScriptType.Lambda, lambda);
		}
		
		/// <summary>
		/// Converts an Xml system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(XPathNavigator xml)
		{
			return new ScriptValue(ScriptType.String, xml.OuterXml);
		}

		/// <summary>
		/// Converts an Exception system value to a ScriptValue.
		/// </summary>
		public static implicit operator ScriptValue(Exception e)
		{
			// Stores the exception wrapped as a ScriptException, because the throw sites cast the
			// stored value to ScriptException.
			return new ScriptValue(ScriptType.Error, e.Wrap<ScriptException>());
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns a nullable bool of the script value.
		/// </summary>
		public bool? AsBool()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsBoolean)
			{
				return (bool)_Value;
			}
			
			if (IsError)
			{
				throw (ScriptException)_Value;
			}
			
			return __Converted(ToBoolean(), "boolean").AsBool();
		}
		
		/// <summary>
		/// Returns a nullable datetime of the script value.
		/// </summary>
		public DateTime? AsDateTime()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsDate)
			{
				return (DateTime)_Value;
			}

			if (IsError)
			{
				throw (ScriptException)_Value;
			}

			return __Converted(ToDate(), "date").AsDateTime();
		}

		/// <summary>
		/// Returns a nullable decimal of the script value.
		/// </summary>
		public decimal? AsDecimal()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsNumber)
			{
				return (decimal)_Value;
			}

			if (IsError)
			{
				throw (ScriptException)_Value;
			}

			return __Converted(ToNumber(), "number").AsDecimal();
		}

		/// <summary>
		/// Returns a nullable int of the script value.
		/// </summary>
		public int? AsInt()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsNumber)
			{
				return Convert.ToInt32((decimal)_Value);
			}

			if (IsError)
			{
				throw (ScriptException)_Value;
			}

			return __Converted(ToNumber(), "number").AsInt();
		}

		/// <summary>
		/// Returns a lambda of the script value.
		/// </summary>
		public Lambda AsLambda()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsLambda)
			{
				return (Lambda)_Value;
			}
			
			if (IsError)
			{
				throw (ScriptException)_Value;
			}
			
			throw new ScriptException("A script value of type '" + _Type + "' cannot be converted to a lambda.");
		}
		
		/// <summary>
		/// Returns a list of the script value.
		/// </summary>
		public List<ScriptValue> AsList()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsList)
			{
				return (List<ScriptValue>)_Value;
			}
			
			if (IsError)
			{
				throw (ScriptException)_Value;
			}
			
			return __Converted(ToList(), "list").AsList();
		}

		/// <summary>
		/// Returns an object of the script value.
		/// </summary>
		public object AsObject()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsBoolean || IsDate || IsNumber || IsString || IsUrl || IsLambda)
			{
				return _Value;
			}

			if (IsError)
			{
				throw (ScriptException)_Value;
			}
			
			return Reduce().AsObject();
		}

		/// <summary>
		/// Returns a string of the script value.
		/// </summary>
		public string AsString()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsString)
			{
				return (string)_Value;
			}
			
			if (IsError)
			{
				throw (ScriptException)_Value;
			}
			
			return __Converted(ToString(), "string").AsString();
		}

		/// <summary>
		/// Returns a system type of the script value.
		/// </summary>
		public object AsType(Type type)
		{
			if (IsNull)
			{
				return null;
			}
			
			if (type == typeof(object))
			{
				return AsObject();
			}

			if (type == typeof(string))
			{
				return AsString();
			}

			if (type == typeof(int))
			{
				return AsInt();
			}

			if (type == typeof(decimal))
			{
				return AsDecimal();
			}

			if (type == typeof(bool))
			{
				return AsBool();
			}

			if (type == typeof(DateTime))
			{
				return AsDateTime();
			}

			if (type == typeof(Url))
			{
				return AsUrl();
			}

			if (type == typeof(Lambda))
			{
				return AsLambda();
			}

			if (type == typeof(List<ScriptValue>))
			{
				return AsList();
			}

			if (type == typeof(List<string>))
			{
				return AsList().ConvertAll(v => v.AsString());
			}

			if (type == typeof(List<int>))
			{
				// Null items become zero, false or DateTime.MinValue in the typed lists, so those
				// lists never lose a position.
				return AsList().ConvertAll(v => v.AsInt() ?? 0);
			}

			if (type == typeof(List<decimal>))
			{
				return AsList().ConvertAll(v => v.AsDecimal() ?? 0);
			}

			if (type == typeof(List<bool>))
			{
				return AsList().ConvertAll(v => v.AsBool() ?? false);
			}

			if (type == typeof(List<DateTime>))
			{
				return AsList().ConvertAll(v => v.AsDateTime() ?? DateTime.MinValue);
			}

			if (type == typeof(List<object>))
			{
				return AsList().ConvertAll(v => v.AsObject());
			}

			throw new ScriptException("A script value cannot be converted to system type '" + type.FullName + "'.");
		}
		
		/// <summary>
		/// Returns a url of the script value.
		/// </summary>
		public Url AsUrl()
		{
			if (IsNull)
			{
				return null;
			}
			
			if (IsUrl)
			{
				return (Url)_Value;
			}
			
			if (IsError)
			{
				throw (ScriptException)_Value;
			}
			
			return __Converted(ToUrl(), "url").AsUrl();
		}
		
		/// <summary>
		/// Returns the script boolean value that represents the outcome of a comparison of two script values.
		/// </summary>
		/// <param name="l">The left operand.</param>
		/// <param name="r">The right operand.</param>
		/// <param name="comparison">Possible values are '=', '!=', '&lt;', '&lt;=', '&gt;', and '&gt;='.</param>
		/// <returns>A boolean.</returns>
		public static ScriptValue Compare(ScriptValue l, ScriptValue r, String comparison)
		{
			if (l.IsError)
			{
				return l;
			}
			
			if (r.IsError)
			{
				return r;
			}
			
			switch (comparison)
			{
				case "=":
					return (ScriptValue)__Equals(l, r);
				case "!=":
					return (ScriptValue)!__Equals(l, r);
				case "<":
					return (ScriptValue)__Precedes(l, r);
				case ">=":
					// Negating strict precedence gives ">=" only for types with a strict order;
					// for booleans both helpers return false, so "<=" and ">=" are always true
					// there.
					return (ScriptValue)!__Precedes(l, r);
				case ">":
					return (ScriptValue)__Succeeds(l, r);
				case "<=":
					return (ScriptValue)!__Succeeds(l, r);
				default:
					throw new ScriptException("'" + comparison + "' is not a valid comparison. Valid comparisons are '=', '!=', '<', '<=', '>', and '>='.");
			}
		}
		
		/// <summary>
		/// Compares this instance to a specified object or boxed value type and 
		/// returns an integer that indicates whether this instance precedes, follows, 
		/// or appears in the same position in the sort order as the specified value.
		/// </summary>
		public int CompareTo(object o)
		{
			return CompareTo(new ScriptValue(o));
		}

		/// <summary>
		/// Compares this instance to a specified object or boxed value type and 
		/// returns an integer that indicates whether this instance precedes, follows, 
		/// or appears in the same position in the sort order as the specified value.
		/// </summary>
		public int CompareTo(ScriptValue v)
		{
			// Sort order is built from equality and precedence, so any exception these raise, such
			// as for errors or lambdas, is raised from CompareTo as well.
			if (__Equals(this, v))
			{
				return 0;
			}

			if (__Precedes(this, v))
			{
				return -1;
			}

			return 1;
		}

		/// <summary>
		/// Creates a strongly typed script value from a given system object.
		/// </summary>
		[Obsolete]
		public static ScriptValue Create(object value)
		{
			return new ScriptValue(value);
		}

		/// <summary>
		/// Determines whether the specified object is equal to the current object.
		/// </summary>
		public override bool Equals(object o)
		{
			return Equals(new ScriptValue(o));
		}

		/// <summary>
		/// Determines whether the specified object is equal to the current object.
		/// </summary>
		public bool Equals(ScriptValue v)
		{
			return __Equals(this, v);
		}
		
		/// <summary>
		/// Returns the script boolean value that represents the outcome of an equals comparison of two script values.
		/// </summary>
		/// <param name="l">The left operand.</param>
		/// <param name="r">The right operand.</param>
		/// <returns>A boolean.</returns>
		public static ScriptValue Equals(ScriptValue l, ScriptValue r)
		{
			return Compare(l, r, "=");
		}

		/// <summary>
		/// A conversion that hands back this value's own type has nothing to convert to, so the As
		/// method would call itself without end; that is refused.
		/// </summary>
		private ScriptValue __Converted(ScriptValue value, string typeName)
		{
			if (value.IsType(_Type))
			{
				throw new ScriptException("A script value of type '" + _Type + "' cannot be converted to a " + typeName + ".");
			}
			return value;
		}

		private static bool __Equals(ScriptValue l, ScriptValue r)
		{
			if (l.IsError)
			{
				// Convert errors to exceptions.
				throw (ScriptException)l._Value; 
			}

			if (r.IsError)
			{
				// Convert errors to exceptions.
				throw (ScriptException)r._Value; 
			}

			// A null right operand is equal only to a null left operand of any type; this check
			// must come before Reduce and ToType, which need a non-null right value.
			if (r.IsNull)
			{
				return l.IsNull;
			}
			
			if (r.IsList)
			{
				r = r.Reduce();
			}
			
			// The left operand is always converted to the right operand's type, so comparison is
			// not symmetric; for example the string "1" against the number 1 is compared as
			// numbers, but the number 1 against the string "1" is compared as strings.
			if (!l.IsType(r._Type))
			{
				l = l.ToType(r._Type);
			}

			switch (l._Type.Code)
			{
				case ScriptTypeCode.Boolean:
					// A null left value that survived conversion is compared as the default of its
					// kind: false, DateTime.MinValue, zero or an empty string.
					return (!l.IsNull ? (bool)l._Value : default(bool)) == (bool)r._Value;
				case ScriptTypeCode.Date:
					return (!l.IsNull ? (DateTime)l._Value : DateTime.MinValue) == (DateTime)r._Value;
				case ScriptTypeCode.Number:
					return (!l.IsNull ? (decimal)l._Value : default(decimal)) == (decimal)r._Value;
				case ScriptTypeCode.String:
					return Configuration.StringComparer.Compare(!l.IsNull ? (string)l._Value : "", (string)r._Value) == 0;
				case ScriptTypeCode.Url:
					return Configuration.StringComparer.Compare(!l.IsNull ? l._Value.ToString() : "", r._Value.ToString()) == 0;
				default:
					throw new ScriptException("Script values of type '" + l._Type + "' and '" + r._Type + "' cannot be compared.");
			}
		}

		/// <summary>
		/// Returns a string representation of a script value using a given format.
		/// </summary>
		public string Format(string format)
		{
			// The format applies to the raw stored value; a null value gives an empty string, or
			// null when no format is given.
			return String.IsNullOrWhiteSpace(format) ? AsString() : (!IsNull ? String.Format("{0:" + format + "}", _Value) : "");
		}

		/// <summary>
		/// Serves as a hash function for a particular type.
		/// </summary>
		public override int GetHashCode()
		{
			if (IsError)
			{
				// Convert errors to exceptions.
				throw (ScriptException)_Value; 
			}
			
			if (IsNull)
			{
				return 0;
			}
			
			var value = this;
			if (IsList)
			{
				value = value.Reduce();
			}

			switch (value._Type.Code)
			{
				case ScriptTypeCode.Boolean:
					return ((bool)value._Value).GetHashCode();
				case ScriptTypeCode.Date:
					return ((DateTime)value._Value).GetHashCode();
				case ScriptTypeCode.Number:
					return ((decimal)value._Value).GetHashCode();
				case ScriptTypeCode.String:
					// Strings and urls hash with the same configured comparer used for equality,
					// so values that compare equal also hash equally.
					return Configuration.StringComparer.GetHashCode((string)value._Value);
				case ScriptTypeCode.Url:
					return Configuration.StringComparer.GetHashCode(value._Value.ToString());
				case ScriptTypeCode.Lambda:
					return ((Lambda)value._Value).GetHashCode();
				default:
					throw new ScriptException("Script values of type '" + _Type + "' cannot be compared.");
			}
		}

		/// <summary>
		/// The value is a scripting boolean.
		/// </summary>
		public bool IsBoolean
		{
			get
			{
				return _Type == ScriptType.Boolean;
			}
		}

		/// <summary>
		/// The value is a scripting datetime.
		/// </summary>
		public bool IsDate
		{
			get
			{
				return _Type == ScriptType.Date;
			}
		}

		/// <summary>
		/// The value is a scripting error.
		/// </summary>
		public bool IsError
		{
			get
			{
				return _Type == ScriptType.Error;
			}
		}

		/// <summary>
		/// The value is a scripting lambda.
		/// </summary>
		public bool IsLambda
		{
			get
			{
				return _Type == ScriptType.Lambda;
			}
		}

		/// <summary>
		/// The value is a scripting list.
		/// </summary>
		public bool IsList
		{
			get
			{
				return _Type == ScriptType.List;
			}
		}

		/// <summary>
		/// The value is scripting null.
		/// </summary>
		public bool IsNull
		{
			get
			{
				// Null is a per-kind state rather than a kind of its own: any type can hold the
				// shared sentinel, so a null string, a null number and an empty list are all null.
				// Reference equality against the one sentinel object is what makes the test work.
				return _Value == __NullValue;
			}
		}

		/// <summary>
		/// The value is a scripting number.
		/// </summary>
		public bool IsNumber
		{
			get
			{
				return _Type == ScriptType.Number;
			}
		}

		/// <summary>
		/// The value is a scripting string.
		/// </summary>
		public bool IsString
		{
			get
			{
				return _Type == ScriptType.String;
			}
		}

		/// <summary>
		/// The value is of a specified type.
		/// </summary>
		public bool IsType(ScriptType type)
		{
			return _Type == type;
		}

		/// <summary>
		/// The value is a scripting url.
		/// </summary>
		public bool IsUrl
		{
			get
			{
				return _Type == ScriptType.Url;
			}
		}
		
		internal static object NullValue
		{
			get
			{
				return __NullValue;
			}
		}

		private static bool __Precedes(ScriptValue l, ScriptValue r)
		{
			if (l.IsError)
			{
				// Convert errors to exceptions.
				throw (ScriptException)l._Value; 
			}
			
			if (r.IsError)
			{
				// Convert errors to exceptions.
				throw (ScriptException)r._Value; 
			}

			if (r.IsNull)
			{
				return false;
			}
			
			if (r.IsList)
			{
				r = r.Reduce();
			}
			
			if (!l.IsType(r._Type))
			{
				l = l.ToType(r._Type);
			}

			switch (l._Type.Code)
			{
				case ScriptTypeCode.Boolean:
					return false;
				case ScriptTypeCode.Date:
					return (!l.IsNull ? (DateTime)l._Value : DateTime.MinValue) < (DateTime)r._Value;
				case ScriptTypeCode.Number:
					return (!l.IsNull ? (decimal)l._Value : default(decimal)) < (decimal)r._Value;
				case ScriptTypeCode.String:
					// Relies on the configured comparer returning exactly -1 when less; a comparer
					// returning another negative number would make this false.
					return Configuration.StringComparer.Compare(!l.IsNull ? (string)l._Value : "", (string)r._Value) == -1;
				case ScriptTypeCode.Url:
					return Configuration.StringComparer.Compare(!l.IsNull ? l._Value.ToString() : "", r._Value.ToString()) == -1;
				default:
					throw new ScriptException("Script values of type '" + l._Type + "' and '" + r._Type + "' cannot be compared.");
			}
		}

		/// <summary>
		/// Returns a string representation of the value.
		/// </summary>
		public string Quote()
		{
			return Quote(false);
		}
		
		/// <summary>
		/// Returns a string representation of the value.
		/// </summary>
		public string Quote(bool doubleQuote)
		{
			if (IsError)
			{
				// Convert errors to exceptions.
				throw (ScriptException)_Value; 
			}

			if (doubleQuote)
			{
				if (IsNull)
				{
					return "{}";
				}

				switch (_Type.Code)
				{
					case ScriptTypeCode.Boolean:
						return "{" + ((bool)_Value ? "true" : "false") + "}";
					case ScriptTypeCode.Date:
						return "{#" + AsString() + "#}";
					case ScriptTypeCode.Number:
						return "{" + AsString() + "}";
					case ScriptTypeCode.String:
						// Single quotes inside text are doubled so that the quoted string stays
						// one literal.
						return "{'" + AsString().Replace("'", "''") + "'}";
					case ScriptTypeCode.Url:
						return "{'" + AsUrl().ToString().Replace("'", "''") + "'}";
					case ScriptTypeCode.List:
						var sb = new StringBuilder();
						var l  = (List<ScriptValue>)_Value;
						for (int i = 0; i < l.Count; i++)
						{
							if (sb.Length > 0)
							{
								sb.Append(", ");
							}
							
							if (l[i].IsNull)
							{
								// Null items are written as an empty quoted string, because the
								// quoted form has no literal for null inside a list.
								sb.Append("''");
							}
							else
							{
								switch (l[i]._Type.Code)
								{
									case ScriptTypeCode.Boolean:
										sb.Append((bool)l[i]._Value ? "true" : "false");
										break;
									case ScriptTypeCode.Date:
										sb.Append("#" + l[i].AsString() + "#");
										break;
									case ScriptTypeCode.Number:
										sb.Append(l[i].AsString());
										break;
									case ScriptTypeCode.String:
										sb.Append("'" + l[i].AsString().Replace("'", "''") + "'");
										break;
									case ScriptTypeCode.Url:
										sb.Append("'" + l[i].AsUrl().ToString().Replace("'", "''") + "'");
										break;
									default:
										throw new ScriptException("A script value of type '" + l[i]._Type + "' cannot be quoted.");
								}
							}
						}
						return "{" + sb.ToString() + "}";
					default:
						throw new ScriptException("A script value of type '" + _Type + "' cannot be quoted.");
				}
			}
			else
			{
				if (IsNull)
				{
					return "";
				}

				if (IsList)
				{
					var sb = new StringBuilder();
					var l  = (List<ScriptValue>)_Value;
					for (int i = 0; i < l.Count; i++)
					{
						if (sb.Length > 0)
						{
							sb.Append(",");
						}
						
						if (!l[i].IsNull)
						{
							// The unquoted form separates items with commas and escapes commas
							// inside an item with a backtick, so "a,b" is written as a`,b.
							sb.Append(l[i].AsString().Replace(",", "`,"));
						}
					}
					return sb.ToString();
				}
				else
				{
					return AsString().Replace(",", "`,");
				}
			}
		}

		/// <summary>
		/// Reduces the value to its scalar value.
		/// </summary>
		public ScriptValue Reduce()
		{
			if (IsList)
			{
				// Converts the whole list to the type of its first element, so a list reduces by
				// the kind of its head; for example a list of 2 and 3 reduces to the number 5,
				// because ToNumber sums the items. A null list never gets here from the comparison
				// helpers, since they return early on a null right operand.
				return ToType(((List<ScriptValue>)_Value)[0]._Type);
			}
			
			return this;
		}
		
		/// <summary>
		/// A ScriptType enum.
		/// </summary>
		public ScriptType ScriptType
		{
			get
			{
				return _Type;
			}
		}

		private static bool __Succeeds(ScriptValue l, ScriptValue r)
		{
			if (l.IsError)
			{
				// Convert errors to exceptions.
				throw (ScriptException)l._Value; 
			}
			
			if (r.IsError)
			{
				// Convert errors to exceptions.
				throw (ScriptException)r._Value; 
			}
			
			if (r.IsNull)
			{
				return false;
			}
			
			if (r.IsList)
			{
				r = r.Reduce();
			}
			
			if (!l.IsType(r._Type))
			{
				l = l.ToType(r._Type);
			}

			switch (l._Type.Code)
			{
				case ScriptTypeCode.Boolean:
					return false;
				case ScriptTypeCode.Date:
					return (!l.IsNull ? (DateTime)l._Value : DateTime.MinValue) > (DateTime)r._Value;
				case ScriptTypeCode.Number:
					return (!l.IsNull ? (decimal)l._Value : default(decimal)) > (decimal)r._Value;
				case ScriptTypeCode.String:
					// Relies on the configured comparer returning exactly 1 when greater, in the
					// same way that __Precedes relies on -1.
					return Configuration.StringComparer.Compare(!l.IsNull ? (string)l._Value : "", (string)r._Value) == 1;
				case ScriptTypeCode.Url:
					return Configuration.StringComparer.Compare(!l.IsNull ? l._Value.ToString() : "", r._Value.ToString()) == 1;
				default:
					throw new ScriptException("Script values of type '" + l._Type + "' and '" + r._Type + "' cannot be compared.");
			}
		}

		/// <summary>
		/// Converts the value to boolean.
		/// </summary>
		public ScriptValue ToBoolean()
		{
			if (IsNull)
			{
				return __BooleanNull;
			}

			try
			{
				switch (_Type.Code)
				{
					case ScriptTypeCode.Number:
						return (ScriptValue)((decimal)_Value != 0);
					case ScriptTypeCode.String:
						// Only "N" and "False", in any case, count as false; every other non-empty
						// string, including "0", is true.
						return (ScriptValue)(!((string)_Value).Equals("N", StringComparison.OrdinalIgnoreCase) && !((string)_Value).Equals("False", StringComparison.OrdinalIgnoreCase));
					case ScriptTypeCode.List:
						bool v = true;
						var  l = (List<ScriptValue>)_Value;
						for (int i = 0; i < l.Count; i++)
						{
							// A list is true only if every item is true; null items count as
							// false.
							v = v && (l[i].AsBool() ?? false);
						}
						return (ScriptValue)v;
					default:
						return this;
				}
			}
			catch (Exception e)
			{
				// A failed conversion is returned as an error value rather than thrown; the As
				// methods throw it later.
				return new ScriptException("The script value " + Quote(true) + " cannot be converted to a boolean.", e);
			}
		}
		
		/// <summary>
		/// Converts the value to date.
		/// </summary>
		public ScriptValue ToDate()
		{
			if (IsNull)
			{
				return __DateNull;
			}

			try
			{
				switch (_Type.Code)
				{
					case ScriptTypeCode.Number:
						// The number of days from the minimum date
						var d = DateTime.MinValue;
						// A number is read as days after DateTime.MinValue; for example 1.5 gives
						// the second day at noon. ToNumber goes back by whole days only.
						return (ScriptValue)d.AddDays(Convert.ToDouble(_Value));
					case ScriptTypeCode.String:
						return (ScriptValue)Convert.ToDateTime(_Value, DateTimeFormatInfo.InvariantInfo);
					case ScriptTypeCode.List:
						switch (((List<ScriptValue>)_Value).Count)
						{
							case 1:
								return ((List<ScriptValue>)_Value)[0].AsDateTime();
							case 2:
								// Two items are month and day in the current year; for example {3,
								// 15} is the 15th of March this year. A missing item becomes 1.
								return new DateTime(DateTime.Today.Year, ((List<ScriptValue>)_Value)[0].AsInt() ?? 1, ((List<ScriptValue>)_Value)[1].AsInt() ?? 1);
							default:
								// Three or more items are year, month and day, and any items after
								// the third are ignored.
								return (ScriptValue)new DateTime(((List<ScriptValue>)_Value)[0].AsInt() ?? 1, ((List<ScriptValue>)_Value)[1].AsInt() ?? 1, ((List<ScriptValue>)_Value)[2].AsInt() ?? 1);
						}
					default:
						return this;
				}
			}
			catch (Exception e)
			{
				return new ScriptException("The script value " + Quote(true) + " cannot be converted to a date.", e);
			}
		}
		
		/// <summary>
		/// Converts the value to lambda.
		/// </summary>
		public ScriptValue ToLambda()
		{
			if (IsNull)
			{
				return __LambdaNull;
			}

			try
			{
				// Every non-null value is returned unchanged, so a value that is not a lambda
				// comes back with its own type.
				return this;
			}
			catch (Exception e)
			{
				return new ScriptException("The script value " + Quote(true) + " cannot be converted to a lambda.", e);
			}
		}
		
		/// <summary>
		/// Converts the value to list.
		/// </summary>
		public ScriptValue ToList()
		{
			if (IsNull)
			{
				// A null value of any type becomes the shared Null, which has the list type.
				return Null;
			}

			try
			{
				switch (_Type.Code)
				{
					case ScriptTypeCode.Boolean:
					case ScriptTypeCode.Date:
					case ScriptTypeCode.Number:
					case ScriptTypeCode.String:
					case ScriptTypeCode.Url:
						return (ScriptValue)new List<ScriptValue>{this};
					default:
						return this;
				}
			}
			catch (Exception e)
			{
				return new ScriptException("The script value " + Quote(true) + " cannot be converted to a list.", e);
			}
		}
		
		/// <summary>
		/// Converts the value to number.
		/// </summary>
		public ScriptValue ToNumber()
		{
			if (IsNull)
			{
				return __NumberNull;
			}

			try
			{
				switch (_Type.Code)
				{
					case ScriptTypeCode.Boolean:
						// True becomes 1 and false becomes 0, which matches ToBoolean turning
						// every non-zero number into true.
						return (ScriptValue)((bool)_Value ? 1 : 0);
					case ScriptTypeCode.Date:
						// The number of days from the minimum date
						return (ScriptValue)((DateTime)_Value).Subtract(DateTime.MinValue).Days;
					case ScriptTypeCode.String:
						return (ScriptValue)Convert.ToDecimal(_Value, NumberFormatInfo.InvariantInfo);
					case ScriptTypeCode.List:
						decimal o = 0;
						var     l = (List<ScriptValue>)_Value;
						for (int i = 0; i < l.Count; i++)
						{
							// A list becomes the sum of its items, with null items counted as
							// zero; for example {2, null, 3} gives 5.
							o += l[i].AsDecimal() ?? 0;
						}
						return (ScriptValue)o;
					default:
						return this;
				}
			}
			catch (Exception e)
			{
				return new ScriptException("The script value " + Quote(true) + " cannot be converted to a number.", e);
			}
		}

		/// <summary>
		/// Converts the value to string.
		/// </summary>
		public ScriptValue ToString()
		{
			if (IsNull)
			{
				return __StringNull;
			}

			try
			{
				switch (_Type.Code)
				{
					case ScriptTypeCode.Boolean:
						return (ScriptValue)((bool)_Value ? "Y" : "N");
					case ScriptTypeCode.Date:
						var d = (DateTime)_Value;
						if (d.TimeOfDay.Ticks == 0)
						{
							// Midnight times print as a short date and dates on the minimum day
							// print as a time only; both formats use the current culture, whereas
							// ToDate parses with the invariant culture.
							return (ScriptValue)d.ToString("d");
						}
						else if (d.Date == DateTime.MinValue)
						{
							return (ScriptValue)d.ToString("t");
						}
						else
						{
							return (ScriptValue)d.ToString();
						}
					case ScriptTypeCode.Number:
						return (ScriptValue)_Value.ToString();
					case ScriptTypeCode.Url:
						return (ScriptValue)_Value.ToString();
					case ScriptTypeCode.List:
						var sb = new StringBuilder();
						var l  = (List<ScriptValue>)_Value;
						for (int i = 0; i < l.Count; i++)
						{
							// Items are joined with no separator; for example {'a', 'b'} gives
							// "ab".
							sb.Append(l[i].AsString());
						}
						return (ScriptValue)sb.ToString();
					default:
						return this;
				}
			}
			catch (Exception e)
			{
				return new ScriptException("The script value " + Quote(true) + " cannot be converted to a string.", e);
			}
		}

		/// <summary>
		/// Converts the value to a specified type.
		/// </summary>
		public ScriptValue ToType(ScriptType type)
		{
			switch (type.Code)
			{
				case ScriptTypeCode.Boolean:
					return ToBoolean();
				case ScriptTypeCode.Date:
					return ToDate();
				case ScriptTypeCode.Number:
					return ToNumber();
				case ScriptTypeCode.String:
					return ToString();
				case ScriptTypeCode.List:
					return ToList();
				case ScriptTypeCode.Url:
					return ToUrl();
				default:
					throw new ScriptException("A script value cannot be converted to type '" + type + "'.");
			}
		}
		
		/// <summary>
		/// Converts the value to url.
		/// </summary>
		public ScriptValue ToUrl()
		{
			if (IsNull)
			{
				return __UrlNull;
			}

			try
			{
				switch (_Type.Code)
				{
					case ScriptTypeCode.String:
						return (ScriptValue)new Url(_Value.ToString());
					case ScriptTypeCode.List:
						var sb = new StringBuilder();
						var l  = (List<ScriptValue>)_Value;
						for (int i = 0; i < l.Count; i++)
						{
							sb.Append(l[i].AsString());
						}
						return (ScriptValue)new Url(sb.ToString());
					default:
						return this;
				}
			}
			catch (Exception e)
			{
				return new ScriptException("The script value " + Quote(true) + " cannot be converted to a url.", e);
			}
		}

		internal object Value
		{
			get
			{
				return _Value;
			}
		}
		
		#endregion
	
		#region Public Static Fields
		
		/// <summary>
		/// A null.
		/// </summary>
		public static ScriptValue Null = new ScriptValue(ScriptType.List);
		
		/// <summary>
		/// A boolean with a value of true.
		/// </summary>
		public static ScriptValue True = (ScriptValue)true;

		/// <summary>
		/// A boolean with a value of false.
		/// </summary>
		public static ScriptValue False = (ScriptValue)false;

		#endregion
		
		#region Static Fields

		/// <summary>
		/// Typed nulls, returned by the To methods so that a null keeps the kind it was converted
		/// to.
		/// </summary>
		private static ScriptValue __BooleanNull = new ScriptValue(ScriptType.Boolean);
		private static ScriptValue __DateNull    = new ScriptValue(ScriptType.Date);
		private static ScriptValue __NumberNull  = new ScriptValue(ScriptType.Number);
		private static ScriptValue __StringNull  = new ScriptValue(ScriptType.String);
		private static ScriptValue __UrlNull     = new ScriptValue(ScriptType.Url);
		private static ScriptValue __LambdaNull  = new ScriptValue(ScriptType.Lambda);

		#endregion
	}
}
