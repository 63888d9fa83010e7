/*
 * Stores the values of one data type in compact form, up to the byte-sized capacity.
 * DataPageUtility.Encode turns each value into an encoding byte plus an int, and only values it
 * cannot pack (encoding 255) are kept as objects. While every value loaded so far shares one
 * encoding or one data, a single fixed field stands in for the whole array; the array is created
 * and back-filled at the first differing value. Loading runs BeginLoadData, then LoadData once per
 * value, then EndLoadData. Equality, ordering and hashing go position by position through
 * DataPageUtility.
 */
using Dralenex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Dralenex.System
{
	[StructLayout(LayoutKind.Explicit)]
	struct DataPage :
		IDataPage
	{
		#region Constants

		public const int MaxCapacity = 255;

		#endregion

		#region Variables

		#region Value Storage

		/// <summary>
		/// _Value and the four lists share one slot. It holds the single stored object until a
		/// second distinct one arrives and then a typed list, which is why _SetValue tests _Value
		/// is IList.
		/// </summary>
		[FieldOffset(0)]
		object _Value;
		[FieldOffset(0)]
		List<object> _Values;
		[FieldOffset(0)]
		List<string> _StringValues;
		[FieldOffset(0)]
		List<decimal> _NumberValues;
		[FieldOffset(0)]
		List<DateTime> _DateValues;

		#endregion

		#region Value Lookup Index

		/// <summary>
		/// Per-position encoding bytes and data ints. Each stays null while every value so far
		/// matched _FixedEncoding or _FixedData.
		/// </summary>
		[FieldOffset(8)]
		byte[] _Encoding;
		[FieldOffset(16)]
		int _FixedData;
		[FieldOffset(24)]
		int[] _Data;

		#endregion

		[FieldOffset(32)]
		DataTypeCode _TypeCode;
		[FieldOffset(36)]
		byte _Capacity;
		[FieldOffset(40)]
		byte _Count;
		[FieldOffset(44)]
		byte _FixedEncoding;

		#endregion

		#region Capacity

		/// <summary>
		/// Must come before LoadData: _Capacity sizes every array created later, and _TypeCode
		/// picks the list type.
		/// </summary>
		public void BeginLoadData(
			DataType type,
			byte capacity
		)
		{
			_TypeCode = type.Code;
			_Capacity = capacity;
		}

		public byte Capacity
		{
			get { return _Capacity; }
		}

		public void EndLoadData()
		{
			// Arrays were sized to _Capacity, so copying down to _Count drops the unused tail;
			// capacity 50 with 12 loaded leaves 12-slot arrays.
			if (_Capacity > _Count)
			{
				if (_Encoding != null)
				{
					byte[] aEncoding = new byte[_Count];
					Array.Copy(_Encoding, aEncoding, _Count);
					_Encoding = aEncoding;
				}
				if (_Data != null)
				{
					int[] aData = new int[_Count];
					Array.Copy(_Data, aData, _Count);
					_Data = aData;
				}
				_Capacity = _Count;
			}
		}

		#endregion

		#region Comparison

		public static int Compare(
			DataPage page1,
			int index1,
			DataPage page2,
			int index2,
			bool descending
		)
		{
			return DataPageUtility.Compare(page1, index1, page2, index2, descending);
		}

		/// <summary>
		/// Compares matching positions using the flag for that position in descending, and stops at
		/// the first difference. If one page is a prefix of the other, the shorter sorts first:
		/// counts 2 and 3 with equal first two values give -1.
		/// </summary>
		public int CompareTo(
			DataPage page,
			bool[] descending
		)
		{
			int iResult = 0;
			for (int i = 0; i < Math.Min(_Count, page._Count); i++)
			{
				iResult = DataPageUtility.Compare(
					this,
					i,
					page,
					i,
					(descending == null ? false : descending[i]));
				if (iResult != 0)
				{
					break;
				}
			}
			if (iResult == 0)
			{
				iResult = _Count.CompareTo(page._Count);
			}
			return iResult;
		}

		#endregion

		#region Count

		public byte Count
		{
			get { return _Count; }
		}

		#endregion

		#region Equality

		public override bool Equals(object o)
		{
			if (o != null && o.GetType() == typeof(DataPage))
			{
				return Equals((DataPage)o);
			}
			else
			{
				return base.Equals(o);
			}
		}

		/// <summary>
		/// Requires equal counts and every position equal under DataPageUtility.Equals, so 1 and
		/// 1.0 at the same position still match.
		/// </summary>
		public bool Equals(
			DataPage page
		)
		{
			if (_Count != page._Count)
			{
				return false;
			}
			for (int i = 0; i < _Count; i++)
			{
				if (!DataPageUtility.Equals(this, i, page, i))
				{
					return false;
				}
			}
			return true;
		}

		#endregion

		#region Encoding

		public int GetData(
			int index
		)
		{
			if (_Data == null)
			{
				return _FixedData;
			}
			else
			{
				return _Data[index];
			}
		}

		public byte GetEncoding(
			int index
		)
		{
			if (_Encoding == null)
			{
				return _FixedEncoding;
			}
			else
			{
				return _Encoding[index];
			}
		}

		#endregion

		#region Hash

		public override int GetHashCode()
		{
			// Folds per-position hashes as 37 * hash + item from 17, following the same positions
			// Equals checks.
			int iHashCode = 17;
			for (int i = 0; i < _Count; i++)
			{
				iHashCode = 37 * iHashCode + DataPageUtility.GetHashCode(this, i);
			}
			return iHashCode;
		}

		#endregion

		#region Load

		public void LoadData(object o)
		{
			LoadData(_TypeCode, o);
		}

		public void LoadData(DataTypeCode typeCode, object o)
		{
			byte bEncoding;
			int iData;
			object oValue;
			
			DataPageUtility.Encode(typeCode, o, out bEncoding, out iData, out oValue);
			// Encoding 255 means the value could not be packed, so it goes to value storage
			// instead.
			if (bEncoding != MaxCapacity)
			{
				_SetEncoding(bEncoding);
				_SetData(iData);
			}
			else
			{
				_SetValue(oValue);
			}
			// _Count advances only after storing, because _SetEncoding and _SetData write at index
			// _Count.
			++_Count;
		}

		public void LoadData(DataPage page, int index)
		{
			// Copies the packed form directly; only unpacked values are read from the source page
			// and stored again.
			byte bEncoding = page.GetEncoding(index);
			int iData = page.GetData(index);
			
			if (bEncoding != MaxCapacity)
			{
				_SetEncoding(bEncoding);
				_SetData(iData);
			}
			else
			{
				_SetValue(page.GetValue(bEncoding, iData));
			}
			++_Count;
		}

		void _SetData(
			int data
		)
		{
			// The first value only fills the fixed field. For data 5, 5, 9, _FixedData stays 5
			// until 9 arrives; then _Data is allocated and holds 5, 5, 9.
			if (_Count == 0)
			{
				_FixedData = data;
			}
			else
			{
				if (_Data == null)
				{
					if (_FixedData != data)
					{
						_Data = new int[_Capacity];
						if (_Count > 0)
						{
							for (int i = 0; i < _Count; i++)
							{
								_Data[i] = _FixedData;
							}
						}
						_Data[_Count] = data;
					}
				}
				else
				{
					_Data[_Count] = data;
				}
			}
		}

		void _SetEncoding(
			byte encoding
		)
		{
			if (_Count == 0)
			{
				_FixedEncoding = encoding;
			}
			else
			{
				if (_Encoding == null)
				{
					if (_FixedEncoding != encoding)
					{
						_Encoding = new byte[_Capacity];
						if (_Count > 0)
						{
							for (int i = 0; i < _Count; i++)
							{
								_Encoding[i] = _FixedEncoding;
							}
						}
						_Encoding[_Count] = encoding;
					}
				}
				else
				{
					_Encoding[_Count] = encoding;
				}
			}
		}

		void _SetValue(
			object o
		)
		{
			// All unpacked values use encoding 255. Data -1 points at the single object in _Value,
			// and once a list exists data is an index into it.
			_SetEncoding(MaxCapacity);
			int i, iDataIndex;
			if (_Value == null)
			{
				_SetData(-1);
				_Value = o;
			}
			else
			{
				// A repeat of the first stored object reuses data -1 and needs no list.
				if (_Value.Equals(o))
				{
					_SetData(-1);
				}
				else
				{
					if (_Data == null)
					{
						_Data = new int[_Capacity];
					}
					switch (_TypeCode)
					{
					case DataTypeCode.String:
						string sValue;
						// On the first distinct value, the slot becomes a list seeded with the old
						// object, and existing -1 data entries are rewritten to index 0.
						if (!(_Value is IList))
						{
							sValue = (string)_Value;
							_StringValues = new List<string>();
							for (i = 0; i < _Count; i++)
							{
								if (_Data[i] == -1)
								{
									_Data[i] = 0;
								}
							}
							_StringValues.Add(sValue);
						}
						string sNewValue = (string)o;
						// Only the last list entry is checked, so a value equal to it reuses its
						// index, while an earlier repeat gets a new entry.
						if (_StringValues[_StringValues.Count - 1].Equals(sNewValue))
						{
							_SetData(_StringValues.Count - 1);
						}
						else
						{
							iDataIndex = _StringValues.Count;
							_SetData(iDataIndex);
							_StringValues.Add(sNewValue);
						}
						break;
					case DataTypeCode.Number:
						decimal nValue;
						if (!(_Value is IList))
						{
							nValue = (decimal)_Value;
							_NumberValues = new List<decimal>();
							_NumberValues.Add(nValue);
							for (i = 0; i < _Count; i++)
							{
								if (_Data[i] == -1)
								{
									_Data[i] = 0;
								}
							}
						}
						decimal nNewValue = (decimal)o;
						if (_NumberValues[_NumberValues.Count - 1].Equals(nNewValue))
						{
							_SetData(_NumberValues.Count - 1);
						}
						else
						{
							iDataIndex = _NumberValues.Count;
							_SetData(iDataIndex);
							_NumberValues.Add(nNewValue);
						}
						break;
					case DataTypeCode.Date:
						DateTime dValue;
						if (!(_Value is IList))
						{
							dValue = (DateTime)_Value;
							_DateValues = new List<DateTime>();
							_DateValues.Add(dValue);
							for (i = 0; i < _Count; i++)
							{
								if (_Data[i] == -1)
								{
									_Data[i] = 0;
								}
							}
						}
						DateTime dNewValue = (DateTime)o;
						if (_DateValues[_DateValues.Count - 1].Equals(dNewValue))
						{
							_SetData(_DateValues.Count - 1);
						}
						else
						{
							iDataIndex = _DateValues.Count;
							_SetData(iDataIndex);
							_DateValues.Add(dNewValue);
						}
						break;
					default:
						object oValue;
						if (!(_Value is IList))
						{
							oValue = _Value;
							_Values = new List<object>(_Capacity);
							_Values.Add(oValue);
							for (i = 0; i < _Count; i++)
							{
								if (_Data[i] == -1)
								{
									_Data[i] = 0;
								}
							}
						}
						// Other types skip the duplicate check, so every new object gets its own
						// index.
						iDataIndex = _Values.Count;
						_SetData(iDataIndex);
						_Values.Add(o);
						break;
					}
				}
			}
		}

		#endregion

		#region Type

		public DataType Type
		{
			get { return (DataType)_TypeCode; }
		}

		public object GetValue(int index)
		{
			return GetValue(GetEncoding(index), GetData(index));
		}

		public object GetValue(
			byte encoding,
			int data
		)
		{
			// Data -1 returns the single stored object, other data indexes the list for _TypeCode,
			// and packed encodings are decoded.
			if (encoding == MaxCapacity)
			{
				if (data == -1)
				{
					return _Value;
				}
				switch (_TypeCode)
				{
					case DataTypeCode.String:
						return _StringValues[data];
					case DataTypeCode.Number:
						return _NumberValues[data];
					case DataTypeCode.Date:
						return _DateValues[data];
					default:
						return _Values[data];
				}
			}
			return DataPageUtility.Decode(encoding, data);
		}

		#endregion
	}
}
