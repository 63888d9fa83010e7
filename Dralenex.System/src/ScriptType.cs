/*
 * Represents the script language's value types as one shared instance per ScriptTypeCode, so types
 * are compared by reference, as ToString does. Implicit conversions map type codes, type names,
 * DataType values and CLR types onto these instances. Unknown codes become Error, while unknown
 * names and unsupported CLR types throw ScriptException. Null names or DataTypes give null.
 */
using System;
using System.Collections.Generic;

namespace Dralenex.System
{
    public sealed class ScriptType
    {
        private ScriptTypeCode _Code;

        private ScriptType(ScriptTypeCode code)
        {
            _Code = code;
        }

		/// <summary>
		/// Any code matching none of the seven listed types, including Error itself, yields Error.
		/// </summary>
		public static implicit operator ScriptType(ScriptTypeCode typeCode)
		{
			if (typeCode == String._Code)
				return String;
			else if (typeCode == Number._Code)
				return Number;
			else if (typeCode == Boolean._Code)
				return Boolean;
			else if (typeCode == Date._Code)
				return Date;
			else if (typeCode == List._Code)
				return List;
			else if (typeCode == Url._Code)
				return Url;
			else if (typeCode == Lambda._Code)
				return Lambda;
			else
				return Error;
		}

		/// <summary>
		/// Names match ignoring case, so "number" and "NUMBER" both give Number. Unlike the code
		/// conversion, an unknown name throws instead of yielding Error.
		/// </summary>
		public static implicit operator ScriptType(string s)
		{
			if (s == null)
				return null;

			if (s.Equals("String", StringComparison.OrdinalIgnoreCase))
				return String;
			else if (s.Equals("Number", StringComparison.OrdinalIgnoreCase))
				return Number;
			else if (s.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
				return Boolean;
			else if (s.Equals("Date", StringComparison.OrdinalIgnoreCase))
				return Date;
			else if (s.Equals("List", StringComparison.OrdinalIgnoreCase))
				return List;
			else if (s.Equals("Url", StringComparison.OrdinalIgnoreCase))
				return Url;
			else if (s.Equals("Lambda", StringComparison.OrdinalIgnoreCase))
				return Lambda;
			else if (s.Equals("Error", StringComparison.OrdinalIgnoreCase))
				return Error;
			else
				throw new ScriptException("The string '" + s + "' cannot be converted to a script type. Valid script types are 'String', 'Number', 'Boolean', 'Date', 'List', 'Url', 'Lambda', and 'Error'.");
		}

		/// <summary>
		/// Only String, Number, Boolean and Date have counterparts; any other DataType becomes
		/// String.
		/// </summary>
		public static implicit operator ScriptType(DataType d)
		{
			if (d == null)
				return null;

			if (d == DataType.String)
				return String;
			else if (d == DataType.Number)
				return Number;
			else if (d == DataType.Boolean)
				return Boolean;
			else if (d == DataType.Date)
				return Date;
			else
				return String;
		}

		public static implicit operator ScriptType(Type t)
		{
			// Nullable forms map like their underlying types, so int? gives Number just as int
			// does.
			if (t == typeof(global::System.String) || t == typeof(Identifier) || t == typeof(global::System.Nullable<Identifier>))
				return String;

			else if (
				t == typeof(global::System.Decimal) || t == typeof(global::System.Nullable<global::System.Decimal>)
				|| t == typeof(global::System.Int32) || t == typeof(global::System.Nullable<global::System.Int32>)
				|| t == typeof(global::System.Single) || t == typeof(global::System.Nullable<global::System.Single>)
				|| t == typeof(global::System.Double) || t == typeof(global::System.Nullable<global::System.Double>)
			)
				return Number;

			else if (t == typeof(global::System.DateTime) || t == typeof(global::System.Nullable<global::System.DateTime>))
				return Date;

			else if (t == typeof(global::System.Boolean) || t == typeof(global::System.Nullable<global::System.Boolean>))
				return Boolean;

			else if (t.IsGenericType)
			{
				// Only List<> and IEnumerable<> count as List. Any other generic type skips the
				// Url and Lambda checks and reaches the exception below.
				if (t.GetGenericTypeDefinition() == typeof(global::System.Collections.Generic.List<>) || t.GetGenericTypeDefinition() == typeof(global::System.Collections.Generic.IEnumerable<>))
					return List;
			}

			else if (t == typeof(Url))
				return Url;

			else if (t == typeof(Lambda))
				return Lambda;

			throw new ScriptException("The '" + t.FullName + "' system type cannot be converted to a script type.");
		}
        public ScriptTypeCode Code
        {
            get { return _Code; }
        }

        public override string ToString()
        {
            // Reference comparison works because the constructor is private and every conversion
            // returns one of the static instances.
            if (this == ScriptType.String)
                return "String";
            if (this == ScriptType.Number)
                return "Number";
            if (this == ScriptType.Boolean)
                return "Boolean";
            if (this == ScriptType.Date)
                return "Date";
            if (this == ScriptType.List)
                return "List";
            if (this == ScriptType.Url)
                return "Url";
            if (this == ScriptType.Lambda)
                return "Lambda";
            return "Error";
        }

        public static ScriptType Boolean = new ScriptType(ScriptTypeCode.Boolean);
        public static ScriptType Date = new ScriptType(ScriptTypeCode.Date);
        public static ScriptType Number = new ScriptType(ScriptTypeCode.Number);
        public static ScriptType String = new ScriptType(ScriptTypeCode.String);
        public static ScriptType List = new ScriptType(ScriptTypeCode.List);
        public static ScriptType Url = new ScriptType(ScriptTypeCode.Url);
        public static ScriptType Lambda = new ScriptType(ScriptTypeCode.Lambda);
        public static ScriptType Error = new ScriptType(ScriptTypeCode.Error);
    }
}
