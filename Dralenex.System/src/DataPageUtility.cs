/*
 * Packs single values into an encoding byte and an int so DataPage can store them without objects.
 * Compares, tests and hashes values in that form. The byte range picks the kind: 0 null, 1 to 127
 * digit strings, 128 to 134 uppercase strings, 135 to 202 small decimals, 203 and 204 booleans,
 * 205 whole-second dates, and 255 a value kept as an object. Compare, Equals and GetHashCode use
 * packed data where the kind allows and decoded values otherwise. __Initialize must run before
 * encoding, because dates and numeric strings rely on its fields.
 */
using System;

namespace Dralenex.System
{
	static class DataPageUtility
	{
		#region Constants

		[InvokeDuringInitialization]
		static void __Initialize()
		{
			// Dates are packed as whole seconds from midnight of the day initialization ran.
			__BaseTicks = DateTime.Today.Ticks;
			__TicksPerSecond = new TimeSpan(0, 0, 0, 1).Ticks;
			// Cached strings for 0 to 9999 let Decode build short numeric strings without
			// formatting.
			__NumericStringsIndex = new string[10000];
			for (int i = 0; i < __NumericStringsIndex.Length; i++)
			{
				__NumericStringsIndex[i] = i.ToString();
			}
		}

		// [0] = Null
		public const byte Encoding_Null = 0;
		// [1-127] = Numeric string
		public const byte EncodingRange_NumericString_Start = 1;
		public const byte EncodingRange_NumericString_End = 128;	// The GetEncodingType method relies on this value, make sure it reflects whatever the max is
		// [128-134] = Alpha string
		public const byte EncodingRange_AlphaString_Start = 128;
		public const byte Encoding_AlphaString_A = 128;
		public const byte EncodingRange_AlphaString_End = 135;	// The GetEncodingType method relies on this value, make sure it reflects whatever the max is
		// [135-202] = Number
		public const byte EncodingRange_Number_Start = 135;
		public const byte Encoding_Number_0 = 135;
		public const byte EncodingRange_Number_End = 203;	// The GetEncodingType method relies on this value, make sure it reflects whatever the max is
		// [203-204] = Bool
		public const byte Encoding_Bool_True = 203;
		public const byte Encoding_Bool_False = 204;
		// [205] = Date
		public const byte Encoding_Date_YMDS = 205;
		// [206-254] = Reserved
		// [255] = Value

		#endregion

		#region Enumerations

		public enum EncodingType : byte
		{
			Null = Encoding_Null,
			NumericString = EncodingRange_NumericString_Start,
			AlphaString = EncodingRange_AlphaString_Start,
			Number = EncodingRange_Number_Start,
			Boolean = Encoding_Bool_True,
			Date = Encoding_Date_YMDS,
			Reserved = 206,
			Value = DataPage.MaxCapacity
		}

		#endregion

		#region Variables

		static long __BaseTicks;
		static long __TicksPerSecond;
		public static string[] __NumericStringsIndex;

		#endregion

		#region Decode

		public static object Decode(
			byte encoding,
			int data
		)
		{
			if (encoding == DataPage.MaxCapacity)
			{
				throw new InvalidOperationException();
			}

			EncodingType eType = GetEncodingType(encoding);
			switch (eType)
			{
			case EncodingType.Null:
				{
					return null;
				}
			case EncodingType.NumericString:
				{
					// Encoding minus one is the original length, and digits are right-aligned over
					// zero padding, so encoding 4 with data 7 decodes to "007".
					encoding--;
					int iMaxSize = encoding;
					int iValue = data;
					char[] aChars = new char[iMaxSize];
					for (int i = 0; i < iMaxSize; i++)
					{
						aChars[i] = '0';
					}
					if (iValue < __NumericStringsIndex.Length)
					{
						string sStringValue = __NumericStringsIndex[iValue];
						for (int j = sStringValue.Length - 1; j >= 0; j--)
						{
							aChars[j + (iMaxSize - sStringValue.Length)] = sStringValue[j];
						}
					}
					else
					{
						// Values beyond the cache are written digit by digit from the right.
						for (int j = iMaxSize - 1; j >= 0; j--)
						{
							aChars[j] = (char)((iValue % 10) + 48);
							if (iValue < 10)
							{
								break;
							}
							iValue = iValue / 10;
						}
					}
					return new string(aChars);
				}
			case EncodingType.AlphaString:
				{
					// Length is encoding minus 128, with 5 bits per letter and the last letter in
					// the lowest bits, so encoding 130 with data 1 gives "AB".
					encoding = (byte)(encoding - Encoding_AlphaString_A);
					int iMaxSize = encoding;
					int iValue = data;
					char[] aChars = new char[iMaxSize];
					for (int i = iMaxSize - 1; i >= 0; i--)
					{
						aChars[i] = (char)((iValue & 31) + 65);
						iValue = iValue >> 5;
					}
					return new string(aChars);
				}
			case EncodingType.Number:
				{
					// The low 5 bits hold the decimal scale and bit 32 the sign, while data
					// becomes the low 32 bits. Encoding 136 with data 15 gives 1.5; 168 with data
					// 15 gives -1.5.
					encoding = (byte)(encoding - EncodingRange_Number_Start);
					int[] aDecimalBits = new int[4]{
						data,
						0,
						0,
						((encoding & ~32) << 16) +
							((encoding & 32) != 0 ? Int32.MinValue : 0)
					};
					return new decimal(aDecimalBits);
				}
			case EncodingType.Boolean:
				{
					return (encoding == Encoding_Bool_True);
				}
			case EncodingType.Date:
				{
					// Inverts the date Encode: data seconds times ticks per second, plus the base.
					long lDate = ((data * __TicksPerSecond) + __BaseTicks);
					return new DateTime(lDate);
				}
			}
			throw new InvalidOperationException();
		}

		#endregion

		#region Encode

		public static void Encode(
			DataTypeCode typeCode,
			object o,
			out byte encoding,
			out int data,
			out object value
		)
		{
			// Null gives encoding 0 for every type code.
			if (o == null)
			{
				encoding = Encoding_Null;
				data = 0;
				value = null;
				return;
			}
			switch (typeCode)
			{
			case DataTypeCode.String:
				if (o is string)
				{
					Encode((string)o, out encoding, out data, out value);
					return;
				}
				else
				{
					Encode(Convert.ToString(o), out encoding, out data, out value);
					return;
				}
			case DataTypeCode.Number:
				if (o is int)
				{
					Encode((int)o, out encoding, out data, out value);
					return;
				}
				else if (o is decimal)
				{
					Encode((decimal)o, out encoding, out data, out value);
					return;
				}
				else
				{
					Encode(Convert.ToDecimal(o), out encoding, out data, out value);
					return;
				}
			case DataTypeCode.Date:
				if (o is DateTime)
				{
					Encode((DateTime)o, out encoding, out data, out value);
					return;
				}
				else
				{
					Encode(Convert.ToDateTime(o), out encoding, out data, out value);
					return;
				}
			case DataTypeCode.Boolean:
				if (o is bool)
				{
					Encode((bool)o, out encoding, out data, out value);
					return;
				}
				else
				{
					Encode(Convert.ToBoolean(o), out encoding, out data, out value);
					return;
				}
			}
			// Type codes without a packed form keep the object itself under encoding 255.
			encoding = DataPage.MaxCapacity;
			data = 0;
			value = o;
		}

		public static void Encode(
			bool bool_,
			out byte encoding,
			out int data,
			out object value
		)
		{
			encoding = (bool_ ? Encoding_Bool_True : Encoding_Bool_False);
			data = 0;
			value = null;
		}

		public static void Encode(
			DateTime dateTime,
			out byte encoding,
			out int data,
			out object value
		)
		{
			// Only dates a whole number of seconds from the base, with that count within int
			// range, are packed; any other DateTime is kept as an object.
			double dTotalMilliseconds = new TimeSpan(dateTime.Ticks - __BaseTicks).TotalMilliseconds;
			long lTotalSeconds = (long)(dTotalMilliseconds / 1000);
			if (dTotalMilliseconds % 1000 == 0 && lTotalSeconds >= Int32.MinValue && lTotalSeconds <= Int32.MaxValue)
			{
				encoding = Encoding_Date_YMDS;
				data = (int)lTotalSeconds;
				value = null;
			}
			else
			{
				encoding = DataPage.MaxCapacity;
				data = 0;
				value = dateTime;
			}
		}

		public static void Encode(
			decimal decimal_,
			out byte encoding,
			out int data,
			out object value
		)
		{
			int[] aDecimalBits = decimal.GetBits(decimal_);
			// Packs only decimals whose 96-bit integer fits in the low 32 bits. Scale and sign go
			// into the byte, at most 135 + 28 + 32 = 195.
			if (aDecimalBits[1] == 0 &&
					aDecimalBits[2] == 0)
			{
				encoding = (byte)((((aDecimalBits[3] & 0xFF0000) >> 16) |
					(aDecimalBits[3] < 0 ? 32 : 0)) + EncodingRange_Number_Start);
				data = aDecimalBits[0];
				value = null;
			}
			else
			{
				encoding = DataPage.MaxCapacity;
				data = 0;
				value = decimal_;
			}
		}

		public static void Encode(
			int int_,
			out byte encoding,
			out int data,
			out object value
		)
		{
			// The scale is 0, so the encoding is 135, or 167 for negatives with data holding the magnitude.
			encoding = (byte)((int_ < 0 ? 32 : 0) + EncodingRange_Number_Start);
			// For int.MinValue the negation wraps to the same bits. Decode reads them as the
			// unsigned magnitude 2147483648 with the sign bit, giving int.MinValue back.
			data = (int_ < 0 ? unchecked(-int_) : int_);
			value = null;
		}

		public static void Encode(
			string string_,
			out byte encoding,
			out int data,
			out object value
		)
		{
			if (string_ == null)
			{
				encoding = Encoding_Null;
				data = 0;
				value = null;
				return;
			}
			// Empty string packs as alpha length 0 (encoding 128), which decodes back to an empty
			// string.
			if (string_ == string.Empty)
			{
				encoding = EncodingRange_AlphaString_Start;
				data = 0;
				value = null;
				return;
			}
			// One pass tracks both kinds: digits build a base-10 total, and A to Z build a
			// 5-bit-per-letter total. Each kind is dropped at a non-matching character or once its
			// total passes int.MaxValue.
			if (string_.Length <= 15)
			{
				bool blNumeric = true;
				bool blAlpha = true;
				long lNumeric = 0;
				long lAlpha = 0;
				for (int i = 0; i < string_.Length; i++)
				{
					char cChar = string_[i];
					if (blAlpha)
					{
						if (cChar < 'A' || cChar > 'Z' || lAlpha > int.MaxValue)
						{
							blAlpha = false;
						}
					}
					if (blNumeric)
					{
						if (cChar < '0' || cChar > '9' || lNumeric > int.MaxValue)
						{
							blNumeric = false;
						}
					}
					if (blAlpha)
					{
						lAlpha = (lAlpha << 5) + (cChar - 65);
					}
					if (blNumeric)
					{
						lNumeric = (lNumeric * 10) + (cChar - 48);
					}
					if (!blAlpha && !blNumeric)
					{
						break;
					}
				}
				// Digit strings take precedence and keep their length in the encoding so leading
				// zeros survive; "007" gives encoding 4, data 7.
				if (blNumeric && lNumeric <= int.MaxValue)
				{
					encoding = (byte)((string_.Length + 1));
					data = (int)lNumeric;
					value = null;
					return;
				}
				// Six letters use 30 bits, so they always fit in an int.
				if (blAlpha && string_.Length <= 6)
				{
					encoding = (byte)((string_.Length + Encoding_AlphaString_A));
					data = (int)lAlpha;
					value = null;
					return;
				}
			}
			encoding = DataPage.MaxCapacity;
			data = 0;
			value = string_;
		}

		#endregion

		#region Comparison

		/// <summary>
		/// Maps a byte to its kind by range; every byte from 206 up reports Value.
		/// </summary>
		public static DataPageUtility.EncodingType GetEncodingType(byte encoding)
		{
			if (encoding == Encoding_Null)
			{
				return EncodingType.Null;
			}
			if (encoding >= EncodingRange_NumericString_Start && encoding < EncodingRange_NumericString_End)
			{
				return EncodingType.NumericString;
			}
			if (encoding >= EncodingRange_AlphaString_Start && encoding < EncodingRange_AlphaString_End)
			{
				return EncodingType.AlphaString;
			}
			if (encoding >= EncodingRange_Number_Start && encoding < EncodingRange_Number_End)
			{
				return EncodingType.Number;
			}
			if (encoding >= Encoding_Bool_True && encoding < Encoding_Date_YMDS)
			{
				return EncodingType.Boolean;
			}
			if (encoding >= Encoding_Date_YMDS && encoding < 206)
			{
				return EncodingType.Date;
			}
			return EncodingType.Value;
		}

		public static int Compare(
			IDataPage page1,
			int index1,
			IDataPage page2,
			int index2,
			bool descending
		)
		{
			byte bEncoding1 = page1.GetEncoding(index1);
			int iData1 = page1.GetData(index1);
			byte bEncoding2 = page2.GetEncoding(index2);
			int iData2 = page2.GetData(index2);

			int iResult = 0;
			bool blResult = false;
			EncodingType eType = GetEncodingType(bEncoding1);
			switch (eType)
			{
			// Same-length digit or letter strings order correctly by data alone, because
			// characters are packed most significant first.
			case EncodingType.NumericString:
			case EncodingType.AlphaString:
				if (bEncoding1 == bEncoding2)
				{
					iResult = iData1.CompareTo(iData2);
					blResult = true;
				}
				break;
			case EncodingType.Number:
				// Only non-negative scale-0 numbers compare on data, read unsigned as Decode reads
				// it; other scales or signs need decoded decimals.
				if (bEncoding1 == bEncoding2 && bEncoding1 == Encoding_Number_0)
				{
					iResult = ((uint)iData1).CompareTo((uint)iData2);
					blResult = true;
				}
				break;
			case EncodingType.Boolean:
				if (bEncoding1 == bEncoding2)
				{
					iResult = 0;
					blResult = true;
				}
				break;
			case EncodingType.Date:
				if (bEncoding1 == bEncoding2)
				{
					iResult = iData1.CompareTo(iData2);
					blResult = true;
				}
				break;
			}
			// The fallback decodes both sides: nulls sort first, strings use
			// Configuration.StringComparer, and other values use IComparable.
			if (!blResult)
			{
				object value1 = page1.GetValue(bEncoding1, iData1);
				object value2 = page2.GetValue(bEncoding2, iData2);
				if (value1 == null && value2 == null)
				{
					iResult = 0;
				}
				else if (value1 == null)
				{
					iResult = -1;
				}
				else if (value2 == null)
				{
					iResult = 1;
				}
				else if (value1 is string)
				{
					iResult = Configuration.StringComparer.Compare(value1, value2);
				}
				else
				{
					iResult = ((IComparable)value1).CompareTo(value2);
				}
			}
			// Descending flips the sign after either path.
			if (descending)
			{
				iResult = iResult * -1;
			}
			return iResult;
		}

		#endregion

		#region Equality

		public static bool Equals(
			IDataPage page1,
			int index1,
			IDataPage page2,
			int index2
		)
		{
			byte bEncoding1 = page1.GetEncoding(index1);
			int iData1 = page1.GetData(index1);
			byte bEncoding2 = page2.GetEncoding(index2);
			int iData2 = page2.GetData(index2);

			// Identical packed pairs are equal. Encoding 255 is excluded because its data only
			// indexes each page's own storage.
			if (bEncoding1 == bEncoding2 && iData1 == iData2 && bEncoding1 != DataPage.MaxCapacity)
			{
				return true;
			}
			else
			{
				EncodingType eType = GetEncodingType(bEncoding1);
				switch (eType)
				{
				// For these kinds a packed mismatch returns false without decoding.
				case EncodingType.NumericString:
				case EncodingType.AlphaString:
				case EncodingType.Boolean:
				case EncodingType.Date:
					return false;
				case EncodingType.Number:
					// Decimals can differ in packed form yet be equal, e.g. 1 (encoding 135, data
					// 1) and 1.0 (encoding 136, data 10). So only two non-negative scale-0 numbers
					// are rejected directly.
					if (bEncoding1 == Encoding_Number_0 && bEncoding2 == Encoding_Number_0)
					{
						return false;
					}
					break;
				}

				object value1 = page1.GetValue(bEncoding1, iData1);
				object value2 = page2.GetValue(bEncoding2, iData2);
				// A null on either side means unequal here, since two nulls already matched as
				// identical packed pairs.
				if (value1 == null || value2 == null)
				{
					return false;
				}
				else if (value1 is string)
				{
					if (!Configuration.StringComparer.Equals(value1, value2))
					{
						return false;
					}
				}
				else
				{
					if (!value1.Equals(value2))
					{
						return false;
					}
				}
			}

			return true;
		}

		#endregion

		#region Hash

		public static int GetHashCode(IDataPage page, int index)
		{
			byte bEncoding = page.GetEncoding(index);
			int iData = page.GetData(index);

			int iHashCode = 17;
			EncodingType eType = GetEncodingType(bEncoding);
			switch (eType)
			{
			case EncodingType.Null:
				break;
			case EncodingType.NumericString:
			case EncodingType.AlphaString:
				iHashCode = 37 * iHashCode + bEncoding;
				iHashCode = 37 * iHashCode + iData;
				break;
			case EncodingType.Number:
				// Scale-0 numbers hash as the decimal of their unsigned data, matching the same
				// value stored at another scale, as Equals requires.
				if (bEncoding == Encoding_Number_0)
				{
					iHashCode = 37 * iHashCode + ((decimal)(uint)iData).GetHashCode();
				}
				else
				{
					iHashCode = 37 * iHashCode + page.GetValue(bEncoding, iData).GetHashCode();
				}
				break;
			case EncodingType.Boolean:
				iHashCode = 37 * iHashCode + bEncoding;
				break;
			case EncodingType.Date:
				iHashCode = 37 * iHashCode + iData;
				break;
			// Encoding 255 values hash by their object. Strings go through
			// Configuration.StringComparer so hashing follows string equality.
			default:
				object o = page.GetValue(bEncoding, iData);
				if (o is string)
				{
					iHashCode = 37 * iHashCode + Configuration.StringComparer.GetHashCode(o);
				}
				else
				{
					iHashCode = 37 * iHashCode + o.GetHashCode();
				}
				break;
			}
			return iHashCode;
		}

		#endregion
	}
}
