/*
 * Packs a short byte string into one ulong, 4 bits per byte, so values compare, hash and store as
 * a single number; ToString unpacks it. NumericStringConverter lets TypeConverter-based code turn
 * strings into NumericString and back.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace Dralenex.System
{
  //NumericStringConverter

  public class NumericStringConverter: TypeConverter //<
  {
    //CanConvertFrom
    public override bool CanConvertFrom(ITypeDescriptorContext context,Type sourceType)
    {
      if (sourceType == typeof(string))
      { return true; } //<
      return base.CanConvertFrom(context,sourceType);
    }
    //CanConvertTo
    public override bool CanConvertTo(ITypeDescriptorContext context,Type destinationType)
    {
      if (destinationType == typeof(string))
      { return true; } //<
      return base.CanConvertTo(context,destinationType);
    }
    //ConvertFrom
    public override object ConvertFrom(ITypeDescriptorContext context,global::System.Globalization.CultureInfo culture,object value)
    {
      // Strings are packed by the NumericString(string) constructor, which takes their ASCII
      // bytes.
      if (value is string)
      { return new NumericString((string)value); } //<
      return base.ConvertFrom(context,culture,value);
    }
    //ConvertTo
    public override object ConvertTo(ITypeDescriptorContext context,global::System.Globalization.CultureInfo culture,object value,Type destinationType)
    {
      if (destinationType == typeof(string))
      {
        return ((NumericString)value).ToString(); //<
      }
      return base.ConvertTo(context,culture,value,destinationType);
    }
  }

  //NumericString

  [TypeConverter(typeof(NumericStringConverter))]
  public struct NumericString: IComparable<NumericString> //<
  {
    /// <summary>
    /// Up to 16 bytes fit, one 4-bit nibble each in 64 bits. A byte's nibble is its value minus
    /// Null, so Null packs to 0, which ToString reads as the end of the text.
    /// </summary>
    public const int MaxLength = 16;
    public const byte Null = 43;
    public const byte MinValue = 44;
    public const byte MaxValue = 57;

    ulong _Value;

    //NumericString
    public NumericString(string s): this(Encoding.ASCII.GetBytes(s)) //>
    { }

    public NumericString(byte[] data): this(data,0,data.Length)
    { }

    public NumericString(byte[] data,int offset,int length)
    {
      // Each byte minus Null becomes the next nibble. In the loop, bytes above Null + 15, and
      // bytes below Null that wrap in byte subtraction, clamp to 15.
      _Value = (byte)(data[offset] - NumericString.Null); //<
      for (int index = offset + 1 //<
        ; index < offset + length //<
        ; index++
        )
      {
        byte n = (byte)(data[index] - NumericString.Null); //<
        if (n > 0x0F)
        { n = 0x0F; } //<
        _Value = (_Value << 4) + n; //<
      }
      // Left-aligns the nibbles so unused low nibbles are 0. For example, bytes 49, 50 pack to
      // 0x67 and end as 0x6700000000000000. Since comparison is plain unsigned order, a shorter
      // string sorts before any longer one it prefixes.
      _Value <<= 4 * (MaxLength - length); //<
    }

    //operator
    public static implicit operator NumericString(string s) //<
    { return new NumericString(s); } //<

    public static implicit operator string(NumericString numericString) //<
    { return numericString.ToString(); } //<

    //CompareTo
    public int CompareTo(NumericString numericString)
    {
      if (_Value != numericString._Value)
      {
        if (_Value < numericString._Value)
        { return -1; } //<
        return 1;
      }
      return 0;
    }

    //Equals
    public override bool Equals(object o)
    {
      if (o != null && o.GetType() == typeof(NumericString))
      { return Equals((NumericString)o); } //<
      // For a non-NumericString argument, ValueType.Equals returns false.
      return base.Equals(o);
    }

    public bool Equals(NumericString numericString)
    {
      return _Value == numericString._Value;
    }

    //GetHashCode
    public override int GetHashCode()
    {
      return _Value.GetHashCode();
    }

    //ToString
    public override string ToString()
    {
      ulong n = _Value;
      byte[] data = new byte[MaxLength];
      // Unpacks from the lowest nibble upward, filling the array from its end.
      for (int index = data.Length - 1; index >= 0; index--)
      {
        data[index] = (byte)((n & 0x0F) + NumericString.Null); //<
        n >>= 4;
      }
      // The first zero nibble (byte Null) ends the text, so padding is dropped; a zero nibble
      // inside the data also cuts the text there.
      int length = Array.IndexOf<byte>(data,NumericString.Null); //<
      if (length == -1)
      { length = MaxLength; } //<
      return Encoding.ASCII.GetString(data,0,length); //<
    }
  }
}
