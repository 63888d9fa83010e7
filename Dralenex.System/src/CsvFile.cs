/*
 * Loads a delimited text file into a column-oriented DataView, and GetCachedDataStream keeps one
 * loader per path and delimiter in the shared DataStream cache. Load reads the file in fixed-size
 * chunks cut at the last newline. Each Block parses its chunk into per-line field offsets on the
 * thread pool while reading continues, and a CountdownEvent holds Load until every block is
 * parsed. Columns are then built in parallel, one task per column: fields of up to eight bytes are
 * packed into ulong values and longer fields are kept as Value slices. The nested ColumnData
 * stores each column's raw bytes and converts them to typed data on demand through Convert.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dralenex.System
{
    partial class DataStream
    {
        public class CsvFile : IDataStream, IInvalidateColumnData
        {
            /// <summary>
            /// Number of new bytes read per chunk; a block is this chunk plus the partial line
            /// carried over from the previous chunk, cut back to its last newline.
            /// </summary>
            const int __BlockSize = 256 * 1024;

            public CsvFile(string filePathAndName, bool firstRowContainsFieldNames)
            : this(filePathAndName, firstRowContainsFieldNames, (byte)',')
            {
            }

            /// <summary>
            /// Nothing is read here; Load does the reading and parsing on its first call.
            /// </summary>
            public CsvFile(string filePathAndName, bool firstRowContainsFieldNames, byte delimiter)
            {
                _FilePathAndName = filePathAndName;
                _FirstRowContainsFieldNames = firstRowContainsFieldNames;
                _Blocks = new List<Block>();
                // Starts at one so the count cannot reach zero while Load is still adding blocks,
                // since CountdownEvent.AddCount throws once the count is zero; Load removes this
                // extra count with Signal just before it waits.
                _BlockCountdown = new CountdownEvent(1);
                _Delimiter = delimiter;
            }

            public int ColumnCount => _ColumnCount;

            public static IDataStream GetCachedDataStream(string filePathAndName)
            {
                return GetCachedDataStream(filePathAndName, (byte)',');
            }

            /// <summary>
            /// The key joins the path with the delimiter's numeric byte value, so a comma gives a
            /// key such as CsvFile::data.csv::44, and the same file read with another delimiter is
            /// cached separately.
            /// </summary>
            public static IDataStream GetCachedDataStream(string filePathAndName, byte delimiter)
            {
                string key = "CsvFile::" + filePathAndName + "::" + delimiter;
                // Each key gets its own monitor, and locking it makes creating the loader and its
                // invalidator happen once per key even when callers race.
                var monitor = __CacheMonitors.GetOrAdd(key, (k) => { return new CacheMonitor(); });
                lock (monitor.Lock)
                {
                    return __Cache.GetOrAdd(key,
                        (k) =>
                        {
                            // The file-system invalidator is attached to the monitor only on the
                            // first creation for this key, and it is handed the key and the cache
                            // that holds the entry.
                            if (monitor.Invalidator == null) monitor.CreateFileSystemInvalidator<string, IDataStream>(filePathAndName, key, __Cache);
                            // Cached loaders always treat the first row as field names.
                            return new CsvFile(filePathAndName, true, delimiter);
                        }
                    );
                }
            }

            /// <summary>
            /// Has no effect before Load has built a view; afterwards it passes each column's data
            /// to CacheMonitor.InvalidateColumnData.
            /// </summary>
            public void InvalidateColumnData()
            {
                if (_DataView != null)
                {
                    for (int i = 0; i < _DataView.ColumnCount; i++) CacheMonitor.InvalidateColumnData(_DataView.GetColumn(i).Data);
                }
            }

            /// <summary>
            /// Parses the file once and returns the same DataView on later calls; the lock makes
            /// concurrent callers wait for the first load instead of parsing again. The steps run
            /// in a fixed order: read and queue blocks, wait for all block parsing, derive names
            /// and column widths, build the columns in parallel, then wrap them in the view.
            /// </summary>
            [DralenexException]
            public DataView Load()
            {
                lock (_Lock)
                {
                    if (_DataView != null) return _DataView;

                    long byteCount = 0;
                    using (FileStream fileStream = File.OpenRead(_FilePathAndName))
                    {
                        fileStream.Position = 0;

                        // process complete blocks
                        byte[] buffer = new byte[0];
                        // Each pass appends up to one chunk after the carried-over bytes and hands
                        // everything up to the last newline to a new Block, so every Block starts
                        // at a line start and ends just after a newline.
                        while (true)
                        {
                            // A fresh array is needed on each pass because the Block keeps a
                            // reference to it and parses it on another thread.
                            byte[] blockBuffer = new byte[buffer.Length + __BlockSize];
                            if (buffer.Length > 0) Array.Copy(buffer, 0, blockBuffer, 0, buffer.Length);

                            // read block
                            int blockSize = fileStream.Read(blockBuffer, buffer.Length, __BlockSize);
                            if (blockSize == 0) break;
                            // Searches backwards from the last byte actually filled; with 10
                            // carried bytes and 300 read, the search starts at index 309. A result
                            // of -1 means no line ended in this chunk, so the whole array is
                            // carried into the next pass.
                            int endOfBlock = Array.LastIndexOf(blockBuffer, (byte)'\n', buffer.Length + blockSize - 1);
                            if (endOfBlock != -1)
                            {
                                // The column count comes from the first complete line and must be
                                // set before the first Block is created, because Block.Parse reads
                                // it on a pool thread.
                                if (_ColumnCount == 0) _SetColumnCount(blockBuffer, endOfBlock + 1);
                                // Only the first block can contain the header row.
                                _Blocks.Add(new Block(this, blockBuffer, endOfBlock + 1, _Blocks.Count == 0 && _FirstRowContainsFieldNames));
                                byteCount += endOfBlock + 1;
                            }

                            // copy overlap
                            buffer = new byte[blockBuffer.Length - (endOfBlock + 1)];
                            // The carried bytes are everything after the last newline up to the
                            // end of the array, so when fewer bytes than a full chunk were read
                            // they include the unused zero-filled tail.
                            if (buffer.Length > 0) Array.Copy(blockBuffer, endOfBlock + 1, buffer, 0, buffer.Length);
                        }

                        // process last block if incomplete
                        if (buffer.Length > 0)
                        {
                            // The zero-filled tail starts at the first zero byte, so that index
                            // ends the real data of the unterminated last line; -1 means the array
                            // is entirely data.
                            int endOfBlock = Array.IndexOf(buffer, (byte)0);
                            // A zero at index 0 means only padding was carried, so no block is
                            // added.
                            if (endOfBlock != 0)
                            {
                                endOfBlock = endOfBlock == -1 ? buffer.Length : endOfBlock;
                                // Terminates the last line so Block.Parse always finds a newline;
                                // for carried bytes a,b followed by padding, index 3 becomes a
                                // newline and the block length is 4. If the data fills the array,
                                // the array is first grown by one byte.
                                if (endOfBlock == buffer.Length || buffer[endOfBlock] != '\n')
                                {
                                    if (endOfBlock == buffer.Length) Array.Resize(ref buffer, buffer.Length + 1);
                                    buffer[endOfBlock] = (byte)'\n';
                                }
                                if (_ColumnCount == 0) _SetColumnCount(buffer, endOfBlock + 1);
                                _Blocks.Add(new Block(this, buffer, endOfBlock + 1, _Blocks.Count == 0 && _FirstRowContainsFieldNames));
                                byteCount += endOfBlock;
                            }
                        }
                    }

                    // wait for blocks
                    _BlockCountdown.Signal();
                    // Removes the starting count set in the constructor, then blocks until every
                    // Block queued above has finished Parse.
                    _BlockCountdown.Wait();

                    // process columns
                    string[] names = new string[_ColumnCount];
                    // Header names come from row 0 of the first block.
                    if (_FirstRowContainsFieldNames)
                    {
                        for (int c = 0; c < _ColumnCount; c++)
                        {
                            Value value = _Blocks[0].GetValue(0, c);
                            // An empty header field yields a default Value with null Data, which
                            // becomes an empty name.
                            string name = value.Data == null ? string.Empty : value.ToString();
                            // Strips one pair of enclosing quotes, so a header written as "Price"
                            // becomes Price; any inner quotes are kept.
                            if (name.Length >= 2 && name[0] == _Quote && name[name.Length - 1] == _Quote) name = name.Substring(1, name.Length - 2);
                            names[c] = name;
                        }
                    }
                    for (int i = 0; i < names.Length; i++)
                    {
                        // Blank names fall back to the column position, so an empty third header
                        // becomes Column2.
                        if (string.IsNullOrWhiteSpace(names[i])) names[i] = "Column" + i;
                    }

                    int rowCount = 0;
                    int[] maximumColumnLengths = new int[_ColumnCount];
                    // Each column's width is its largest field length over all blocks, and it
                    // decides below whether the column can be packed into ulong values.
                    for (int b = 0; b < _Blocks.Count; b++)
                    {
                        rowCount += _Blocks[b].RowCount;
                        int[] columnLengths = _Blocks[b].ColumnLengths;
                        for (int c = 0; c < _ColumnCount; c++)
                        {
                            if (columnLengths[c] > maximumColumnLengths[c]) maximumColumnLengths[c] = columnLengths[c];
                        }
                    }
                    if (_FirstRowContainsFieldNames) rowCount--;

                    DataView.Column[] columns = new DataView.Column[_ColumnCount];
                    // Same pattern as the block countdown: the initial count keeps it above zero
                    // until every column task is queued.
                    var columnCountdown = new CountdownEvent(1);

                    for (int c = 0; c < _ColumnCount; c++)
                    {
                        columnCountdown.AddCount();
                        // Fields of at most eight bytes fit in one ulong, so they are stored as
                        // packed integers rather than Value slices; the width leaves out the
                        // header row and a trailing carriage return.
                        if (maximumColumnLengths[c] <= 8)
                        {
                            ThreadPool.QueueUserWorkItem(
                                (object state) =>
                                {
                                    DataView.ColumnDataBuilder<ulong> columnDataBuilder = new DataView.ColumnDataBuilder<ulong>();
                                    {
                                        int columnIndex = (int)state;
                                        ulong value;
                                        // Row 0 of the first block is skipped when it holds the
                                        // field names; later blocks never contain it.
                                        for (int i = _FirstRowContainsFieldNames ? 1 : 0; i < _Blocks[0].RowCount; i++)
                                        {
                                            // Fields that GetValue rejects, because they are empty
                                            // or absent on the line, go through AddNull.
                                            if (_Blocks[0].GetValue(i, columnIndex, out value)) columnDataBuilder.Add(value);
                                            else columnDataBuilder.AddNull();
                                        }
                                        for (int b = 1; b < _Blocks.Count; b++)
                                        {
                                            for (int i = 0; i < _Blocks[b].RowCount; i++)
                                            {
                                                if (_Blocks[b].GetValue(i, columnIndex, out value)) columnDataBuilder.Add(value);
                                                else columnDataBuilder.AddNull();
                                            }
                                        }
                                        // Each task writes only its own slot of columns and only
                                        // reads the blocks; the builder's output is wrapped in
                                        // this file's ColumnData, which rebuilds the raw bytes.
                                        columns[columnIndex] = new DataView.Column(names[columnIndex], new ColumnData(columnDataBuilder.GetColumnData()));
                                    }
                                    columnCountdown.Signal();
                                },
                                c
                            );
                        }
                        else
                        {
                            // Wider fields are collected as Value slices pointing into the block
                            // arrays; ColumnData then copies their bytes.
                            ThreadPool.QueueUserWorkItem(
                                (object state) =>
                                {
                                    DataView.ColumnDataBuilder<Value> columnDataBuilder = new DataView.ColumnDataBuilder<Value>();
                                    {
                                        int columnIndex = (int)state;
                                        Value value;
                                        for (int i = _FirstRowContainsFieldNames ? 1 : 0; i < _Blocks[0].RowCount; i++)
                                        {
                                            if (_Blocks[0].GetValue(i, columnIndex, out value)) columnDataBuilder.Add(value);
                                            else columnDataBuilder.AddNull();
                                        }
                                        for (int b = 1; b < _Blocks.Count; b++)
                                        {
                                            for (int i = 0; i < _Blocks[b].RowCount; i++)
                                            {
                                                if (_Blocks[b].GetValue(i, columnIndex, out value)) columnDataBuilder.Add(value);
                                                else columnDataBuilder.AddNull();
                                            }
                                        }
                                        columns[columnIndex] = new DataView.Column(names[columnIndex], new ColumnData(columnDataBuilder.GetColumnData()));
                                    }
                                    columnCountdown.Signal();
                                },
                                c
                            );
                        }
                    }
                    columnCountdown.Signal();
                    // Returns only after every column slot has been filled.
                    columnCountdown.Wait();

                    _DataView = new DataView(columns);
                    return _DataView;
                }
            }

            /// <summary>
            /// Counts delimiters outside quotes in the first line and adds one; for a,"b,c",d that
            /// is two counted delimiters and three columns. Load calls it only while _ColumnCount
            /// is still zero.
            /// </summary>
            private void _SetColumnCount(byte[] data, int length)
            {
                bool withinQuote = false;
                for (int i = 0; i < length; i++)
                {
                    byte currentByte = data[i];
                    if (currentByte == '\n') break;
                    if (currentByte == _Delimiter && !withinQuote) _ColumnCount++;
                    if (currentByte == _Quote) withinQuote = !withinQuote;
                }
                _ColumnCount++;
            }

            /// <summary>
            /// Raw text column: _Data holds the bytes of all values end to end, and _Values holds
            /// each value's start offset, so a value ends where the next one begins or at the end
            /// of _Data. _Keys maps each row to a value index, with -1 read as null.
            /// </summary>
            internal class ColumnData : DataView.ColumnData<int>
            {
                private byte[] _Data;
                private int _MaximumLength;

                /// <summary>
                /// Unpacks each ulong back into its text bytes. A field 12 was packed as 0x3132; on
                /// a little-endian machine BitConverter.GetBytes gives 0x32, 0x31 and six zeros,
                /// the first zero at index 2 gives the byte count, and the reverse loop writes
                /// 0x31, 0x32 again.
                /// </summary>
                public ColumnData(DataView.ColumnData<ulong> columnData)
                {
                    List<int> values = new List<int>();
                    List<byte> data = new List<byte>();
                    int actualByteCount;
                    foreach (ulong integer in columnData.Values)
                    {
                        values.Add(data.Count);
                        byte[] integerBytes = BitConverter.GetBytes(integer);
                        // The first zero byte marks where the packed bytes end; if there is none,
                        // all eight bytes are used.
                        actualByteCount = Array.IndexOf(integerBytes, (byte)0);
                        if (actualByteCount == -1) actualByteCount = 8;
                        for (int i = actualByteCount - 1; i >= 0; i--) data.Add(integerBytes[i]);
                        if (actualByteCount > _MaximumLength) _MaximumLength = actualByteCount;
                    }
                    _Data = data.ToArray();
                    _Values = values;
                    _Keys = columnData.Keys;
                }

                /// <summary>
                /// Copies each slice out of the block arrays, so the column no longer depends on
                /// them.
                /// </summary>
                public ColumnData(DataView.ColumnData<Value> columnData)
                {
                    List<int> values = new List<int>();
                    List<byte> data = new List<byte>();
                    foreach (Value value in columnData.Values)
                    {
                        values.Add(data.Count);
                        for (int i = value.Offset; i < value.Offset + value.Length; i++) data.Add(value.Data[i]);
                        if (value.Length > _MaximumLength) _MaximumLength = value.Length;
                    }
                    _Data = data.ToArray();
                    _Values = values;
                    _Keys = columnData.Keys;
                }

                /// <summary>
                /// Without a multi-value delimiter, scans the raw bytes to pick a representation
                /// for the requested type; with one, and for Boolean, the base class converts. Any
                /// other type throws NotSupportedException.
                /// </summary>
                public override DataView.IColumnData Convert(DataType type, string dateFormat, string multiValueDelimiter)
                {
                    if (string.IsNullOrEmpty(multiValueDelimiter))
                    {
                        if (type == DataType.String)
                        {
                            bool numericStringCandidate = true;
                            bool ordinalComparerCandidate = true;
                            for (int i = 0; i < _Data.Length; i++)
                            {
                                byte currentByte = _Data[i];
                                // A single out-of-range byte anywhere in the column rules out
                                // NumericString, which also needs the longest value to fit
                                // NumericString.MaxLength; otherwise pure ASCII text compares
                                // ordinally ignoring case.
                                if (currentByte < NumericString.MinValue || currentByte > NumericString.MaxValue) numericStringCandidate = false;
                                // A byte above 0x7F means non-ASCII UTF-8 text, which gets the
                                // invariant-culture case-insensitive comparer instead.
                                if (currentByte > 0x7f) ordinalComparerCandidate = false;
                            }
                            if (numericStringCandidate && _MaximumLength <= NumericString.MaxLength) return _Convert(_ParseNumericString, null);
                            else if (ordinalComparerCandidate) return _Convert(_ParseString, StringComparer.OrdinalIgnoreCase);
                            else return _Convert(_ParseString, StringComparer.InvariantCultureIgnoreCase);
                        }
                        else if (type == DataType.Number)
                        {
                            bool integerCandidate = true;
                            for (int i = 0; i < _Data.Length; i++)
                            {
                                byte currentByte = _Data[i];
                                if (currentByte == '.') integerCandidate = false;
                            }
                            // Nine bytes hold at most 999,999,999, which is below int.MaxValue, so
                            // int parsing cannot overflow; a '.' anywhere in the column, or a
                            // longer value, sends every value to decimal.
                            if (integerCandidate && _MaximumLength <= 9) return _Convert(_ParseInteger, null);
                            else return _Convert(_ParseDecimal, null);
                        }
                        else if (type == DataType.Date)
                        {
                            // Without a format, dates are parsed with the current culture;
                            // otherwise every value must match dateFormat exactly.
                            if (string.IsNullOrWhiteSpace(dateFormat))
                            {
                                return _Convert(_ParseDate, null);
                            }
                            else
                            {
                                return _Convert((byte[] data, int offset, int length) => { return _ParseDateExact(data, offset, length, dateFormat); }, null);
                            }
                        }
                        else if (type == DataType.Boolean)
                        {
                            return base.Convert(type, dateFormat, multiValueDelimiter);
                        }
                        else throw new NotSupportedException();
                    }
                    return base.Convert(type, dateFormat, multiValueDelimiter);
                }

                /// <summary>
                /// Runs converter over every value in order after stripping one pair of enclosing
                /// double quotes, so the result keeps the value indexes used by _Keys. A value
                /// whose conversion throws is stored as default(T) and its index is recorded; rows
                /// pointing at it are then set to -1 so they read as null. Values and keys then go
                /// to ColumnDataBuilder.Sort with the comparer.
                /// </summary>
                private DataView.IColumnData _Convert<T>(Converter<T> converter, IComparer<T> comparer)
                {
                    List<T> values = new List<T>(_Values.Count);
                    List<int> errorValueIndexes = new List<int>();

                    if (_Values.Count > 0)
                    {
                        int offset = _Values[0];
                        for (int i = 1; i < _Values.Count; i++)
                        {
                            // A value's length is the gap to the next start offset; with offsets
                            // 0, 3 and 7, the first two values have lengths 3 and 4.
                            int length = _Values[i] - offset;
                            try
                            {
                                if (length >= 2 && _Data[offset] == '\"' && _Data[offset + length - 1] == '\"') values.Add(converter(_Data, offset + 1, length - 2));
                                else values.Add(converter(_Data, offset, length));
                            }
                            catch
                            {
                                values.Add(default(T));
                                errorValueIndexes.Add(values.Count - 1);
                            }
                            offset += length;
                        }

                        // The last value has no following offset, so it runs to the end of _Data.
                        int lastValueLength = _Data.Length - offset;
                        try
                        {
                            if (lastValueLength >= 2 && _Data[offset] == '\"' && _Data[offset + lastValueLength - 1] == '\"') values.Add(converter(_Data, offset + 1, lastValueLength - 2));
                            else values.Add(converter(_Data, offset, lastValueLength));
                        }
                        catch
                        {
                            values.Add(default(T));
                            errorValueIndexes.Add(values.Count - 1);
                        }
                    }

                    // Without failures, the keys are passed on unchanged.
                    if (errorValueIndexes.Count == 0)
                    {
                        var keys = _Keys;
                        DataView.ColumnDataBuilder<T>.Sort(ref values, ref keys, comparer);
                        return new DataView.ColumnData<T>(values, keys, comparer);
                    }
                    else
                    {
                        // Keys are copied to an array so that rows of failed values can be set to
                        // -1; if value 2 failed to parse, every row whose key is 2 becomes null.
                        int[] keys = _Keys.ToArray();
                        for (int i = 0; i < errorValueIndexes.Count; i++)
                        {
                            int valueIndex = errorValueIndexes[i];
                            for (int j = 0; j < keys.Length; j++)
                            {
                                if (keys[j] == valueIndex) keys[j] = -1;
                            }
                        }
                        DataView.ColumnDataBuilder<T>.Sort(ref values, keys, comparer);
                        return new DataView.ColumnData<T>(values, new CompressedIntArray(keys), comparer);
                    }
                }

                /// <summary>
                /// Decodes the row's bytes as UTF-8, drops one pair of enclosing quotes and trims
                /// whitespace; a key of -1 returns null.
                /// </summary>
                public override object GetValue(int rowNumber)
                {
                    int valueIndex = _Keys[rowNumber];
                    if (valueIndex == -1) return null;
                    else
                    {
                        int offset = _Values[valueIndex];
                        // The last value runs to the end of _Data; every other value ends at the
                        // next value's offset.
                        int length = ((valueIndex < _Values.Count - 1 ? _Values[valueIndex + 1] : _Data.Length) - offset);
                        if (length >= 2 && _Data[offset] == '\"' && _Data[offset + length - 1] == '\"') return Encoding.UTF8.GetString(_Data, offset + 1, length - 2).Trim();
                        else return Encoding.UTF8.GetString(_Data, offset, length).Trim();
                    }
                }

                /// <summary>
                /// Applies mapValue to the decoded text of each value, indexed like _Values; quotes
                /// are stripped but, unlike in GetValue, whitespace is not trimmed.
                /// </summary>
                public override object[] MapValues<U>(DataView.MapValue mapValue)
                {
                    object[] values = new object[_Values.Count];
                    if (_Values.Count > 0)
                    {
                        // Iteration i handles value i-1, whose end is the start of value i, so the
                        // last value is done separately after the loop; each iteration writes a
                        // different slot.
                        Parallel.For(1, _Values.Count,
                            (i) =>
                            {
                                int offset = _Values[i - 1];
                                int length = _Values[i] - offset;
                                if (length >= 2 && _Data[offset] == '\"' && _Data[offset + length - 1] == '\"') values[i - 1] = mapValue(Encoding.UTF8.GetString(_Data, offset + 1, length - 2));
                                else values[i - 1] = mapValue(Encoding.UTF8.GetString(_Data, offset, length));
                            }
                        );

                        int lastOffset = _Values[_Values.Count - 1];
                        int lastLength = _Data.Length - lastOffset;
                        if (lastLength >= 2 && _Data[lastOffset] == '\"' && _Data[lastOffset + lastLength - 1] == '\"') values[_Values.Count - 1] = mapValue(Encoding.UTF8.GetString(_Data, lastOffset + 1, lastLength - 2));
                        else values[_Values.Count - 1] = mapValue(Encoding.UTF8.GetString(_Data, lastOffset, lastLength));
                    }
                    return values;
                }

                private DateTime _ParseDate(byte[] data, int offset, int length)
                {
                    // Whitespace is allowed anywhere, a time-only text gets the date 1 January of
                    // year 1 instead of today, and a text without zone information is taken as
                    // local time.
                    return DateTime.Parse(Encoding.UTF8.GetString(data, offset, length), DateTimeFormatInfo.CurrentInfo, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AssumeLocal);
                }

                private DateTime _ParseDateExact(byte[] data, int offset, int length, string dateFormat)
                {
                    // A null format provider makes ParseExact use the current culture.
                    return DateTime.ParseExact(Encoding.UTF8.GetString(data, offset, length), dateFormat, null);
                }

                private decimal _ParseDecimal(byte[] data, int offset, int length)
                {
                    // Currency style accepts the current culture's currency symbol, group
                    // separators, a decimal point, surrounding whitespace, a leading or trailing
                    // sign, and parentheses for negatives.
                    return decimal.Parse(Encoding.UTF8.GetString(data, offset, length), NumberStyles.Currency);
                }

                private int _ParseInteger(byte[] data, int offset, int length)
                {
                    return int.Parse(Encoding.UTF8.GetString(data, offset, length), NumberStyles.Currency);
                }

                private NumericString _ParseNumericString(byte[] data, int offset, int length)
                {
                    return new NumericString(data, offset, length);
                }

                /// <summary>
                /// Trims surrounding whitespace, as GetValue does.
                /// </summary>
                private string _ParseString(byte[] data, int offset, int length)
                {
                    string s = Encoding.UTF8.GetString(data, offset, length);
                    return s.Trim();
                }

                /// <summary>
                /// Unconverted columns always report String, since they hold raw text.
                /// </summary>
                public override DataType Type
                {
                    get { return DataType.String; }
                }

                /// <summary>
                /// Parses the value that occupies length bytes from offset in data; _Convert
                /// catches its exceptions and turns such values into nulls.
                /// </summary>
                public delegate T Converter<T>(byte[] data, int offset, int length);
            }

            /// <summary>
            /// A slice of a byte array, compared and hashed by content; the array is referenced,
            /// not copied, and default(Value) has null Data.
            /// </summary>
            internal struct Value
            {
                private byte[] _Data;
                private int _Offset;
                private int _Length;

                public Value(byte[] data, int offset, int length)
                {
                    _Data = data;
                    _Offset = offset;
                    _Length = length;
                }

                public byte[] Data => _Data;

                public override bool Equals(object o)
                {
                    // Objects of any other type fall back to the default ValueType comparison.
                    if (o != null && o.GetType() == typeof(Value)) return Equals((Value)o);
                    else return base.Equals(o);
                }

                public bool Equals(Value value)
                {
                    if (_Length != value._Length) return false;
                    // Lengths are checked first, then the bytes are compared from the end.
                    for (int i = _Length - 1; i >= 0; i--) if (_Data[_Offset + i] != value._Data[value._Offset + i]) return false;
                    return true;
                }

                public override int GetHashCode()
                {
                    // Each byte updates hash as hash * 33 + byte, starting from 5381, so a single
                    // byte A (65) gives 177638; overflow wraps unless the project enables checked
                    // arithmetic.
                    int hash = 5381;
                    for (int i = 0; i < _Length; i++) hash = ((hash << 5) + hash) + _Data[_Offset + i];
                    return hash;
                }

                public int Length => _Length;

                public int Offset => _Offset;

                public override string ToString()
                {
                    return Encoding.UTF8.GetString(_Data, _Offset, _Length);
                }
            }

            /// <summary>
            /// One newline-terminated chunk of the file, parsed on the thread pool into a table of
            /// field start offsets per line; Load reads it only after the block countdown has
            /// reached zero.
            /// </summary>
            private class Block
            {
                public Block(CsvFile csvFile, byte[] data, int length, bool firstRowContainsFieldNames)
                {
                    _CsvFile = csvFile;
                    _Data = data;
                    _Length = length;
                    // Registers with the countdown before queuing, so Load's wait cannot finish
                    // before this parse has signalled.
                    _CsvFile._BlockCountdown.AddCount();
                    ThreadPool.QueueUserWorkItem
                    (
                        (object state) =>
                        {
                            Parse(firstRowContainsFieldNames);
                            _CsvFile._BlockCountdown.Signal();
                        }
                    );
                }

                public int[] ColumnLengths => _ColumnLengths;

                public Value GetValue(int row, int column)
                {
                    Value value;
                    GetValue(row, column, out value);
                    return value;
                }

                /// <summary>
                /// Returns false with default(Value) when the line has no such field or the field
                /// is empty, so Load stores both cases as nulls.
                /// </summary>
                public bool GetValue(int row, int column, out Value value)
                {
                    int offset;
                    int length;
                    _GetValueOffsetAndLength(row, column, out offset, out length);
                    if (offset != -1 && length > 0)
                    {
                        value = new Value(_Data, offset, length);
                        return true;
                    }
                    value = new Value();
                    return false;
                }

                /// <summary>
                /// Packs the field bytes big-endian into a ulong, so 12 (0x31, 0x32) becomes
                /// 0x3132; bytes beyond the eighth are shifted out, so Load uses this only for
                /// columns at most eight bytes wide.
                /// </summary>
                public bool GetValue(int row, int column, out ulong value)
                {
                    int offset;
                    int length;
                    _GetValueOffsetAndLength(row, column, out offset, out length);
                    if (offset != -1 && length > 0)
                    {
                        value = _Data[offset];
                        for (int i = 1; i < length; i++) value = (value << 8) + _Data[offset + i];
                        return true;
                    }
                    else
                    {
                        value = 0;
                        return false;
                    }
                }

                /// <summary>
                /// A field ends one byte before the next field's start, skipping the delimiter. The
                /// last present field of a line instead ends before the newline, minus a carriage
                /// return ahead of it. For a line a,b with CRLF at offset 0, column 1 starts at 2
                /// and the next line at 5, so its length is 5-2-1 = 2, then 1 after dropping the
                /// carriage return.
                /// </summary>
                private void _GetValueOffsetAndLength(int row, int column, out int offset, out int length)
                {
                    offset = _Offsets[row, column];
                    length = 0;
                    if (offset != -1)
                    {
                        if (column < _Offsets.GetLength(1) - 1 && _Offsets[row, column + 1] != -1)
                        {
                            length = _Offsets[row, column + 1] - offset - 1;
                        }
                        else
                        {
                            length = _Offsets[row + 1, 0] - offset - 1;
                            if (length > 0 && _Data[offset + length - 1] == '\r') length = length - 1;
                        }
                    }
                }

                /// <summary>
                /// Builds _Offsets in two passes: it first finds every line start, then each field
                /// start within a line, and it records the widest field per column for Load's
                /// packing decision. The data ends with a newline, so each line search ends inside
                /// the block.
                /// </summary>
                public void Parse(bool firstRowContainsFieldNames)
                {
                    List<int> lineOffsets = new List<int>();
                    int columnCount = _CsvFile._ColumnCount;
                    byte quote = _CsvFile._Quote;
                    byte delimiter = _CsvFile._Delimiter;
                    int[] maximumColumnLengths = new int[columnCount];
                    int offset = 0;

                    // Each line start is recorded and the loop jumps to that line's newline; the
                    // loop's increment then moves to the byte after it.
                    for (; offset < _Length; offset++)
                    {
                        lineOffsets.Add(offset);
                        offset = Array.IndexOf(_Data, (byte)'\n', offset, _Length - offset);
                    }

                    // Row r holds the starts of line r's fields, with column 0 the line start and
                    // -1 for fields the line lacks; the extra last row holds _Length in column 0,
                    // so the last line's end is read like any other.
                    int[,] offsets = new int[lineOffsets.Count + 1, columnCount];
                    {
                        for (int i = 0; i < lineOffsets.Count; i++) offsets[i, 0] = lineOffsets[i];
                        offsets[lineOffsets.Count, 0] = _Length;
                        for (int lineNumber = 0; lineNumber < lineOffsets.Count; lineNumber++)
                        {
                            offset = offsets[lineNumber, 0];
                            // Lines without a quote byte take the fast path, jumping from
                            // delimiter to delimiter with Array.IndexOf; once a delimiter is
                            // missing, -1 carries through the remaining columns.
                            if (Array.IndexOf(_Data, quote, offset, offsets[lineNumber + 1, 0] - offset) == -1)
                            {
                                for (int i = 1; i < columnCount; i++)
                                {
                                    if (offset != -1)
                                    {
                                        // Only columnCount - 1 delimiters are looked for, so extra
                                        // fields stay in the last column: with two columns, a,b,c
                                        // gives b,c as the second field.
                                        offset = Array.IndexOf(_Data, delimiter, offset, offsets[lineNumber + 1, 0] - offset);
                                        if (offset != -1) offset++;
                                    }
                                    offsets[lineNumber, i] = offset;
                                }
                            }
                            else
                            {
                                // Quoted lines are scanned byte by byte, ignoring delimiters
                                // inside quotes; a doubled quote inside a quoted field toggles
                                // twice and leaves the state unchanged.
                                int columnCounter = 1;
                                bool withinQuote = false;
                                for (; offset < offsets[lineNumber + 1, 0]; offset++)
                                {
                                    byte currentByte = _Data[offset];
                                    if (currentByte == delimiter && !withinQuote)
                                    {
                                        offsets[lineNumber, columnCounter] = offset + 1;
                                        columnCounter++;
                                        // Stops once the last column's start is found, so later
                                        // delimiters belong to the last field, as on the fast
                                        // path.
                                        if (columnCounter >= columnCount) break;
                                    }
                                    if (currentByte == quote) withinQuote = !withinQuote;
                                }
                                if (columnCounter < columnCount)
                                {
                                    // Columns the line did not reach are marked missing.
                                    for (int i = columnCounter; i < columnCount; i++) offsets[lineNumber, i] = -1;
                                }
                            }

                            // The header row of the first block is left out of the widths.
                            if (lineNumber > 0 || !firstRowContainsFieldNames)
                            {
                                int columnLength;
                                int lastColumnWithOffset = -1;
                                // Widths are measured between consecutive field starts, minus the
                                // delimiter, up to the first missing field.
                                for (int i = 0; i < columnCount - 1; i++)
                                {
                                    if (offsets[lineNumber, i + 1] == -1) break;
                                    columnLength = offsets[lineNumber, i + 1] - offsets[lineNumber, i] - 1;
                                    if (columnLength > maximumColumnLengths[i]) maximumColumnLengths[i] = columnLength;
                                    lastColumnWithOffset = i;
                                }
                                // Moves to the last field the line has; for a line holding only
                                // its first field, -1 becomes 0.
                                lastColumnWithOffset++;
                                columnLength = offsets[lineNumber + 1, 0] - offsets[lineNumber, lastColumnWithOffset] - 1;
                                // The last field runs to the newline, and a carriage return before
                                // it is not counted.
                                if (columnLength > 0 && _Data[offsets[lineNumber + 1, 0] - 2] == '\r') columnLength--; // if \r\n
                                if (columnLength > maximumColumnLengths[lastColumnWithOffset]) maximumColumnLengths[lastColumnWithOffset] = columnLength;
                            }
                        }
                    }

                    // Set only at the end of parsing; Load reads these after the countdown wait.
                    _Offsets = offsets;
                    _ColumnLengths = maximumColumnLengths;
                }

                /// <summary>
                /// The offsets table has one sentinel row beyond the lines.
                /// </summary>
                public int RowCount => _Offsets.GetLength(0) - 1;

                private CsvFile _CsvFile;
                private byte[] _Data;
                private int _Length;
                private int[,] _Offsets;
                private int[] _ColumnLengths;
            }

            string _FilePathAndName;
            bool _FirstRowContainsFieldNames;

            /// <summary>
            /// Set once by Load and returned by every later call.
            /// </summary>
            DataView _DataView;

            /// <summary>
            /// Zero until Load sees the first complete line.
            /// </summary>
            int _ColumnCount;
            List<Block> _Blocks;
            /// <summary>
            /// Counts queued block parses; Load waits on it before reading any block.
            /// </summary>
            volatile CountdownEvent _BlockCountdown;

            byte _Delimiter;
            /// <summary>
            /// Quote byte used both for column counting and for parsing; the constructors give no
            /// way to change it.
            /// </summary>
            byte _Quote = (byte)'\"';

            /// <summary>
            /// Guards Load so the file is parsed only once.
            /// </summary>
            object _Lock = new object();
        }
    }
}
