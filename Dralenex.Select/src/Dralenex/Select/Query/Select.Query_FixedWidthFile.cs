/*
 * Reads a fixed-width text file, optionally refreshed from a URL, into query results. The
 * interpreter requires at least one child column and sums all widths into a record length. It
 * lists names and types for the non-filler columns that have no Value. When Url is set, the local
 * file is fetched again unless it was written within the last minute or its creation time is at
 * least the server's Last-Modified. Each record of exactly that many characters is then sliced by
 * width, its Number and Date fields are parsed, and rows go to LoadData between BeginLoadData and
 * EndLoadData. Line breaks are ordinary characters, so they must be covered by a column width.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Globalization;
using System.Collections.Generic;
using Dralenex;
using Dralenex.System;
using Dralenex.Select.Query.FixedWidthFile;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
    [Template("Select.Query/FixedWidthFile")]
    [TemplateChildren(typeof(Dralenex.Select.Query.FixedWidthFile.ColumnProperties))]
    public sealed class FixedWidthFileProperties : QueryElementProperties
    {
        [RequiredTemplateAttribute]
        public string Path;

        [RequiredTemplateAttribute]
        public string FileName;

        [OptionalTemplateAttribute]
        public string Url;

        /// <summary>
        /// Set by the interpreter from Path and FileName; it is also where a download from Url is
        /// written.
        /// </summary>
        public string PathAndFileName;

        public List<Dralenex.Select.Query.FixedWidthFile.ColumnProperties> Columns;

        public sealed class Interpreter : TemplateInterpreter<FixedWidthFileProperties>
        {
            public override FixedWidthFileProperties Execute(Template template, FixedWidthFileProperties fixedWidthFile, ITemplateContext context)
            {
                // Path.Combine returns FileName alone when it is an absolute path.
                fixedWidthFile.PathAndFileName = global::System.IO.Path.Combine(fixedWidthFile.Path, fixedWidthFile.FileName);

                fixedWidthFile.Columns = new List<Dralenex.Select.Query.FixedWidthFile.ColumnProperties>(ExecuteChildren<Dralenex.Select.Query.FixedWidthFile.ColumnProperties>(template, context));

                // Without columns the record width would be 0, so at least one column is required.
                if (fixedWidthFile.Columns.Count == 0)
                    throw new ApplicationException("At least one column must be defined.");


                List<string> columnNames = new List<string>();
                List<DataType> columnTypes = new List<DataType>();
                List<ColumnProperties> columns = new List<ColumnProperties>();
                // Record length in characters is the sum of every width, fillers and Value columns
                // included, so widths 5, 3 and 2 give 10-character records.
                int width = 0;

                foreach (Dralenex.Select.Query.FixedWidthFile.ColumnProperties column in fixedWidthFile.Columns)
                {
                    // An unset Filler is decided by name and stored on the column, where the
                    // parsing loop reads it again.
                    if (column.Filler == null)
                        column.Filler = column.Name.Equals("Filler", StringComparison.OrdinalIgnoreCase);

                    if (!column.Filler.Value)
                    {
                        // A column with a Value gets no slot in the names, types or row values,
                        // but it is still passed to the builder in columns.
                        if (column.Value == null)
                        {
                            columnNames.Add(column.Name);
                            // Type defaults to String, and the cast turns the type name into a
                            // DataType.
                            columnTypes.Add((DataType)(column.Type ?? "String"));
                        }

                        columns.Add(column);
                    }

                    // Added for every column, because each one occupies its width in the record.
                    width += column.Width;
                }


                // The refresh only happens when Url is set; otherwise the local file is read as it
                // is.
                if (fixedWidthFile.Url != null)
                {
                    bool fileExpired = true;

                    if (File.Exists(fixedWidthFile.PathAndFileName))
                    {
                        // A file written within the last minute is used without contacting the
                        // server.
                        if (File.GetLastWriteTime(fixedWidthFile.PathAndFileName) >= DateTime.Now.AddMinutes(-1))
                            fileExpired = false;
                    }

                    if (fileExpired)
                    {
                        // GetResponse throws WebException for an error status, which ends the
                        // query.
                        Uri uri = new Uri(fixedWidthFile.Url);
                        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);

                        using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                        {
                            if (File.Exists(fixedWidthFile.PathAndFileName))
                            {
                                // The creation time holds the Last-Modified value saved after the
                                // previous response. If the remote file is unchanged, only the
                                // write time is refreshed, which restarts the one-minute window.
                                if (File.GetCreationTime(fixedWidthFile.PathAndFileName) >= webResponse.LastModified)
                                {
                                    fileExpired = false;
                                    File.SetLastWriteTime(fixedWidthFile.PathAndFileName, DateTime.Now);
                                }
                            }

                            if (fileExpired)
                            {
                                // The body is copied in 4096-byte chunks into a file that
                                // FileMode.Create creates or truncates.
                                Stream inputStream = webResponse.GetResponseStream();

                                using (FileStream fileStream = File.Open(fixedWidthFile.PathAndFileName, FileMode.Create))
                                {
                                    byte[] buffer = new byte[4096];
                                    int count = 0;

                                    while ((count = inputStream.Read(buffer, 0, buffer.Length)) != 0)
                                        fileStream.Write(buffer, 0, count);
                                }
                            }

                            // Runs after every response, whether downloaded or not, so the next
                            // check compares against this response's Last-Modified.
                            File.SetCreationTime(fixedWidthFile.PathAndFileName, webResponse.LastModified);
                        }
                    }
                }

                DataBufferBuilder dataBufferBuilder = new DataBufferBuilder(
                    columnNames,
                    columnTypes,
                    columns,
                    fixedWidthFile.DefaultSelect,
                    fixedWidthFile.AutoSelect,
                    fixedWidthFile.AutoFilter,
                    fixedWidthFile.AutoSort,
                    fixedWidthFile.RowFilter,
                    fixedWidthFile.Group,
                    fixedWidthFile.TransposeColumns,
                    fixedWidthFile.UserAccessCriteriaType,
                    context);

                // The load begins before the SchemaOnly test, so EndLoadData always follows a
                // matching BeginLoadData.
                dataBufferBuilder.BeginLoadData(fixedWidthFile.SampleOnly, fixedWidthFile.SampleSize);

                if (!fixedWidthFile.SchemaOnly)
                {
                    // One buffer holds exactly one record, and the reader's buffer size is set to
                    // match it.
                    char[] buffer = new char[width];

                    // ASCII decoding makes each byte one char, so widths count bytes. Bytes above
                    // 127 decode as '?', and no byte-order mark is looked for.
                    using (StreamReader fileReader = new StreamReader(fixedWidthFile.PathAndFileName, Encoding.ASCII, false, buffer.Length))
                    {
                        // Counts records passed to LoadData, starting at 0, so the first record is
                        // row 0 in error messages.
                        int rowIndex = 0;
                        int count;

                        // A short final record is padded with spaces, so none of the previous
                        // record's characters are parsed again; a blank remainder, such as a
                        // trailing line break, is ignored.
                        while ((count = fileReader.ReadBlock(buffer, 0, buffer.Length)) != 0)
                        {
                            for (int i = count; i < buffer.Length; i++)
                                buffer[i] = ' ';

                            // With width 10, a final read of 2 characters such as a line break
                            // gives a blank padded record and ends the loop.
                            if (count < buffer.Length && new string(buffer).Trim().Length == 0)
                                break;

                            // One slot per named column. columnIndex advances only for non-filler
                            // columns without a Value, matching the order of columnNames and
                            // columnTypes.
                            object[] values = new object[columnNames.Count];
                            int startIndex = 0;
                            int columnIndex = 0;

                            foreach (Dralenex.Select.Query.FixedWidthFile.ColumnProperties column in fixedWidthFile.Columns)
                            {
                                if (column.Value == null)
                                {
                                    if (!column.Filler.Value)
                                    {
                                        // The slice is normalized with the template's Trim
                                        // setting. A null result is stored as null and is not
                                        // parsed.
                                        values[columnIndex] = DataSource.NormalizeStringValue(new string(buffer, startIndex, column.Width), fixedWidthFile.Trim);

                                        if (values[columnIndex] != null)
                                        {
                                            DataType columnType = columnTypes[columnIndex];

                                            try
                                            {
                                                // A failed parse is not thrown. A FormatException
                                                // object becomes the cell value and is passed to
                                                // LoadData with the row.
                                                if (columnType == DataType.Number)
                                                {
                                                    decimal value;

                                                    // decimal.TryParse uses the current culture. With
                                                    // DecimalPlaces 2, "12345" becomes 12345 / 100 =
                                                    // 123.45. With DecimalPlaces left null the value
                                                    // stays 12345, and 0 divides by 1.
                                                    if (decimal.TryParse((string)values[columnIndex], out value))
                                                        values[columnIndex] = column.DecimalPlaces == null ? value : value / Convert.ToDecimal(Math.Pow(10D, column.DecimalPlaces ?? 0));
                                                    else
                                                        values[columnIndex] = new FormatException("The " + column.Name + " value '" + (string)values[columnIndex] + "' in row " + rowIndex.ToString("#,##0") + " cannot be converted to a number.");
                                                }
                                                else if (columnType == DataType.Date)
                                                {
                                                    DateTime value;

                                                    // Without a DateFormat, "d" is the current culture's
                                                    // short date pattern. The text must match the format
                                                    // exactly, with no extra whitespace allowed.
                                                    if (DateTime.TryParseExact((string)values[columnIndex], column.DateFormat ?? "d", null, DateTimeStyles.None, out value))
                                                        values[columnIndex] = value;
                                                    else
                                                        values[columnIndex] = new FormatException("The " + column.Name + " value '" + (string)values[columnIndex] + "' in row " + rowIndex.ToString("#,##0") + " cannot be converted to a date.");
                                                }
                                            }
                                            catch (FormatException fe)
                                            {
                                                // Any FormatException raised during conversion is
                                                // stored as the value, the same way as a failed
                                                // parse.
                                                values[columnIndex] = fe;
                                            }
                                        }

                                        columnIndex += 1;
                                    }

                                }

                                // Every column advances the read position, including those with a Value.
                                startIndex += column.Width;
                            }

                            // A false return stops reading, and the rest of the file is not
                            // parsed.
                            if (!dataBufferBuilder.LoadData(values))
                                break;

                            rowIndex += 1;
                        }
                    }
                }

                dataBufferBuilder.EndLoadData(out fixedWidthFile.Results, out fixedWidthFile.ResultsIndex);

                return fixedWidthFile;
            }
        }
    }
}
