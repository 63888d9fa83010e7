/*
 * Walks the rows of a data buffer one at a time, in storage order or through a DataIndex, forward
 * or backward, and reads column values at the current row. Position is kept as a buffer row number
 * and, when an index is set, a position within that index. Both start on a sentinel that marks
 * before-first, and MoveNext returns to that sentinel once it runs past the end, so the cursor can
 * be iterated again. ColumnCollection takes the buffer's columns once, at construction, and
 * resolves them by position, case-insensitive name or tag.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Dralenex.System
{
	/// <exclude/>
	public sealed class DataCursor: IDataCursor, IScriptClosureParameterValues
	{
		private IDataBuffer       _DataBuffer;
		private DataIndex         _DataIndex;
		private ColumnCollection  _Columns;

		/// <summary>
		/// _RowNumber is the buffer row read by the accessors, even when rows come through the
		/// index; _DataIndexRowNumber is the position within the index and is only stepped when an
		/// index is set.
		/// </summary>
		private int _RowNumber;
		private int _DataIndexRowNumber;
		private bool _ReverseOrder;
		/// <summary>
		/// -1 when going forward; when going backward, the row count of the index if one is set,
		/// else of the buffer.
		/// </summary>
		private int _SentinelRowNumber;

		// Construction

		public DataCursor(IDataBuffer dataBuffer)
		{
			this._DataBuffer  = dataBuffer;
			this._DataIndex   = null;
			this._Columns     = new ColumnCollection(dataBuffer);
			this._ReverseOrder = false;

			// Reset must run after the order and index fields are set, because it reads both to
			// choose the sentinel.
			this.Reset();
		}

		public DataCursor(IDataBuffer dataBuffer, bool reverseOrder)
		{
			this._DataBuffer  = dataBuffer;
			this._DataIndex   = null;
			this._Columns     = new ColumnCollection(dataBuffer);
			this._ReverseOrder = reverseOrder;

			this.Reset();
		}

		public DataCursor(IDataBuffer dataBuffer, DataIndex dataIndex)
		{
			this._DataBuffer  = dataBuffer;
			this._DataIndex   = dataIndex;
			this._Columns     = new ColumnCollection(dataBuffer);
			this._ReverseOrder = false;

			this.Reset();
		}

		public DataCursor(IDataBuffer dataBuffer, DataIndex dataIndex, bool reverseOrder)
		{
			this._DataBuffer  = dataBuffer;
			this._DataIndex   = dataIndex;
			this._Columns     = new ColumnCollection(dataBuffer);
			this._ReverseOrder = reverseOrder;

			this.Reset();
		}

		public object this[int index]
		{
			get
			{
				return this._Columns[index].GetValue(this._RowNumber);
			}
		}

		public object this[string name]
		{
			get
			{
				return this._Columns[name].GetValue(this._RowNumber);
			}
		}

		public object this[IDataBufferColumn column]
		{
			get
			{
				return column.GetValue(this._RowNumber);
			}
		}

		public ColumnCollection Columns
		{
			get
			{
				return this._Columns;
			}
		}

		/// <summary>
		/// Compares the current rows of two cursors by passing each cursor's buffer row number to
		/// DataBuffer.Compare.
		/// </summary>
		public static int Compare(DataCursor dataCursor1, IEnumerable<DataBuffer.Column> columns1, int sortOrder1, DataCursor dataCursor2, IEnumerable<DataBuffer.Column> columns2, int sortOrder2)
		{
			return DataBuffer.Compare(columns1, sortOrder1, dataCursor1._RowNumber, columns2, sortOrder2, dataCursor2._RowNumber);
		}

		public object[] CurrentRow
		{
			get
			{
				// A new array is built on each read, so callers may keep or change it without
				// affecting the cursor.
				object[] values = new object[this._Columns.Count];

				for (int i = 0; i < values.Length; i++)
					values[i] = this._Columns[i].GetValue(this._RowNumber);

				return values;
			}
		}

		public DataBuffer DataBuffer
		{
			get
			{
				// The cast throws InvalidCastException when the buffer is not a DataBuffer;
				// DataView below does the same for views.
				return (DataBuffer) this._DataBuffer;
			}
		}

		public DataIndex DataIndex
		{
			get
			{
				return this._DataIndex;
			}
			set
			{
				this._DataIndex = value;
				// Changing the index restarts iteration, since the reverse-order sentinel depends
				// on the index's row count.
				this.Reset();
			}
		}

		public DataView DataView
		{
			get
			{
				return (DataView) this._DataBuffer;
			}
		}

		public IDataBuffer IDataBuffer
		{
			get
			{
				return this._DataBuffer;
			}
		}

		public bool MoveNext()
		{
			if (!this._ReverseOrder)
			{
				if (this._DataIndex == null)
				{
					// Example with three rows: from -1 the cursor yields rows 0, 1 and 2; the next
					// call reaches 3, resets to -1 and returns false.
					this._RowNumber++;

					if (this._RowNumber >= this._DataBuffer.RowCount)
						this.Reset();
				}
				else
				{
					this._DataIndexRowNumber++;

					if (this._DataIndexRowNumber >= this._DataIndex.RowCount)
						this.Reset();
					else
						this._RowNumber = this._DataIndex.GetDataBufferRowNumber(this._DataIndexRowNumber);
				}
			}
			else
			{
				if (this._DataIndex == null)
				{
					this._RowNumber--;

					// Without an index, going backward from sentinel 3 yields rows 2, 1 and 0;
					// stepping to -1 resets to 3 and returns false. An empty buffer returns false
					// on the first call in either direction.
					if (this._RowNumber < 0)
						this.Reset();
				}
				else
				{
					this._DataIndexRowNumber--;

					if (this._DataIndexRowNumber < 0)
						this.Reset();
					else
						this._RowNumber = this._DataIndex.GetDataBufferRowNumber(this._DataIndexRowNumber);
				}
			}

			// In reverse order the sentinel is the row count, not -1, so the end is detected by
			// comparing against the sentinel.
			return !(this._RowNumber == this._SentinelRowNumber);
		}

		public void Reset()
		{
			if (!this._ReverseOrder)
				this._SentinelRowNumber = -1;
			else
				if (this._DataIndex == null)
					this._SentinelRowNumber = this._DataBuffer.RowCount;
				else
					this._SentinelRowNumber = this._DataIndex.RowCount;

			this._RowNumber         = this._SentinelRowNumber;
			this._DataIndexRowNumber = this._SentinelRowNumber;
		}

		public bool ReverseOrder
		{
			get
			{
				return this._ReverseOrder;
			}
		}

		public int RowCount
		{
			get
			{
				return this._DataBuffer.RowCount;
			}
		}

		public int RowNumber
		{
			get
			{
				return this._RowNumber;
			}
			set
			{
				this._RowNumber = value;
			}
		}

		public bool Seek(params object[] values)
		{
			// Seek needs a DataIndex; with none set this line throws NullReferenceException. A -1
			// result means no match and is mapped to the sentinel, so the return value reports
			// false.
			this._RowNumber = this._DataIndex.Seek(values);

			if (this._RowNumber == -1)
				this._RowNumber = this._SentinelRowNumber;

			this._DataIndexRowNumber = this._SentinelRowNumber;			
			
			return !(this._RowNumber == this._SentinelRowNumber);
		}

		public class ColumnCollection: IEnumerable<IDataBufferColumn>
		{
			private IDataBufferColumn[] _Columns;
			private Dictionary<string, int> _ColumnIndex; // case-insensitive columnName -> _Columns index

			internal ColumnCollection(IDataBuffer dataBuffer)
			{
				this._Columns    = new IDataBufferColumn[dataBuffer.ColumnCount];
				this._ColumnIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

				for (int i = 0; i < this._Columns.Length; i++)
				{
					this._Columns[i]                      = dataBuffer.GetColumn(i);
					// When two columns share a name ignoring case, the later one wins the name
					// lookup.
					this._ColumnIndex[this._Columns[i].Name] = i;
				}
			}

			public IDataBufferColumn this[int index]
			{
				get
				{
					return this._Columns[index];
				}
			}

			public IDataBufferColumn this[string name]
			{
				get
				{
					// An unknown name gives index -1, and the array access then throws
					// IndexOutOfRangeException.
					return this[this.IndexOf(name)];
				}
			}

			public IDataBufferColumn this[Tag tag]
			{
				get
				{
					// Returns the first column whose Is accepts the tag, or null when none does;
					// Has relies on that null.
					for (int i = 0; i < this._Columns.Length; i++)
						if (this._Columns[i].Is(tag))
							return this._Columns[i];

					return null;
				}
			}

			public int Count
			{
				get
				{
					return this._Columns.Length;
				}
			}

			public IEnumerator<IDataBufferColumn> GetEnumerator()
			{
				foreach (IDataBufferColumn column in this._Columns)
					yield return column;
			}

			global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}

			public bool Has(Tag tag)
			{
				return (this[tag] != null);
			}

			public int IndexOf(string name)
			{
				if (this._ColumnIndex.ContainsKey(name))
					return this._ColumnIndex[name];
				else
					return -1;
			}
		}
	}
}
