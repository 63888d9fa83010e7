/*
 * Reads a comma-separated text file into a queryable table, optionally fetching it from a URL
 * first. The interpreter resolves the file path, collects Column and AutoCorrect children, and may
 * replay a cached result instead of reading the file. Otherwise it picks the encoding, skips
 * leading rows and takes its source columns from a header row or from the declared columns. Each
 * parsed line is converted or auto-corrected cell by cell and fed into a DataBufferBuilder. When
 * the cache reports it is updating, the same read runs with fixed builder options and the result
 * is stored back in the cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Dralenex.Select.Util;
using Dralenex.System;

namespace Dralenex.Select.Query
{
	#region TemplateElements

	#region CsvFileProperties

	[Template("Select.Query/CsvFile"), TemplateChildren(typeof(CsvFile.ColumnProperties), typeof(AutoCorrectProperties))]
	public sealed class CsvFileProperties : QueryElementProperties
	{
		[TemplateDocumentation("A string that specifies the path to the CSV file."),
		RequiredTemplateAttribute]
		public string Path = null;

		[RequiredTemplateAttribute,
		TemplateDocumentation("A string that specifies the name of the CSV file.")]
		public string FileName = null;

		[TemplateDocumentation("A string that specifies the encoding of the CSV file. If Encoding is not specified, the data is assumed to be 7-bit ASCII unless byte order marks are present."),
		OptionalTemplateAttribute]
		public string Encoding = null;

		[OptionalTemplateAttribute,
		TemplateDocumentation("A string that specifies the url of the CSV file. Data from urls is downloaded and cached in the file specified by the Path and FileName attributes.")]
		public string Url = null;

		[OptionalTemplateAttribute,
		TemplateDocumentation("A string that specifies the name of the OAuth 2 password for the url.")]
		public string UrlPassword = null;

		[OptionalTemplateAttribute,
		TemplateDocumentation("A number (default = 1) that indicates how many minutes should elapse before the url is checked for new data.")]
		public int UrlExpiration = 1;

		[OptionalTemplateAttribute,
		TemplateDocumentation("A true/false value that indicates whether the first row of the CSV file contains field names.")]
		public bool FirstRowContainsFieldNames = false;

		[OptionalTemplateAttribute,
		TemplateDocumentation("A script that returns a true/false value that indicates whether a CSV file line should be parsed.")]
		public ScriptClosure LineFilter = null;

		[TemplateDocumentation("A number that indicates at which row number data starts. If StartRowNumber is not specified, the data is assumed to begin at the first row of the file."),
		OptionalTemplateAttribute]
		public int? StartRowNumber = null;

		[OptionalTemplateAttribute]
		public bool Cacheable = false;

		/// <summary>
		/// Set by the interpreter from Path and FileName; it is also used in the cache key and
		/// passed to ExecuteUrl as the local file.
		/// </summary>
		public string PathAndFileName;
		public List<CsvFile.ColumnProperties> Columns = null;
		public AutoCorrectProperties AutoCorrect = null;

		public sealed class Interpreter : TemplateInterpreter<CsvFileProperties>
		{
			public override CsvFileProperties Execute(Template template, CsvFileProperties csvFile, ITemplateContext context)
			{
				csvFile.PathAndFileName = global::System.IO.Path.Combine(csvFile.Path, csvFile.FileName);
				csvFile.AutoCorrect = ExecuteChild<AutoCorrectProperties>(template, context);
				csvFile.Columns = new List<CsvFile.ColumnProperties>(ExecuteChildren<CsvFile.ColumnProperties>(template, context));
				List<ColumnProperties> row0ColumnUnion = new List<ColumnProperties>();

				// A column named Filler, in any case, defaults to being a filler when Filler is
				// unset. Fillers occupy a position in the line but never become result columns, so
				// only non-filler columns go into row0ColumnUnion.
				foreach (CsvFile.ColumnProperties column in csvFile.Columns)
				{
					if (column.Filler == null)
						column.Filler = column.Name.Equals("Filler", StringComparison.OrdinalIgnoreCase);

					if (column.Filler == false)
						row0ColumnUnion.Add(column);
				}
				
				CachedQuery queryCache = null;
				bool isUpdating = false;
				string cacheID = "CsvFile::" + csvFile.PathAndFileName;

				// The cache is consulted only for Cacheable files with declared columns. A cached
				// entry is replayed and returns without opening the file, while isUpdating marks
				// that this read should refresh the cache.
				if (csvFile.Cacheable && csvFile.Columns.Count > 0)
				{
					queryCache = csvFile.GetCachedQuery(cacheID, out isUpdating);

					if (queryCache != null && queryCache.Cached)
					{
						queryCache.Execute(template, csvFile, context, row0ColumnUnion);
						return csvFile;
					}
				}

				// ExecuteUrl is given the local path and UrlExpiration before the file is opened
				// below.
				if (csvFile.Url != null)
					ExecuteUrl(new Url(csvFile.Url) {OAuth2Password = csvFile.UrlPassword}, context, csvFile.PathAndFileName, csvFile.UrlExpiration);

				// Without Encoding, ASCII is the fallback and byte order marks may override it; an
				// explicit Encoding disables BOM detection so it is always used.
				global::System.Text.Encoding encoding = global::System.Text.Encoding.ASCII;
				bool detectEncodingFromByteOrderMarks = true;

				if (csvFile.Encoding != null)
				{
					encoding = global::System.Text.Encoding.GetEncoding(csvFile.Encoding);
					detectEncodingFromByteOrderMarks = false;
				}

				using (StreamReader streamReader = new StreamReader(csvFile.PathAndFileName, encoding, detectEncodingFromByteOrderMarks))
				{
					string line;

					// Discards StartRowNumber - 1 lines, e.g. 3 skips two, so a header row is read
					// from the line after them.
					if (csvFile.StartRowNumber != null)
						for (int i=1; i < csvFile.StartRowNumber; i++)
							line = streamReader.ReadLine();

					List<SourceColumn> sourceColumns = new List<SourceColumn>();

					// Header names are trimmed; a blank one becomes Column plus its index, and a
					// repeat (case-insensitive) gets its index appended, e.g. Id,id becomes Id and
					// id1. Each name is matched to a declared column by SourceName, or by Name
					// when SourceName is null; unmatched names become String columns using the
					// file-level Trim. Without a header, the declared columns lacking a Value
					// supply the positions in order.
					if (csvFile.FirstRowContainsFieldNames)
					{
						line = _ReadLine(streamReader, csvFile.LineFilter);
						List<string> columns = _Parse(line);

						for (int i = 0; i < columns.Count; i++)
						{
							string name = columns[i].Trim();

							if (string.IsNullOrEmpty(name))
								name = "Column" + i;

							if (sourceColumns.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) != -1)
								name = name + i;

							sourceColumns.Add(new SourceColumn(name, csvFile.Columns.Find(c => name.Equals(c.SourceName ?? c.Name, StringComparison.OrdinalIgnoreCase)), csvFile.Trim));
						}
					}
					else
						foreach (CsvFile.ColumnProperties column in csvFile.Columns)
							if (column.Value == null)
								sourceColumns.Add(new SourceColumn(column, csvFile.Trim));

					// Result columns are the non-filler source columns in file order, typed String
					// when no Type is given.
					List<string> dataColumnsNames = new List<string>();
					List<DataType> dataColumnsTypes = new List<DataType>();

					foreach (SourceColumn column in sourceColumns)
						if (!column.Filler)
						{
							dataColumnsNames.Add(column.Name);
							dataColumnsTypes.Add(column.Type ?? (DataType)"String");
						}

					// When no non-filler columns were declared, every data column is exposed under
					// its own name.
					if (row0ColumnUnion.Count == 0)
						foreach (string name in dataColumnsNames)
							row0ColumnUnion.Add(new Query.CsvFile.ColumnProperties { Name = name});

					DataBufferBuilder builder;

					// While updating the cache, the builder gets fixed options instead of the
					// template's select, filter, sort and grouping settings. Sampling is switched
					// off, SchemaOnly is ignored and the row limit passed to EndLoadData is -1.
					if (!isUpdating)
						builder = new DataBufferBuilder(dataColumnsNames, dataColumnsTypes, row0ColumnUnion, csvFile.DefaultSelect, csvFile.AutoSelect, csvFile.AutoFilter, csvFile.AutoSort, csvFile.RowFilter, csvFile.Group, csvFile.TransposeColumns, csvFile.UserAccessCriteriaType, context);
					else
						builder = new DataBufferBuilder(dataColumnsNames, dataColumnsTypes, row0ColumnUnion, true, false, false, false, null, false, false, null, context);

					builder.BeginLoadData(csvFile.SampleOnly && !isUpdating, csvFile.SampleSize);

					if (!csvFile.SchemaOnly || isUpdating)
					{
						// Corrections are indexed by source position, including fillers, and
						// matched to AutoCorrect columns by name case-insensitively; an entry
						// stays null where no correction applies.
						AutoCorrect.ColumnProperties[] columnCorrections = new AutoCorrect.ColumnProperties[sourceColumns.Count];

						if (csvFile.AutoCorrect != null)
							for (int i=0; i < sourceColumns.Count; i++)
								columnCorrections[i] = csvFile.AutoCorrect.Columns.Find(c => c.Name.Equals(sourceColumns[i].Name, StringComparison.OrdinalIgnoreCase));
						
						while ((line = _ReadLine(streamReader, csvFile.LineFilter)) != null)
						{
							List<string> columns = _Parse(line);
							object[] values = new object[dataColumnsNames.Count];
							int dataColumnIndex = 0;
							int c = 0;

							// c walks every source position while dataColumnIndex advances only
							// for non-fillers, which keeps parsed fields aligned with result
							// columns. A line with fewer fields than columns leaves the missing
							// cells null.
							foreach (SourceColumn column in sourceColumns)
							{
								if (!column.Filler)
								{
									if (columns.Count > c)
									{
										if (columnCorrections[c] == null)
											values[dataColumnIndex] = column.ConvertValue(columns[c]);
										else
											values[dataColumnIndex] = csvFile.AutoCorrect.Correct(columnCorrections[c], columns[c]);
									}
									
									dataColumnIndex++;
								}
								
								c++;
							}

							// A false return from LoadData stops reading the rest of the file.
							if (!builder.LoadData(values))
								break;
						}
					}

					builder.EndLoadData(out csvFile.Results, out csvFile.ResultsIndex, isUpdating ? -1 : csvFile.RowLimit);
				}

				// After the reader is closed, a refreshing read stores this result and its columns
				// under cacheID.
				if (isUpdating)
					csvFile.CacheQuery(cacheID, csvFile, template, context, row0ColumnUnion);

				return csvFile;
			}

			#region _Parse

			/// <summary>
			/// Splits one line on commas outside double quotes. Quotes are dropped, and a doubled
			/// quote inside a quoted field yields one literal quote. For example, a,"b,c","x""y"
			/// gives a, b,c and x"y; an empty line gives a single empty field.
			/// </summary>
			private List<string> _Parse(string line)
			{
				List<string> csvList = new List<string>();

				// Mode 0 is outside quotes and mode 1 is inside; escape records that a closing
				// quote was just seen, so an immediately following quote is kept as text.
				int mode = 0;
				bool escape = false;
				StringBuilder item = new StringBuilder();

				foreach (char c in line)
				{
					switch (mode)
					{
					case 0:
						if (c == ',')
						{
							csvList.Add(item.ToString());
							item = new StringBuilder();
						}
						else if (c == '\"')
						{
							if (escape)
								item.Append(c);
							
							mode = 1;
						}
						else
							item.Append(c);
						
						escape = false;
						break;
					
					case 1:
						if (c == '\"')
						{
							mode = 0;
							escape = true;
						}
						else
							item.Append(c);
						
						break;
					}
				}

				csvList.Add(item.ToString());
				return csvList;
			}

			#endregion

			#region _ReadLine

			/// <summary>
			/// With a LineFilter, lines are read until the script, given the text as its Line
			/// parameter, returns true; end of file yields null in both paths.
			/// </summary>
			private string _ReadLine (StreamReader streamReader, ScriptClosure lineFilter)
			{
				if (lineFilter != null)
				{
					string line;

					while ((line = streamReader.ReadLine()) != null)
						if (lineFilter.PrepareAndExecute<bool>(new List<string> {"Line"}, new ScriptClosureParameterValues(new object[] {line})))
							return line;

					return line;
				}

				return streamReader.ReadLine();
			}

			#endregion

			#region SourceColumn

			private class SourceColumn
			{
				public string Name;
				public DataType Type;
				public bool Filler;
				public bool Trim;
				public int DecimalPlaces;
				public string DateFormat;

				/// <summary>
				/// A null column gives a non-filler String column with the file-level trim.
				/// Otherwise unset options default to not filler, the file-level trim, no decimal
				/// shift and the "d" date format.
				/// </summary>
				public SourceColumn (CsvFile.ColumnProperties column, bool trim)
				{
					if (column != null)
					{
						Name = column.Name;
						Type = column.Type;
						Filler = column.Filler ?? false;
						Trim = column.Trim ?? trim;
						DecimalPlaces = column.DecimalPlaces ?? 0;
						DateFormat = column.DateFormat ?? "d";
					}
					else
					{
						Type = (DataType)"String";
						Trim = trim;
					}
				}

				public SourceColumn (string name, CsvFile.ColumnProperties column, bool trim)
					: this(column, trim)
				{
					Name = name;
				}

				/// <summary>
				/// Empty results become null. Number and Date values that fail to parse come back
				/// as a FormatException object stored as the cell value rather than thrown, and
				/// other types keep the normalized string.
				/// </summary>
				public object ConvertValue (string value)
				{
					// The normalizing flag is forced on for Number and Date columns, whatever Trim
					// says.
					value = (string)DataSource.NormalizeValue(value, Trim || Type == DataType.Number || Type == DataType.Date);
					
					if (string.IsNullOrEmpty(value))
						return null;

					try
					{
						if (Type == DataType.Number)
						{
							decimal d;

							// A nonzero DecimalPlaces treats the digits as scaled, e.g. 12345 with
							// 2 becomes 123.45.
							if (decimal.TryParse(value, out d))
								return DecimalPlaces == 0 ? d : d / Convert.ToDecimal(Math.Pow(10, DecimalPlaces));
							
							return new FormatException("The value '" + value + "' cannot be converted to a number.");
						}

						if (Type == DataType.Date)
						{
							DateTime dt;
							
							// A trailing UTC marker is removed, the exact DateFormat is tried
							// first and a general parse is the fallback.
							if (value.EndsWith("UTC"))
								value = value.Substring(0, value.Length - 3);

							if (DateTime.TryParseExact(value, DateFormat, null, global::System.Globalization.DateTimeStyles.None, out dt))
								return dt;

							if (DateTime.TryParse(value, out dt))
								return dt;
							
							return new FormatException("The value '" + value + "' cannot be converted to a date.");
						}
					}
					catch (FormatException fe)
					{
						return fe;
					}

					return value;
				}
			}

			#endregion
		}
	}

	#endregion

	#endregion

	#region TemplateElements.CsvFile

	namespace CsvFile
	{
		#region ColumnProperties

		[Template ("Select.Query.CsvFile/Column", InterpreterType = typeof (DataTemplateInterpreter))]
		public class ColumnProperties : Query.ColumnProperties
		{
			[OptionalTemplateAttribute]
			public bool? Trim = null;

			[OptionalTemplateAttribute]
			public bool? Filler = null;

			[OptionalTemplateAttribute]
			public int? DecimalPlaces = null;

			[OptionalTemplateAttribute]
			public string DateFormat = null;
		}

		#endregion
	}

	#endregion

	#region TemplateElements.AutoCorrect

	namespace AutoCorrect
	{
		#region ColumnProperties

		[Template("Select.Query.AutoCorrect/Column", InterpreterType = typeof(DataTemplateInterpreter)),
		TemplateChildren(typeof(Column.ReplaceRawProperties), typeof(Column.ReplaceConvertedProperties))]
		public class ColumnProperties : TemplateProperties
		{
			[TemplateDocumentation("A string that specifies the name of the column in the source data set."),
			RequiredTemplateAttribute]
			public string Name;

			[TemplateDocumentation("A string that specifies the data type to convert the raw column data to (ex. Type=\"Number\")."),
			RequiredTemplateAttribute]
			public string Type;

			[TemplateDocumentation("A value to substitute when the data in the column cannot be converted to the specified type."),
			OptionalTemplateAttribute]
			public object InvalidValue;

			[TemplateDocumentation("A value to substitute when the data in the column is null or blank."),
			OptionalTemplateAttribute]
			public object MissingValue;

			public List<Column.ReplaceRawProperties> ReplaceRaw;
			public List<Column.ReplaceConvertedProperties> ReplaceConverted;
			public Type NativeType;

		    /// <summary>
		    /// Maps Type case-insensitively to NativeType, e.g. number to decimal and boolean to
		    /// bool; a null or unrecognized Type leaves string.
		    /// </summary>
		    public override void Initialize (Template template, ITemplateContext context)
			{
				base.Initialize (template, context);
				
				NativeType = typeof(string);

				if (Type != null)
				{
					if (Type.Equals("Number", StringComparison.OrdinalIgnoreCase))
						NativeType = typeof(decimal);
					else if (Type.Equals("Date", StringComparison.OrdinalIgnoreCase))
						NativeType = typeof(DateTime);
					else if (Type.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
						NativeType = typeof(bool);
				}
			}
		}

		#endregion
	}

	#endregion

	#region TemplateElements.AutoCorrect

	#region AutoCorrectProperties

	[Template("Select.Query/AutoCorrect", InterpreterType = typeof(DataTemplateInterpreter)),
	TemplateChildren(typeof (AutoCorrect.ColumnProperties))]
	public class AutoCorrectProperties : TemplateProperties
	{
		public List<AutoCorrect.ColumnProperties> Columns = null;

		/// <summary>
		/// MissingValue, when configured, replaces a null or whitespace-only raw value, e.g. "  "
		/// becomes MissingValue while "0" is kept. The value's runtime type is then compared with
		/// NativeType.
		/// </summary>
		public object Correct (AutoCorrect.ColumnProperties column, object rawValue)
		{
			if (column.MissingValue != null)
			{
				if (rawValue is string)
				{
					if (string.IsNullOrWhiteSpace((string) rawValue))
						rawValue = column.MissingValue;
				}
				else if (rawValue == null)
					rawValue = column.MissingValue;
			}
			
			foreach (AutoCorrect.Column.ReplaceRawProperties replacement in column.ReplaceRaw)
			{
			}
			
			object value;

			try
			{
				value = rawValue;
			}
			catch
			{
				value = column.InvalidValue;
			}
			
			if (value.GetType() != column.NativeType)
				value = _Convert(column.NativeType, value);

			foreach (AutoCorrect.Column.ReplaceConvertedProperties replacement in column.ReplaceConverted)
			{
			}
			
			if (value.GetType() != column.NativeType)
				value = _Convert(column.NativeType, value);
			
			return value;
		}

		private object _Convert (Type type, object value)
		{
			return value;
		}
	}

	#endregion

	#endregion
}
