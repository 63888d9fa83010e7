using System; 
using System.Collections.Generic;
namespace Dralenex.System
{
	/// <summary>
	/// An object that represents an index built from a <see cref="DataBuffer"/>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The index-building process walks the contents of the <see cref="DataBuffer"/>,
	/// page by page. For each page, it evaluates the value of each column specified in
	/// <paramref name="columnNames"/> or <paramref name="columns"/> parameter of the
	/// constructor. Per these values, the algorithm then assembles a key for the row.
	/// </para>
	/// <para>
	/// All key instances are maintained by the <see cref="DataIndex"/>, and their values are
	/// stored in index pages with a similar structure to those used by the underlying
	/// <see cref="DataBuffer"/>. Since the cumulative size of index pages is much smaller,
	/// the <see cref="DataIndex"/> constructor attempts to load them into memory. The index
	/// pages are keep in alphabetized order to enable fast searches.
	/// </para>
	/// <para>
	/// Duplicate keys are allowed. If a key is encountered for which an identical value
	/// already exists, the key's row number is appended to the <see cref="IndexKey"/> instance
	/// already in the index. When a consumer requests the row number for that key, all applicable
	/// row numbers are provided.
	/// </para>
	/// </remarks>
	/// <example>
	/// <code language="cs">
	/// // Create a new instance of the SqlDataSource class.
	/// SqlDataSource ds = new SqlDataSource();
	/// ds.ConnectionInfo.SetConnectionString(SqlClientFactory.Instance, "Data Source=localhost; Initial Catalog=Pubs; Integrated Security=True");
	/// 
	/// // Create a new instance of the DataBuffer class.
	/// DataBuffer titles = ds.Execute("select type, title from title").Tables[0];
	/// 
	/// // Create a new instance of the DataIndex class to
	/// // index all value in 1st column in ascending order.
	/// DataIndex dataIndex = new DataIndex(titles, new string[] { titles.GetColumn(0).Name });
	/// 
	/// // List all values in 1st column in sorted order.
	/// for (int i = 0; i &lt; dataIndex.KeyCount; i++) {
	///		IndexKey key = dataIndex.GetKey(i);
	///		Response.Write(key[0] + "&lt;br&gt;");
	/// }
	/// </code>
	/// </example>
	/// <seealso cref="DataBuffer"/>
	/// <seealso cref="IndexKey"/>
	/// <seealso cref="DataPage"/>
	public class DataIndex
	{
		private DataBuffer _DataBuffer;
		private bool _RandomAccess;
		private bool _Unique;
		
		/// <summary>
		/// Key columns in key order. A name that matches no buffer column is skipped, so this list
		/// can be shorter than the names passed in.
		/// </summary>
		private List<DataBuffer.Column> _Columns;
		/// <summary>
		/// One flag per key column position; true reverses that column. The shorter constructors
		/// pass an all-false array, which means all ascending.
		/// </summary>
		private bool[] _Descending;
		/// <summary>
		/// Kept only when random access was requested. Filter, Seek and KeyCount read it, so they
		/// are usable only on such an index.
		/// </summary>
		private IIndex _Index;
		
		/// <summary>
		/// Maps index order to buffer row numbers. It stays null for presorted builds, where index
		/// row n is buffer row n.
		/// </summary>
		private int[] _RowNumbers;
		
		/// <summary>
		/// Initializes an instance of the <see cref="DataIndex"/> class for
		/// random access, ascending, unique index.
		/// </summary>
		/// <param name="dataBuffer">
		/// The data buffer on which to base the new index instance.
		/// </param>
		/// <param name="columnNames">
		/// An array of strings that specify the names of columns in the order in which they
		/// are indexed.
		/// </param>
		public DataIndex(DataBuffer dataBuffer, string[] columnNames) :
			this(dataBuffer, true, false, false, columnNames) {}
		/// <summary>
		/// Initializes an instance of the <see cref="DataIndex"/> class for
		/// random access, unique index.
		/// </summary>
		/// <param name="dataBuffer">
		/// The data buffer on which to base the new index instance.
		/// </param>
		/// <param name="randomAccess">
		/// A <see cref="Boolean"/> value that indicates if random access (seeking or filtering)
		/// is to be enabled. Specify <c>true</c> to enable random access; otherwise, <c>false</c>.
		/// If this option is <c>false</c>, only sorting over the key is allowed.
		/// </param>
		/// <param name="presorted">
		/// A <see cref="Boolean"/> value that indicates if all rows in the data buffer are pre-sorted
		/// on the given columns, materially expediting the construction of the index.
		/// Specify <c>true</c> if all rows in the data buffer are pre-sorted; otherwise, <c>false</c>.
		/// </param>
		/// <param name="unique">
		/// A <see cref="Boolean"/> value that indicates if the index is to be unique or nonunique,
		/// i.e., tolerant of duplicate key values.
		/// Specify <c>true</c> if the index is to be unique; otherwise, <c>false</c>.
		/// Techically, non-unique tolerance creates 2-3 objects for every unique key. Normalizing
		/// the structure of the underlying data buffer before indexing is recommended.
		/// </param>
		/// <param name="columnNames">
		/// An array of strings that specify the names of columns in the order in which they
		/// are indexed.
		/// </param>
		public DataIndex(DataBuffer dataBuffer, bool randomAccess, bool presorted, bool unique,
			string[] columnNames) : this(dataBuffer, randomAccess, presorted, unique, columnNames,
				new bool[columnNames.Length]) {}
		
		/// <summary>
		/// Initializes an instance of the <see cref="DataIndex"/> class.
		/// </summary>
		/// <param name="dataBuffer">
		/// The data buffer on which to base the new index instance.
		/// </param>
		/// <param name="randomAccess">
		/// A <see cref="Boolean"/> value that indicates if random access (seeking or filtering)
		/// is to be enabled. Specify <c>true</c> to enable random access; otherwise, <c>false</c>.
		/// If this option is <c>false</c>, only sorting over the key is allowed.
		/// </param>
		/// <param name="presorted">
		/// A <see cref="Boolean"/> value that indicates if all rows in the data buffer are pre-sorted
		/// on the given columns, materially expediting the construction of the index.
		/// Specify <c>true</c> if all rows in the data buffer are pre-sorted; otherwise, <c>false</c>.
		/// </param>
		/// <param name="unique">
		/// A <see cref="Boolean"/> value that indicates if the index is to be unique or nonunique,
		/// i.e., tolerant of duplicate key values.
		/// Specify <c>true</c> if the index is to be unique; otherwise, <c>false</c>.
		/// Techically, non-unique tolerance creates 2-3 objects for every unique key. Normalizing
		/// the structure of the underlying data buffer before indexing is recommended.
		/// </param>
		/// <param name="columnNames">
		/// An array of strings that specify the names of columns in the order in which they
		/// are indexed.
		/// </param>
		/// <param name="descending">
		/// An array of <see cref="Boolean"/> values that indicate the sorting direction of columns
		/// in the index.
		/// Specify <c>true</c> for descending direction; otherwise, <c>false</c> for ascending direction.
		/// </param>
		public DataIndex(DataBuffer dataBuffer, bool randomAccess, bool presorted, bool unique,
			string[] columnNames, bool[] descending)
		{
			this._DataBuffer = dataBuffer;
			this._RandomAccess = randomAccess;
			this._Unique = unique;
			this._Descending = descending;
			// The fields must be set first. _BuildIndex picks the index type from _Unique, and its
			// sort compares keys through _Descending.
			_BuildIndex(columnNames, presorted);
		}
		
		/// <summary>
		/// Initializes an instance of the <see cref="DataIndex"/> class by replicating the definition
		/// of another data index instance.
		/// </summary>
		/// <param name="dataBuffer">
		/// The data buffer on which to base the new index instance. Note this instance is different
		/// from the one associated with the data index to replicate.
		/// </param>
		/// <param name="dataIndex">
		/// The data index to replicate.
		/// </param>
		public DataIndex(DataBuffer dataBuffer, DataIndex dataIndex)
		{
			this._DataBuffer = dataBuffer;
			this._RandomAccess = dataIndex._RandomAccess;
			this._Unique = dataIndex._Unique;
			// The descending flags are shared by reference with the source index.
			this._Descending = dataIndex._Descending;
			
			List<string> columnNames = new List<string>();
			foreach (DataBuffer.Column column in dataIndex._Columns) {
				columnNames.Add(column.Name);
			}
			// The rebuild is always treated as unsorted, and the column names are matched again
			// against the new buffer.
			_BuildIndex(columnNames, false);
		}
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////
		
		private void _BuildIndex(IEnumerable<string> columnNames, bool presorted)
		{
			DataBuffer.Column column;
			_Columns = new List<DataBuffer.Column>();
			// Names match case-insensitively and the first matching column wins.
			foreach (string columnName in columnNames) {
				for (int columnIndex = 0; columnIndex < _DataBuffer.ColumnCount; columnIndex++) {
					column = _DataBuffer.GetColumn(columnIndex);
					if (column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)) {
						_Columns.Add(column);
						break;
					}
				}
			}
			
			IIndex index;
			if (_Unique) {
				// UniqueIndex adds through Dictionary.Add, so a duplicate key throws
				// ArgumentException and aborts the build.
				index = new UniqueIndex(_DataBuffer);
			} else {
				index = new NonuniqueIndex(_DataBuffer);
			}
			
			int pageIndex;
			int pageOffset;
			int rowIndex;
			IndexKey key;
			int columnIndex2;
			
			for (pageIndex = 0; pageIndex < _DataBuffer.PageCount; pageIndex++) {
				// Row numbers are global across pages: row 5 of page 2 is 2 * PageCapacity + 5.
				pageOffset = pageIndex * DataBuffer.PageCapacity;
				// The first key column gives each page's row count, so at least one name must
				// match when the buffer has pages.
				for (rowIndex = 0; rowIndex < _Columns[0].GetPage(pageIndex).Count; rowIndex++) {
					key = new IndexKey(this);
					for (columnIndex2 = 0; columnIndex2 < _Columns.Count; columnIndex2++) {
						key.LoadData(_Columns[columnIndex2].Type.Code, _Columns[columnIndex2].GetPage(pageIndex), rowIndex);
					}
					// With presorted set, keys are recorded in arrival order as the sorted order.
					// Nothing checks that the rows really are sorted.
					index.AddKey(key, pageOffset + rowIndex, presorted);
				}
			}
			
			// Sort orders the keys and returns buffer row numbers in key order. Presorted builds
			// skip it and leave _RowNumbers null.
			if (!presorted) {
				_RowNumbers = index.Sort(_DataBuffer);
			}
			
			// Without random access the key structure is dropped after sorting, and only
			// _RowNumbers remains.
			if (_RandomAccess) {
				_Index = index;
			}
		}
		
		/// <summary>
		/// values[i] is encoded with the type of key column i. More values than key columns throws.
		/// Fewer values build a shorter key that never equals a full key, so nothing is found.
		/// </summary>
		private IndexKey _BuildKey(object[] values)
		{
			IndexKey key = new IndexKey(this);
			for (int i = 0; i < values.Length; i++) {
				key.LoadData(_Columns[i].Type.Code, values[i]);
			}
			return key;
		}
		/// <summary>
		/// Gets the columns in the data buffer on which the index is based,
		/// in indexing order.
		/// </summary>
		public IEnumerable<DataBuffer.Column> Columns {get {return _Columns;}}
		/// <summary>
		/// Gets the data buffer on which the index is based.
		/// </summary>
		public DataBuffer DataBuffer {get {return _DataBuffer;}}
		/// <summary>
		/// Filters key instances using values from specified key.
		/// </summary>
		/// <param name="keyIndex">
		/// A 32-bit, zero-based integer value that specifies the key to use for filtering.
		/// </param>
		/// <returns>
		/// An array of 32-bit integer values that represent key indexes for all the key instances
		/// that match the source key for all columns in the IndexKey object.
		/// </returns>
		/// <example>
		/// <code language="cs">
		/// // Create a new instance of the SqlDataSource class.
		/// SqlDataSource ds = new SqlDataSource();
		/// ds.ConnectionInfo.SetConnectionString(SqlClientFactory.Instance, "Data Source=localhost; Initial Catalog=Pubs; Integrated Security=True");
		/// 
		/// // Create a new instance of the DataBuffer class.
		/// DataBuffer titles = ds.Execute("select type, title from title").Tables[0];
		/// 
		/// // Create a new instance of the DataIndex class to
		/// // index all value in 1st column in ascending order.
		/// DataIndex dataIndex = new DataIndex(titles, new string[] { titles.GetColumn(0).Name });
		/// 
		/// // Filter titles with same type as 1st title.
		/// int[] matchingKeys = dataIndex.Filter(0);
		/// for (int i = 0; i &lt; matchingKeys.GetLength(0); i++) {
		///		Response.Write(titles.GetValue(0, matchingKeys[i]) + "&lt;br&gt;");
		///		Response.Write(titles.GetValue(1, matchingKeys[i]) + "&lt;br&gt;&lt;br&gt;");
		/// }
		/// </code>
		/// </example>
		public int[] Filter(int keyIndex)
		{
			// keyIndex is a position in the sorted list of distinct keys, not a buffer row. A
			// nonunique key can return several rows.
			return _Index.Filter(_Index.GetKey(keyIndex));
		}
		
		/// <summary>
		/// Filters key instances using provided values.
		/// </summary>
		/// <param name="values">
		/// An array of values to use for filtering through all key columns.
		/// </param>
		/// <returns>
		/// An array of 32-bit integer values that represent key indexes for all the key instances
		/// that match the source values for all columns in the IndexKey object.
		/// </returns>
		/// <example>
		/// <code language="cs">
		/// // Create a new instance of the SqlDataSource class.
		/// SqlDataSource ds = new SqlDataSource();
		/// ds.ConnectionInfo.SetConnectionString(SqlClientFactory.Instance, "Data Source=localhost; Initial Catalog=Pubs; Integrated Security=True");
		/// 
		/// // Create a new instance of the DataBuffer class.
		/// DataBuffer titles = ds.Execute("select type, title from title").Tables[0];
		/// 
		/// // Create a new instance of the DataIndex class to
		/// // index all value in 1st column in ascending order.
		/// DataIndex dataIndex = new DataIndex(titles, new string[] { titles.GetColumn(0).Name });
		/// 
		/// // Filter titles with popular_comp type.
		/// int[] matchingKeys = dataIndex.Filter(new object[] { "popular_comp" });
		/// for (int i = 0; i &lt; matchingKeys.GetLength(0); i++) {
		///		Response.Write(titles.GetValue(0, matchingKeys[i]) + "&lt;br&gt;");
		///		Response.Write(titles.GetValue(1, matchingKeys[i]) + "&lt;br&gt;&lt;br&gt;");
		/// }
		/// </code>
		/// </example>
		public int[] Filter(object[] values)
		{
			return _Index.Filter(_BuildKey(values));
		}
		/// <summary>
		/// Gets the 32-bit, zero-based integer value that represents the row number in the 
		/// underlying data buffer.
		/// </summary>
		/// <param name="indexRowNumber">
		/// A 32-bit, zero-based integer value that specifies the row number in the index.
		/// </param>
		/// <returns>
		/// A 32-bit, zero-based integer value that represents the row number in the underlying
		/// data buffer.
		/// </returns>
		public int GetDataBufferRowNumber(int indexRowNumber)
		{
			// Presorted builds keep no mapping, because index order already equals buffer order.
			if (_RowNumbers == null) {
				return indexRowNumber;
			}
			return _RowNumbers[indexRowNumber];
		}
		/// <summary>
		/// Gets the number of key instances in the index.
		/// </summary>
		public int KeyCount {get {return _Index.KeyCount;}}
		/// <summary>
		/// Gets the number of rows in the underlying data buffer.
		/// </summary>
		public int RowCount {get {
			// This follows the same rule: with no mapping, the buffer's own row count applies.
			if (_RowNumbers == null) {
				return _DataBuffer.RowCount;
			} else {
				return _RowNumbers.Length;
			}
		}}
		/// <summary>
		/// Locates a key instance within the index.
		/// </summary>
		/// <param name="keyIndex">
		/// A 32-bit, zero-based integer value that specifies the key to seek.
		/// </param>
		/// <returns>
		/// A 32-bit, zero-based integer value that represents the data buffer row number.
		/// If the key was not found, <c>-1</c> is returned.
		/// </returns>
		public int Seek(int keyIndex)
		{
			// keyIndex counts sorted distinct keys. The result is a buffer row number, or -1 when
			// the key is absent.
			return _Index.Seek(_Index.GetKey(keyIndex));
		}
		/// <summary>
		/// Locates a key instance within the index.
		/// </summary>
		/// <param name="values">
		/// An array of values to use for filtering through all key columns.
		/// </param>
		/// <returns>
		/// A 32-bit, zero-based integer value that represents the data buffer row number.
		/// If the key was not found, <c>-1</c> is returned.
		/// </returns>
		public int Seek(object[] values)
		{
			return _Index.Seek(_BuildKey(values));
		}
		//////////////////////////////////////////////////////////////////////
		// STRUCTURES
		//////////////////////////////////////////////////////////////////////
		
		private struct IndexPage : IDataPage
		{
			/// <summary>
			/// There is one slot per key column. An encoding equal to DataPage.MaxCapacity marks a
			/// value held in _Values, and _Data then holds its position there.
			/// </summary>
			private byte[] _Encoding;
			private int[] _Data;
			private List<object> _Values;
			/// <summary>
			/// The number of slots loaded so far. It bounds every comparison, equality test and
			/// hash.
			/// </summary>
			private int _Count;
			
			/// <summary>
			/// This is a struct. LoadData changes stick only because IndexKey calls it through a
			/// field that is not readonly. _Values is created only when first needed.
			/// </summary>
			public IndexPage(int capacity)
			{
				_Encoding = new byte[capacity];
				_Data = new int[capacity];
				_Values = null;
				_Count = 0;
			}
			
			//////////////////////////////////////////////////////////////////////
			// METHODS
			//////////////////////////////////////////////////////////////////////
			
			/// <summary>
			/// Compares the current <see cref="IndexPage"/> object to another object
			/// of the same type.
			/// </summary>
			public int CompareTo(IndexPage page, bool[] descending)
			{
				// Columns are compared in key order and the first difference decides.
				// descending[i] reverses column i.
				int compare = 0;
				for (int i = 0; i < Math.Min(_Count, page._Count); i++) {
					compare = DataPageUtility.Compare(this, i, page, i, descending[i]);
					if (compare != 0) {
						break;
					}
				}
				// When the shared prefix is equal, the shorter key sorts first: a one-value key
				// against a two-value key with the same first value gives -1.
				if (compare == 0) {
					compare = _Count.CompareTo(page._Count);
				}
				return compare;
			}
			public byte Count {get {
				if (_Count == -1) {
					return 1;
				} else {
					return (byte) _Count;
				}
			}}
			
			public override bool Equals(object o)
			{
				if (o != null && o.GetType() == typeof(IndexPage)) {
					return Equals((IndexPage)o);
				}
				return base.Equals(o);
			}
			
			public bool Equals(IndexPage page)
			{
				// Keys of different lengths are never equal, which agrees with CompareTo ordering
				// them by length.
				if (_Count != page._Count) {
					return false;
				}
				for (int i = 0; i < _Count; i++) {
					if (!DataPageUtility.Equals(this, i, page, i)) {
						return false;
					}
				}
				return true;
			}
			
			/// <summary>
			/// Gets the data value at the specified data page index.
			/// </summary>
			/// <param name="index">
			/// A 32-bit, zero-based integer value that specifies the index of the value
			/// to retrieve.
			/// </param>
			public int GetData(int index)
			{
				return _Data[index];
			}
			/// <summary>
			/// Gets the encoding value at the specified data page index.
			/// </summary>
			/// <param name="index">
			/// A 32-bit, zero-based integer value that specifies the index of the value
			/// to retrieve.
			/// </param>
			public byte GetEncoding(int index)
			{
				return _Encoding[index];
			}
			public override int GetHashCode()
			{
				// Only the loaded slots are hashed, which is the same range Equals compares.
				int hash = 17;
				for (int i = 0; i < _Count; i++)
				{
					hash = 37 * hash + DataPageUtility.GetHashCode(this, i);
				}
				return hash;
			}
			/// <summary>
			/// Gets the data value at the specified data page index.
			/// </summary>
			/// <param name="encoding">
			/// A byte value that represents the type of the value to retrieve for
			/// correct interpretation of the 32-bit data value.
			/// </param>
			/// <param name="data">
			/// A 32-bit integer value that represents data according to the
			/// <paramref name="encoding"/> parameter.
			/// </param>
			/// <returns>
			/// An object that represents the decoded value.
			/// </returns>
			public object GetValue(byte encoding, int data)
			{
				// Values stored out of line are read back from _Values. All others decode from the
				// 32-bit data alone.
				if (encoding != DataPage.MaxCapacity) {
					return DataPageUtility.Decode(encoding, data);
				} else {
					return _Values[data];
				}
			}
			
			/// <summary>
			/// Loads a value into the next index in the data page.
			/// </summary>
			/// <param name="typeCode">
			/// An enumerated value that specifies the type of data to load.
			/// </param>
			/// <param name="o">
			/// The value to load.
			/// </param>
			public void LoadData(DataTypeCode typeCode, object o)
			{
				object value;
				// Encode writes the encoding and data straight into the next slot. value matters
				// only when the encoding marks it as out of line.
				DataPageUtility.Encode(typeCode, o, out _Encoding[_Count], out _Data[_Count], out value);
				if (_Encoding[_Count] == DataPage.MaxCapacity) {
					if (_Values == null) {
						_Values = new List<object>();
					}
					// For an out-of-line value, _Data is overwritten with the value's position in
					// _Values.
					_Data[_Count] = _Values.Count;
					_Values.Add(value);
				}
				// Loading past the constructor's capacity, which is the key column count, throws
				// IndexOutOfRangeException.
				_Count++;
			}
			/// <summary>
			/// Loads a value in the specified page into the next index in the data page.
			/// </summary>
			/// <param name="typeCode">
			/// An enumerated value that specifies the type of data to load.
			/// </param>
			/// <param name="page">
			/// A <see cref="DataPage"/> object that represents the data page to
			/// transcribe the value from.
			/// </param>
			/// <param name="rowIndex">
			/// A 32-bit, zero-based integer value that specifies the index of the
			/// value to transcribe in the source <paramref name="page"/>.
			/// </param>
			public void LoadData(DataTypeCode typeCode, DataPage page, int rowIndex)
			{
				// The source page's encoded form is copied as is, so in-line values are not
				// re-encoded.
				_Encoding[_Count] = page.GetEncoding(rowIndex);
				if (_Encoding[_Count] != DataPage.MaxCapacity) {
					_Data[_Count] = page.GetData(rowIndex);
				} else {
					if (_Values == null) {
						_Values = new List<object>();
					}
					_Data[_Count] = _Values.Count;
					// Out-of-line values are fetched from the source page and stored again in this
					// page's own list.
					_Values.Add(page.GetValue(rowIndex));
				}
				_Count++;
			}
		}
		//////////////////////////////////////////////////////////////////////
		// CLASSES
		//////////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// Represents a key in the index.
		/// </summary>
		/// <remarks>
		/// Key instances, although immutable like the columns in the <see cref="DataIndex"/>,
		/// are allocated with a container for a single item. The page is extended with new
		/// item containers as new columns are added to the key.
		/// </remarks>
		/// <seealso cref="DataIndex"/>
		private sealed class IndexKey : IComparable<IndexKey>
		{
			private DataIndex _DataIndex;
			private IndexPage _Page;
			
			//////////////////////////////////////////////////////////////////////
			// CONSTRUCTORS
			//////////////////////////////////////////////////////////////////////
			
			/// <summary>
			/// Initializes an instance of the <see cref="IndexKey"/> class.
			/// </summary>
			/// <param name="dataIndex">
			/// The data index from which the key is being loaded.
			/// </param>
			public IndexKey(DataIndex dataIndex)
			{
				_DataIndex = dataIndex;
				// Capacity equals the key column count, so a key holds at most one value per
				// column.
				_Page = new IndexPage(dataIndex._Columns.Count);
			}
			
			//////////////////////////////////////////////////////////////////////
			// METHODS
			//////////////////////////////////////////////////////////////////////
			
			public int CompareTo(IndexKey key)
			{
				// A null key sorts before any key.
				if (key == null) {
					return 1;
				}
				// Direction comes from the owning index, so the order is only meaningful between
				// keys of the same index.
				return _Page.CompareTo(key._Page, _DataIndex._Descending);
			}
			
			public override bool Equals(object o)
			{
				if (o != null && o.GetType() == typeof(IndexKey)) {
					return Equals((IndexKey)o);
				}
				return base.Equals(o);
			}
			
			public bool Equals(IndexKey key)
			{
				// Equality ignores direction, which matters only for ordering.
				return _Page.Equals(key._Page);
			}
			public override int GetHashCode()
			{
				return _Page.GetHashCode();
			}
			
			public void LoadData(DataTypeCode typeCode, object o)
			{
				_Page.LoadData(typeCode, o);
			}
			
			public void LoadData(DataTypeCode typeCode, DataPage page, int rowIndex)
			{
				_Page.LoadData(typeCode, page, rowIndex);
			}
		}
		//////////////////////////////////////////////////////////////////////
		// CLASSES
		//////////////////////////////////////////////////////////////////////
		
		private class NonuniqueIndex : IIndex
		{
			/// <summary>
			/// During the build this is filled only for presorted input. Otherwise Sort replaces it
			/// with the sorted distinct keys.
			/// </summary>
			public List<IndexKey> Keys;
			/// <summary>
			/// Each distinct key maps to its rows in the order they were added, which is ascending
			/// row number.
			/// </summary>
			public Dictionary<IndexKey, List<int>> Index;
			
			public NonuniqueIndex(DataBuffer dataBuffer)
			{
				Keys = new List<IndexKey>();
				Index = new Dictionary<IndexKey, List<int>>();
			}
			//////////////////////////////////////////////////////////////////////
			// METHODS
			//////////////////////////////////////////////////////////////////////
			
			public void AddKey(IndexKey key, int rowNumber, bool presorted)
			{
				List<int> rows;

				Index.TryGetValue(key, out rows);
				if (rows == null) {
					rows = new List<int>();
					Index.Add(key, rows);
					// Only the first occurrence of a key is appended, so Keys holds distinct keys.
					if (presorted) {
						Keys.Add(key);
					}
				}
				rows.Add(rowNumber);
			}
			
			public int[] Filter(IndexKey key)
			{
				if (Index.ContainsKey(key)) {
					return Index[key].ToArray();
				} else {
					return new int[0];
				}
			}
			public IndexKey GetKey(int keyIndex)
			{
				return Keys[keyIndex];
			}
			
			public int KeyCount {get {return Keys.Count;}}
			
			public int Seek(IndexKey key)
			{
				if (Index.ContainsKey(key)) {
					// This is the first row added for the key, which is its lowest row number.
					return Index[key][0];
				}
				return -1;
			}
			
			public int[] Sort(DataBuffer dataBuffer)
			{
				IndexKey[] keys = new IndexKey[Index.Count];
				List<int>[] rows = new List<int>[Index.Count];
				
				// Keys and Values of the same dictionary enumerate in matching order, so keys[i]
				// pairs with rows[i]. Array.Sort then moves both arrays together.
				Index.Keys.CopyTo(keys, 0);
				Index.Values.CopyTo(rows, 0);
				Array.Sort(keys, rows);
				Keys = new List<IndexKey>(keys);
				
				// Every row was added exactly once, so the concatenated lists fill the array. For
				// example, B:{0,2} and A:{1} give [1, 0, 2].
				int[] rowNumbers = new int[dataBuffer.RowCount];
				int index = 0;
				foreach (List<int> row in rows) {
					row.CopyTo(rowNumbers, index);
					index += row.Count;
				}
				return rowNumbers;
			}
		}
		//////////////////////////////////////////////////////////////////////
		// CLASSES
		//////////////////////////////////////////////////////////////////////
		
		private class UniqueIndex : IIndex
		{
			public IndexKey[] Keys;
			public Dictionary<IndexKey, int> Index;
			
			public UniqueIndex(DataBuffer dataBuffer)
			{
				// Keys is preallocated to the row count, so KeyCount equals the row count even
				// before Sort runs.
				Keys = new IndexKey[dataBuffer.RowCount];
				Index = new Dictionary<IndexKey, int>(dataBuffer.RowCount);
			}
			//////////////////////////////////////////////////////////////////////
			// METHODS
			//////////////////////////////////////////////////////////////////////
			
			public void AddKey(IndexKey key, int rowNumber, bool presorted)
			{
				Index.Add(key, rowNumber);
				if (presorted) {
					// Index.Count - 1 is the position of the key just added, so keys land in
					// arrival order.
					Keys[Index.Count - 1] = key;
				}
			}
			
			public int[] Filter(IndexKey key)
			{
				if (Index.ContainsKey(key)) {
					return new int[] {Index[key]};
				} else {
					return new int[0];
				}
			}
			public IndexKey GetKey(int keyIndex)
			{
				return Keys[keyIndex];
			}
			
			public int KeyCount {get {return Keys.Length;}}
			
			public int Seek(IndexKey key)
			{
				if (Index.ContainsKey(key)) {
					return Index[key];
				}
				return -1;
			}
			
			public int[] Sort(DataBuffer dataBuffer)
			{
				// Array.Sort doesn't work on Dictionary.KeyCollection.
				
				// .NET doesn't do covariant copying of key or value variations.
				// Cast not allowed.
				int[] rows = new int[dataBuffer.RowCount];
				// Keys and Values enumerate in matching order, and the copy overwrites the
				// preallocated Keys array.
				Index.Keys.CopyTo(Keys, 0);
				Index.Values.CopyTo(rows, 0);
				
				// Sorting the keys carries the row numbers with them: keys B and A at rows 0 and 1
				// give rows [1, 0].
				Array.Sort<IndexKey, int>(Keys, rows);
				return rows;
			}
		}
		//////////////////////////////////////////////////////////////////////
		// INTERFACES
		//////////////////////////////////////////////////////////////////////
		
		private interface IIndex
		{
			/// <summary>
			/// presorted tells the index to record keys in arrival order, because Sort will not
			/// run.
			/// </summary>
			void AddKey(IndexKey key, int rowNumber, bool presorted);
			int[] Filter(IndexKey key);
			IndexKey GetKey(int keyIndex);
			int KeyCount {get;}
			int Seek(IndexKey key);
			int[] Sort(DataBuffer dataBuffer);
		}
	}
}
