using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;

namespace Dralenex.System
{
	/// <summary>
	/// Represents a tabular collection of data with unlimited scrollability and fast sorting capability.
	/// </summary>
	[Immutable]
	public sealed class DataBuffer : ImmutableObjectWithInitializer, IDataBuffer
	{
		/// <summary>
		/// Specfies the maximum number of items in a page.
		/// </summary>
		internal const int PageCapacity = 255;

		/// <summary>
		/// Defines the initializer for the <see cref="DataBuffer"/> class.
		/// </summary>
		public sealed class Initializer : ImmutableObjectWithInitializer.Initializer<DataBuffer>
		{
			public Initializer(DataBuffer @object, bool initialized) :
				base(@object, initialized)
			{
			}

			#region DataBuffer Members

			/// <summary>
			/// Prepares the buffer to receive data coming from the specified data reader.
			/// </summary>
			/// <param name="dataSource">Specifies the data source from which to obtain the data.</param>
			/// <param name="dataReader">Specifies the data reader from which to obtain the data.</param>
			public void BeginLoadData(DataSource dataSource, DbDataReader dataReader)
			{
				#region Build column names and types array
				// Column types are normalized by the data source before the columns are built, so
				// the buffer sees only the types it supports.
				string[] names = new string[dataReader.FieldCount];
				Type[] types = new Type[dataReader.FieldCount];

				for (int i = 0; i < dataReader.FieldCount; i++)
				{
					names[i] = dataReader.GetName(i);
					types[i] = dataSource.NormalizeType(dataReader.GetFieldType(i));
				}
				#endregion

				// begin loading the data buffer.
				BeginLoadData(names, types);
			}

			/// <summary>
			/// Prepares the buffer to receive data.
			/// </summary>
			/// <param name="names">Names of the columns.</param>
			/// <param name="types">Types of the columns.</param>
			public void BeginLoadData(string[] names, Type[] types)
			{
				#region Build columns array
				_Object._Columns = new Column[names.Length];

				for (int i = 0; i < _Object._Columns.Length; i++)
				{
					// The Type is cast to DataType, so this overload depends on that conversion
					// being defined for every type passed.
					_Object._Columns[i] = new Column(names[i], (DataType)types[i]);
				}
				#endregion

				// Resetting the count lets a buffer be reloaded from scratch; each column also
				// gets fresh pages below.
				_Object._RowCount = 0;

				#region Initialize columns
				foreach (Column column in _Object._Columns)
				{
					column.BeginLoadData();
				}
				#endregion
			}

			/// <summary>
			/// Prepares the buffer to receive data.
			/// </summary>
			/// <param name="names">Names of the columns.</param>
			/// <param name="types">Types of the columns.</param>
			public void BeginLoadData(string[] names, DataType[] types)
			{
				#region Build columns array
				_Object._Columns = new Column[names.Length];

				for (int i = 0; i < _Object._Columns.Length; i++)
				{
					_Object._Columns[i] = new Column(names[i], types[i]);
				}
				#endregion

				_Object._RowCount = 0;

				#region Initialize columns
				foreach (Column column in _Object._Columns)
				{
					column.BeginLoadData();
				}
				#endregion
			}

			/// <summary>
			/// Prepares the buffer to receive data.
			/// </summary>
			/// <param name="dataBuffer">Specifies the data buffer from which to obtain the column information.</param>
			public void BeginLoadData(DataBuffer dataBuffer)
			{
				#region Build column names and types array
				string[] names = new string[dataBuffer._Columns.Length];
				DataType[] types = new DataType[dataBuffer._Columns.Length];

				for (int i = 0; i < dataBuffer._Columns.Length; i++)
				{
					names[i] = dataBuffer._Columns[i].Name;
					types[i] = dataBuffer._Columns[i].Type;
				}
				#endregion

				// begin loading the data buffer.
				BeginLoadData(names, types);
			}

			/// <summary>
			/// Loads data from a data provider.
			/// </summary>
			/// <param name="dataSource">Specifies the data source from which to obtain the data.</param>
			/// <param name="dataReader">Specifies the data reader from which to obtain the data.</param>
			/// <param name="trim">Specifies whether to remove excess white-space characters from the data.</param>
			public void LoadData(DataSource dataSource, DbDataReader dataReader, bool trim)
			{
				// The data source turns the reader's current row into normalized values in column
				// order, optionally trimmed.
				LoadData(dataSource.NormalizeRow(dataReader, trim));
			}

			/// <summary>
			/// Loads data.
			/// </summary>
			/// <param name="row">Specifies the row.</param>
			public void LoadData(params object[] row)
			{
				// The row must hold at least one value per column, in column order; extra values
				// are ignored.
				for (int i = 0; i < _Object._Columns.Length; i++)
				{
					_Object._Columns[i].LoadData(row[i]);
				}

				_Object._RowCount++;

				// Load volume is reported to DataGovernor in batches of 100 rows times the column
				// count.
				if (_Object._RowCount % 100 == 0)
				{
					DataGovernor.Increment(_Object._Columns.Length * 100);
				}
			}

			/// <summary>
			/// Loads data from a data buffer.
			/// </summary>
			/// <param name="dataBuffer">Specifies the data buffer to load.</param>
			/// <remarks>
			/// Only the columns that match by name between this data buffer and <paramref name="dataBuffer"/> are copied.
			/// </remarks>
			public void LoadData(DataBuffer dataBuffer)
			{
				// Source columns with no same-named column here are skipped, and target columns
				// without a match receive a null for each source row.
				for (int j = 0; j < _Object._Columns.Length; j++)
				{
					int i = dataBuffer.GetColumnIndex(_Object._Columns[j].Name);

					if (i != -1)
					{
						_Object._Columns[j].LoadData(dataBuffer._Columns[i]);
					}
					else
					{
						for (int r = 0; r < dataBuffer._RowCount; r++)
						{
							_Object._Columns[j].LoadData((object)null);
						}
					}
				}

				_Object._RowCount += dataBuffer._RowCount;

				// When the source row count is not a multiple of 100, the total can jump past a
				// multiple of 100 without reporting.
				if (_Object._RowCount % 100 == 0)
				{
					DataGovernor.Increment(_Object._Columns.Length * 100);
				}
			}

			/// <summary>
			/// Loads a row from a data buffer.
			/// </summary>
			/// <param name="dataBuffer">Specifies the data buffer to load.</param>
			/// <param name="rowNumber">Specifies the row of data to load from the data buffer.</param>
			/// <remarks>
			/// Only the columns that match by name between this data buffer and <paramref name="dataBuffer"/> are copied.
			/// </remarks>
			public void LoadData(DataBuffer dataBuffer, int rowNumber)
			{
				for (int j = 0; j < _Object._Columns.Length; j++)
				{
					int i = dataBuffer.GetColumnIndex(_Object._Columns[j].Name);

					if (i != -1)
					{
						_Object._Columns[j].LoadData(dataBuffer._Columns[i], rowNumber);
					}
					else
					{
						_Object._Columns[j].LoadData((object)null);
					}
				}

				_Object._RowCount++;

				if (_Object._RowCount % 100 == 0)
				{
					DataGovernor.Increment(_Object._Columns.Length * 100);
				}
			}

			/// <summary>
			/// Loads a row from a data buffer.
			/// </summary>
			/// <param name="columns">Specifies the columns to load.</param>
			/// <param name="rowNumber">Specifies the row of data to load from the data buffer.</param>
			public void LoadData(IEnumerable<Column> columns, int rowNumber)
			{
				IEnumerator<Column> en = columns.GetEnumerator();

				// The sequence is walked in step with this buffer's columns, so it must yield at
				// least as many columns, in the same order.
				for (int i = 0; i < _Object._Columns.Length; i++)
				{
					en.MoveNext();

					_Object._Columns[i].LoadData(en.Current, rowNumber);
				}

				_Object._RowCount++;

				if (_Object._RowCount % 100 == 0)
				{
					DataGovernor.Increment(_Object._Columns.Length * 100);
				}
			}

			/// <summary>
			/// Sets the size limit of the data buffer.
			/// </summary>
			public int RowLimit
			{
				get
				{
					return _Object._RowLimit;
				}
				set
				{
					_Object._RowLimit = value;
				}
			}

			/// <summary>
			/// Finalizes data loading.
			/// </summary>
			public void EndLoadData()
			{
				#region Call EndLoadData on each column
				// Flushes each column's partly filled page; without this the last rows stay out of
				// the page list and cannot be read.
				foreach (Column column in _Object._Columns)
				{
					column.EndLoadData();
				}
				#endregion
			}

			#endregion
		}

		/// <summary>
		/// Represents a column in a <see cref="DataBuffer"/> object.
		/// </summary>
		public sealed class Column : IDataBufferColumn
		{
			#region Data Column Members

			/// <summary>
			/// Gets the name of the column.
			/// </summary>
			public string Name
			{
				[DebuggerStepThrough]	
				get
				{
					return _Name;
				}
			}

			/// <summary>
			/// Gets the tags of the column.
			/// </summary>
			public List<string> Tags
			{
				get
				{
					return _Tags;
				}
			}

			/// <summary>
			/// Gets the data type of the column.
			/// </summary>
			public DataType Type
			{
				[DebuggerStepThrough]
				get
				{
					return _Type;
				}
			}

			#endregion

			#region Internal constructors
			internal Column(string name, DataType type)
			{
				_Name = name;
				_Type = type;
				_Tags = new List<string>();
			}
			#endregion

			#region Internal members
			internal void BeginLoadData()
			{
				_Pages = new List<DataPage>();
				_CurrentPage = new DataPage();
				// A new load always starts with an empty page list and one open page.
				_CurrentPage.BeginLoadData(Type, PageCapacity);
			}
			
			internal static int CompareValues(Column column1, int rowNumber1, Column column2, int rowNumber2, bool descending)
			{
				// Row numbers map to a page and an offset inside it; row 300 is page 1, item 45.
				int pageIndex1 = rowNumber1 / PageCapacity;	// the page number of column 1.
				int itemIndex1 = rowNumber1 % PageCapacity;	// the index of the row of data within the page in column 1.

				int pageIndex2 = rowNumber2 / PageCapacity;	// the page number of column 2.
				int itemIndex2 = rowNumber2 % PageCapacity;	// the index of the row of data within the page in column 2.
					
				return DataPage.Compare(column1._Pages[pageIndex1], itemIndex1, column2._Pages[pageIndex2], itemIndex2, descending);
			}

			internal void EndLoadData()
			{
				_CurrentPage.EndLoadData();
				// The final page is appended even when it is empty, which happens when the row
				// count is an exact multiple of the page capacity.
				_Pages.Add(_CurrentPage);
			}

			internal DataPage GetPage(int pageIndex)
			{
				return _Pages[pageIndex];
			}

			public object GetValue(int rowNumber)
			{
				int pageIndex = rowNumber / PageCapacity;	// the page number.
				int itemIndex = rowNumber % PageCapacity;	// the index of the row of data within the page.

				return _Pages[pageIndex].GetValue(itemIndex);
			}

			public bool Is(string tag)
			{
				return _Tags.FindIndex(delegate(string t) { return t != null && t.Equals(tag, StringComparison.OrdinalIgnoreCase); }) != -1;
			}

			internal void LoadData(object o)
			{
				_CurrentPage.LoadData(o);

				// A full page is closed and stored, and a new one is opened, so the open page
				// never holds more than PageCapacity values.
				if (_CurrentPage.Count == _CurrentPage.Capacity)
				{
					_CurrentPage.EndLoadData();

					_Pages.Add(_CurrentPage);

					_CurrentPage = new DataPage();
					_CurrentPage.BeginLoadData(Type, PageCapacity);
				}
			}

			internal void LoadData(Column column, int rowNumber)
			{
				int pageIndex = rowNumber / PageCapacity;	// the page number.
				int itemIndex = rowNumber % PageCapacity;	// the index of the row of data within the page.

				_CurrentPage.LoadData(column._Pages[pageIndex], itemIndex);

				if (_CurrentPage.Count == _CurrentPage.Capacity)
				{
					_CurrentPage.EndLoadData();

					_Pages.Add(_CurrentPage);

					_CurrentPage = new DataPage();
					_CurrentPage.BeginLoadData(Type, PageCapacity);
				}
			}

			internal void LoadData(Column column)
			{
				for (int pageIndex = 0; pageIndex < column._Pages.Count; pageIndex++)
				{
					DataPage page = column._Pages[pageIndex];

					// A full source page is shared directly instead of copied, but only while this
					// column's open page is empty, so row order is kept.
					if (page.Count == PageCapacity && _CurrentPage.Count == 0)
					{
						_Pages.Add(page);
					}
					else
					{
						// Partial pages, or any page once copying has started, are copied value by
						// value so that pages stay full except the last.
						for (int i = 0; i < page.Count; i++)
						{
							LoadData(page.GetValue(i));
						}
					}
				}
			}
			#endregion

			#region Private instance members
			private string _Name;
			private DataType _Type;
			private List<string> _Tags;
			private List<DataPage> _Pages;
			private DataPage _CurrentPage;
			private object _Lock = new object();
			#endregion
		}

		#region Constructors
		public DataBuffer()
		{
		}

		/// <summary>
		/// Hands the caller the initializer that fills this buffer, which is how data is loaded
		/// into it.
		/// </summary>
		public DataBuffer(out Initializer initializer)
		{
			initializer = (Initializer)CreateInitializer();
		}
		#endregion

		#region Private members
		private Column[] _Columns;
		private int _RowCount;
		/// <summary>
		/// -1 means no limit; any other value caps RowCount without removing stored rows.
		/// </summary>
		private int _RowLimit = -1;
		#endregion

		#region EDataBuffer members
		/// <summary>
		/// Gets the number of columns in the buffer.
		/// </summary>
		public int ColumnCount
		{
			[DebuggerStepThrough]
			get
			{
				return _Columns.Length;
			}
		}			

		/// <summary>
		/// Compares two lists of columns.
		/// </summary>
		/// <param name="columns1">The first list of columns.</param>
		/// <param name="rowNumber1">The index of the row in the first list of columns.</param>
		/// <param name="columns2">The second list of columns.</param>
		/// <param name="rowNumber2">The index of the row in the second list of columns.</param>
		/// <returns>+1 if the row in the first list of columns is greater than the row in the second list, 0 
		/// if the rows are equal, or -1 if the row in the first list is less than the row in the second list.</returns>
		/// <threadsafety static="true"/>
		public static int Compare(IEnumerable<Column> columns1, int rowNumber1, IEnumerable<Column> columns2, int rowNumber2)
		{
			return Compare(columns1, 0, rowNumber1, columns2, 0, rowNumber2);
		}

		/// <summary>
		/// Compares two lists of columns.
		/// </summary>
		/// <param name="columns1">The first list of columns.</param>
		/// <param name="sortOrder1">The sort order of the first list of columns.</param>
		/// <param name="rowNumber1">The index of the row in the first list of columns.</param>
		/// <param name="columns2">The second list of columns.</param>
		/// <param name="sortOrder2">The sort order of the second list of columns.</param>
		/// <param name="rowNumber2">The index of the row in the second list of columns.</param>
		/// <returns>+1 if the row in the first list of columns is greater than the row in the second list, 0 
		/// if the rows are equal, or -1 if the row in the first list is less than the row in the second list.</returns>
		/// <threadsafety static="true"/>
		public static int Compare(IEnumerable<Column> columns1, int sortOrder1, int rowNumber1, IEnumerable<Column> columns2, int sortOrder2, int rowNumber2)
		{
			// Warning: For performance reasons this function does not check whether columns1 and columns2 are of
			//	the same size. It is assumed that whoever calls this function knows that the two collections are identical.

			// We pass the sort order (as a number between -1 and +1) because the columns might contain blank or null
			//	values. In these cases we have no basis for being able to compare.

			if (rowNumber1 == -1 && rowNumber2 == -1)
				return 0;
			else if (rowNumber1 == -1)
				return +1;
			else if (rowNumber2 == -1)
				return -1;

			int result = 0;

			IEnumerator<Column> cn2 = columns2.GetEnumerator();

			// Go through all columns and compare each value.
			foreach (Column column1 in columns1)
			{
				cn2.MoveNext();
				
				Column column2 = cn2.Current;

				// A null column carries no values, so the sort order numbers decide the comparison
				// instead.
				if (column1 != null)
				{
					result = Column.CompareValues(column1, rowNumber1, column2, rowNumber2, false);
				}
				else
				{
					// The null columns should be last in the list, so here cn2.Current is also null.  However,
					//	cn2.Current might have been set to null because of a limit in terms of number of columns,
					//	in which case this check is breached and we get an exception.
					result = sortOrder1.CompareTo(sortOrder2);
				}

				// It means we have already found a difference between the two rows, 
				//	we can stop comparing the rest.
				if (result != 0)
					return result;
			}

			return result;
		}

		#endregion

		protected override ImmutableObjectInitializer _CreateInitializer(bool initialized)
		{
			return new Initializer(this, initialized);
		}

		/// <summary>
		/// Gets a no-lock column relatively to the index of the column in the buffer.
		/// </summary>
		/// <param name="index">Specifies the (zero-relative) index of the column.</param>
		/// <returns>The column requested.</returns>
		/// <threadsafety instance="true"/>
		public Column GetColumn(int index)
		{
			return _Columns[index];
		}

		IDataBufferColumn IDataBuffer.GetColumn(int index)
		{
			return _Columns[index];
		}

		/// <summary>
		/// Gets a no-lock column relatively to its column name.
		/// </summary>
		/// <param name="name">Specifies the name of the column.</param>
		/// <returns>The column requested.</returns>
		/// <exception cref="ArgumentOutOfRangeException">The name of the column passed does not exist.</exception>
		/// <threadsafety instance="true"/>
		public Column GetColumn(string name)
		{
			return _Columns[GetColumnIndex(name)];
		}

		IDataBufferColumn IDataBuffer.GetColumn(string name)
		{
			return _Columns[GetColumnIndex(name)];
		}

		/// <summary>
		/// Gets the index of a column.
		/// </summary>
		/// <param name="name">Specifies the name of the column.</param>
		/// <returns>The index of the column requested, or -1 if the column does not exist.</returns>
		/// <threadsafety instance="true"/>
		public int GetColumnIndex(string name)
		{
			// Names are matched ignoring case, and the first match wins, so duplicate names hide
			// the later columns.
			return Array.FindIndex(_Columns, delegate(Column c) { return c.Name.Equals(name, StringComparison.OrdinalIgnoreCase); });
		}

		/// <summary>
		/// Gets a value indicating the size of the buffer.
		/// </summary>
		public ObjectSize ObjectSize
		{
			get 
			{
				// The size class counts one page per column per page of rows; 3 pages and 40
				// columns give 120, which is VeryLarge.
				if (PageCount * ColumnCount > 100)
					return ObjectSize.VeryLarge;
				else
					return ObjectSize.Large;
			}
		}

		/// <summary>
		/// Gets the number of pages that contain the data.
		/// </summary>
		public int PageCount
		{
			[DebuggerStepThrough]
			get
			{
				// This always adds one page, matching the open page that EndLoadData appends; 255
				// rows give 2 pages, the second empty.
				return (_RowCount / PageCapacity) + 1;
			}
		}

		/// <summary>
		/// Gets the number of rows in the buffer.
		/// </summary>
		public int RowCount
		{
			[DebuggerStepThrough]
			get
			{
				// With a limit set, only the smaller of the limit and the loaded count is
				// reported.
				if (_RowLimit == -1)
					return _RowCount;
				else
					return Math.Min(_RowLimit, _RowCount);
			}
		}
	}
}
