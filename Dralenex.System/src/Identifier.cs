/*
 * Wraps a string as an identifier whose equality and hashing ignore case ordinally. It converts
 * implicitly to and from string, and its TypeConverter lets strings become Identifier values and
 * back.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Dralenex.System
{
	[TypeConverter(typeof(Identifier.Converter))]
	public struct Identifier
	{
		public readonly string Value;

		public Identifier(string value)
		{
			Value = value;
		}

		public static implicit operator Identifier(string s)
		{
			return new Identifier(s);
		}

		public static implicit operator string(Identifier identifier)
		{
			return identifier.Value;
		}

		public override bool Equals(object o)
		{
			// Only a boxed Identifier compares by value; any other object, including a plain
			// string, falls back to ValueType.Equals and gives false.
			if (o != null && o.GetType() == typeof(Identifier))
				return this.Equals((Identifier)o);
			return base.Equals(o);
		}
		
		public bool Equals(Identifier identifier)
		{
			return this.Value.Equals(identifier.Value, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			// Uses the same ordinal case-insensitive rule as Equals, so "Name" and "NAME" are
			// equal keys in a dictionary.
			return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Value);
		}

		public override string ToString()
		{
			return this.Value;
		}

		private class Converter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				if (sourceType == typeof(string))
					return true;
				return base.CanConvertFrom(context, sourceType);
			}

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				if (value is string)
					return (Identifier)(string)value;
				return base.ConvertFrom(context, culture, value);
			}

			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				if (destinationType == typeof(string))
					return (string)(Identifier)value;
				return base.ConvertTo(context, culture, value, destinationType);
			}
		}
	}
}
