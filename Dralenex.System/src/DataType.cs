/*
 * Represents a small fixed set of data kinds as five shared instances, with implicit conversions
 * from a type code, a CLR Type, a name string and a script type, and ToString giving the name
 * back. The constructor is private, so these five are the only instances; the conversions return
 * them, and ToString compares by reference.
 */
using System;

namespace Dralenex.System
{
  public sealed class DataType
  {
    //Data Types
    public static DataType Boolean = new DataType(DataTypeCode.Boolean);
    public static DataType Date = new DataType(DataTypeCode.Date);
    public static DataType Number = new DataType(DataTypeCode.Number);
    public static DataType String = new DataType(DataTypeCode.String);
    public static DataType Other = new DataType(DataTypeCode.Other);

    DataTypeCode _Code;

    DataType(DataTypeCode code)
    {
      _Code = code;
    }

    //implicit
    public static implicit operator DataType(DataTypeCode typeCode)
    {
      // A code matching none of the four named instances becomes Other.
      if (typeCode == String._Code)
      { return String; }
      if (typeCode == Number._Code)
      { return Number; }
      if (typeCode == Boolean._Code)
      { return Boolean; }
      if (typeCode == Date._Code)
      { return Date; }
      return Other;
    }

    public static implicit operator DataType(Type type)
    {
      // Null maps to null; decimal is Number and NumericString counts as String.
      if (type == null)
      { return null; }
      if (type == typeof(string))
      { return String; }
      if (type == typeof(decimal))
      { return Number; }
      if (type == typeof(bool))
      { return Boolean; }
      if (type == typeof(DateTime))
      { return Date; }
      // The listed primitive numeric types are Number too; char and every type not listed fall
      // through to Other.
      if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(ushort) || type == typeof(sbyte) || type == typeof(byte) || type == typeof(double) || type == typeof(float))
      { return Number; }
      if (type == typeof(NumericString))
      { return String; }
      return Other;
    }

    public static implicit operator DataType(string s)
    {
      if (s == null)
      { return null; }
      // Names match ignoring case; any other name throws InvalidCastException instead of becoming
      // Other.
      if (s.Equals("String",StringComparison.OrdinalIgnoreCase))
      { return String; }
      if (s.Equals("Number",StringComparison.OrdinalIgnoreCase))
      { return Number; }
      if (s.Equals("Boolean",StringComparison.OrdinalIgnoreCase))
      { return Boolean; }
      if (s.Equals("Date",StringComparison.OrdinalIgnoreCase))
      { return Date; }
      if (s.Equals("Other",StringComparison.OrdinalIgnoreCase))
      { return Other; }
      throw new InvalidCastException();
    }

    public static implicit operator DataType(ScriptType s)
    {
      if (s == null)
      { return null; }
      // Casting to object forces a reference comparison with each shared ScriptType instance. Url
      // becomes String and List becomes Other; anything else throws.
      if ((object)s == (object)ScriptType.String)
      { return String; }
      if ((object)s == (object)ScriptType.Number)
      { return Number; }
      if ((object)s == (object)ScriptType.Boolean)
      { return Boolean; }
      if ((object)s == (object)ScriptType.Date)
      { return Date; }
      if ((object)s == (object)ScriptType.List)
      { return Other; }
      if ((object)s == (object)ScriptType.Url)
      { return String; }
      throw new InvalidCastException();
    }

    //Code
    public DataTypeCode Code
    { get
      { return _Code; } //<
    }

    //ToString
    public override string ToString()
    {
      // Reference comparison is enough here, since only the five shared instances exist.
      if (this == String)
      { return "String"; } //<
      if (this == Number)
      { return "Number"; } //<
      if (this == Boolean)
      { return "Boolean"; } //<
      if (this == Date)
      { return "Date"; } //<
      if (this == Other)
      { return "Other"; } //<
      throw new InvalidCastException();
    }
  }
}
