/*
 * Runs a template's query children, gathers their result rows into one buffer, and renders that
 * buffer in the format picked by the requested resource's file extension. Execute opens a context
 * scope holding a shared $Queries list and runs the query children. _MergeResults then turns that
 * list into the Results buffer and ResultsIndex, which every writer reads through a DataCursor.
 * Each nested writer class casts select.Http to the writer type that Execute created for its
 * extension, so a writer must only be called after the matching Create call. Some formats are
 * written at once, while others are set as a WriteDelegate on the text writer and run later. When
 * no HTTP writer is attached, ScriptFunctionResult instead exposes the first result column as a
 * script value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Dralenex;
using Dralenex.System;

namespace Dralenex.Select
{
	/// <summary>
	/// Holds the result rows of a Select template for the output writers and for scripts; its
	/// template children are a frame, queries and a schema.
	/// </summary>
	[Template("Select"), TemplateChildren(typeof(Dralenex.System.FrameProperties), typeof(QueryProperties), typeof(SchemaProperties))]
	public sealed class SelectProperties : RootTemplateProperties
	{
		/// <summary>
		/// Rows gathered from all query children; set by _MergeResults during Execute and read by
		/// every writer and by ScriptFunctionResult.
		/// </summary>
		public IDataBuffer Results;
		/// <summary>
		/// Row order used by cursors over Results; it can stay null when the first query has no
		/// index, and cursors are then built with a null index.
		/// </summary>
		public DataIndex ResultsIndex;
		
		/// <summary>
		/// Exposes the selection to scripts only when no HTTP writer has been attached; otherwise
		/// the base result is returned unchanged.
		/// </summary>
		public override ScriptValue ScriptFunctionResult
		{
			get
			{
				if (Http == null)
				{
					// A single row yields a scalar: the first column of row 0, read straight from
					// the buffer rather than through ResultsIndex.
					if (Results.RowCount == 1)
					{
						return new ScriptValue(Results.GetColumn(0).GetValue(0));
					}
					else if (Results.RowCount > 1)
					{
						// Several rows yield a list of first-column values in index order, so
						// three rows give a three-item list; all other columns are dropped.
						var list = new List<ScriptValue>();

						var cursor = new DataCursor(Results, ResultsIndex);
						while (cursor.MoveNext())
						{
							list.Add(new ScriptValue(cursor[0]));
						}
						return list;
					}
					else
					{
						// No rows gives the script null rather than an empty list.
						return ScriptValue.Null;
					}
				}
				else
				{
					return base.ScriptFunctionResult;
				}
			}
		}

		/// <summary>
		/// Interpreter for Select templates; each nested static class renders Results in one output
		/// format.
		/// </summary>
		public sealed class Interpreter : TemplateInterpreter<SelectProperties>
		{
			/// <summary>
			/// Runs the queries and merges their results. When output is wanted, it creates the
			/// HTTP writer for the extension and starts or schedules the matching format writer. It
			/// returns the same select object it was given.
			/// </summary>
			public override SelectProperties Execute(Template template, SelectProperties select, ITemplateContext context)
			{
				// The extension chooses both schema-only mode and the output format; every
				// comparison below ignores case, so .CSV and .csv match.
				string ext = Path.GetExtension(context.ResourcePathAndName);
				// The scope holds $Queries and $SchemaOnly only while the children run, so results
				// must be merged before it is disposed.
				using (TemplateContextScope scope = context.BeginScope())
				{
					// A fresh list for this select, which _MergeResults reads once the query
					// children have run.
					scope["$Queries", true] = new List<QueryProperties>();

					if (ext.Equals(".schema", StringComparison.OrdinalIgnoreCase))
					{
						// Flags for the query children that only the schema is wanted for a
						// .schema request.
						scope["$SchemaOnly", true] = true;
					}

					ExecuteChildren<QueryProperties>(template, context);

					// Must run inside the scope, since it looks up $Queries through the context.
					_MergeResults(select, context);
				}

				// Output is set up for every top-level request, and for nested ones unless the
				// resource is .xml; a nested .xml select only fills Results and creates no writer
				// here.
				if (context.ParentContext == null || !ext.Equals(".xml", StringComparison.OrdinalIgnoreCase))
				{
					if (ext.Equals(".html", StringComparison.OrdinalIgnoreCase))
					{
						// The frame child is executed here, after the queries, and passed to the
						// HTML writer that wraps the table.
						select.CreateHttpHtmlWriter(context, ExecuteChild<FrameProperties>(template, context));
						// HTML and XHTML share one writer; the flag only adds closing td and tr
						// tags.
						Html.WriteResults(select, context, false);
					}
					else if (ext.Equals(".xhtml", StringComparison.OrdinalIgnoreCase))
					{
						select.CreateHttpHtmlWriter(context, ExecuteChild<FrameProperties>(template, context));
						Html.WriteResults(select, context, true);
					}
					else if (ext.Equals(".xml", StringComparison.OrdinalIgnoreCase))
					{
						// Formats set through WriteDelegate are not written here: the text writer
						// runs the delegate later, so the lambda captures select and context for
						// that call.
						select.CreateHttpTextWriter(context, "text/plain");
						((HttpTextWriter)select.Http).WriteDelegate = () => { Csv.WriteResults(select, context); };
					}
					else if (ext.Equals(".csv", StringComparison.OrdinalIgnoreCase))
					{
						select.CreateHttpTextWriter(context, "text/csv");
						((HttpTextWriter)select.Http).WriteDelegate = () => { Csv.WriteResults(select, context); };
					}
					else if (ext.Equals(".json", StringComparison.OrdinalIgnoreCase) || ext.Equals(".js", StringComparison.OrdinalIgnoreCase))
					{
						// JSON and .js give the same output, written at once; dates inside come
						// out as JavaScript Date constructors, which suits the script content
						// type.
						select.CreateHttpTextWriter(context, "text/javascript");
						Json.WriteResults(select, context);
					}
					else if (ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
					{
						select.CreateHttpTextWriter(context, "text/plain");
						((HttpTextWriter)select.Http).WriteDelegate = () => { Txt.WriteResults(select, context); };
					}
					else if (ext.Equals(".xls", StringComparison.OrdinalIgnoreCase))
					{
						// Written at once as spreadsheet XML text under the Excel content type.
						select.CreateHttpTextWriter(context, "application/vnd.ms-excel");
						Xls.WriteResults(select, context);
					}
					else if (ext.Equals(".kml", StringComparison.OrdinalIgnoreCase))
					{
						// KML output uses the binary writer because the .kmz case saves a zip
						// archive to its stream.
						select.CreateHttpBinaryWriter(context, "application/vnd.google-earth.kml+xml");
						// The two flags choose zip and JSON rendering; plain .kml uses neither.
						Kml.WriteResults(select, context, false, false);
					}
					else if (ext.Equals(".kmz", StringComparison.OrdinalIgnoreCase))
					{
						select.CreateHttpBinaryWriter(context, "application/vnd.google-earth.kmz");
						Kml.WriteResults(select, context, true, false);
					}
					else if (ext.Equals(".kml~json", StringComparison.OrdinalIgnoreCase))
					{
						// Renders the same KML document through the JSON-producing XML writer.
						select.CreateHttpBinaryWriter(context, "text/javascript");
						Kml.WriteResults(select, context, false, true);
					}
					else if (ext.Equals(".csv~xml", StringComparison.OrdinalIgnoreCase))
					{
						select.CreateHttpTextWriter(context, "text/xml");
						((HttpTextWriter)select.Http).WriteDelegate = () => { CsvXml.WriteResults(select, context); };
					}
					else if (ext.Equals(".nul", StringComparison.OrdinalIgnoreCase))
					{
						// Runs the queries but sends only a count: 1234567 rows gives "1,234,567
						// rows selected", with group separators from the current culture.
						select.CreateHttpTextWriter(context, "text/plain");
						((HttpTextWriter)select.Http).Write(select.Results.RowCount.ToString("#,##0") + " rows selected");
					}
					else if (ext.Equals(".schema", StringComparison.OrdinalIgnoreCase))
					{
						// The schema child supplies titles and per-column settings;
						// Schema.WriteResults also handles a null schema.
						select.CreateHttpTextWriter(context, "text/xml");
						Schema.WriteResults(select, context, ExecuteChild<SchemaProperties>(template, context));
					}
				}

				return select;
			}

			/// <summary>
			/// Extensions this interpreter is registered for, given without dots; .xml is not among
			/// them, though Execute handles it.
			/// </summary>
			public override IEnumerable<string> Extensions
			{
				get { return new string[] { "html", "csv", "csv~xml", "js", "json", "kml", "kml~json", "kmz", "schema", "txt", "xhtml", "xls", "nul" }; }
			}

			/// <summary>
			/// Sets select.Results and ResultsIndex from the $Queries list filled during Execute.
			/// </summary>
			private void _MergeResults(SelectProperties select, ITemplateContext context)
			{
				var queryList = (List<QueryProperties>)context["$Queries", true];
				// With one query, its buffer and index are reused as they are, with no copy.
				if (queryList.Count == 1)
				{
					select.Results = queryList[0].Results;
					select.ResultsIndex = queryList[0].ResultsIndex;
				}
				else
				{
					// Otherwise the rows of all queries are appended into a new buffer, in list
					// order.
					var results = new DataBuffer();

					var resultsInit = (DataBuffer.Initializer)results.CreateInitializer();
					// The first query's buffer is passed to BeginLoadData before any rows are
					// loaded; the loop then loads every query, the first included.
					resultsInit.BeginLoadData((DataBuffer)queryList[0].Results);

					foreach (var queryresults in queryList)
					{
						resultsInit.LoadData((DataBuffer)queryresults.Results);
					}

					// The merged buffer is only assigned after EndLoadData finishes the load.
					resultsInit.EndLoadData();
					select.Results = results;
					// A new index over the merged buffer is built from the first query's index;
					// when that is null, ResultsIndex keeps whatever value it had.
					if (queryList[0].ResultsIndex != null)
					{
						select.ResultsIndex = new DataIndex((DataBuffer)select.Results, queryList[0].ResultsIndex);
					}
				}
			}

			/// <summary>
			/// Writes comma-separated values with a header row of column names, then one line per
			/// row.
			/// </summary>
			private static class Csv
			{
				/// <summary>
				/// Turns a cell into CSV text: null becomes an empty field, a DateTime at midnight
				/// is reduced to its short date in the current culture, and any other value uses
				/// ToString.
				/// </summary>
				private static string __Encode(object o)
				{
					if (o == null)
					{
						return __Encode("");
					}
					if (o is DateTime)
					{
						DateTime dt = (DateTime)o;
						if (dt.TimeOfDay == TimeSpan.Zero)
						{
							return __Encode(((DateTime)o).ToShortDateString());
						}
					}
					return __Encode(o.ToString());
				}

				/// <summary>
				/// Quotes a field only when it has leading or trailing whitespace, a comma, a quote
				/// or a line break. Inner quotes are doubled, so He said "hi" becomes "He said
				/// ""hi""", while abc stays abc.
				/// </summary>
				private static string __Encode(string s)
				{
					if (s.Trim().Length != s.Length || s.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) != -1)
					{
						return "\"" + s.Replace("\"", "\"\"") + "\"";
					}
					return s;
				}

				public static void WriteResults(SelectProperties select, ITemplateContext context)
				{
					HttpTextWriter http = (HttpTextWriter)select.Http;
					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);
					for (int i = 0; i < cursor.Columns.Count; i++)
					{
						if (i > 0)
						{
							http.Write(",");
						}
						http.Write(__Encode(cursor.Columns[i].Name));
					}
					http.HardNewLine();
					// Cells follow the cursor's order, so ResultsIndex decides the row order.
					while (cursor.MoveNext())
					{
						for (int i = 0; i < cursor.Columns.Count; i++)
						{
							if (i > 0)
							{
								http.Write(",");
							}
							http.Write(__Encode(cursor[i]));
						}
						http.HardNewLine();
					}
				}
			}

			/// <summary>
			/// Writes rows as XML: a Dataset element holding one Row element per row, with a child
			/// element per column named after the column.
			/// </summary>
			private static class CsvXml
			{
				/// <summary>
				/// Makes a column name usable as an element name: the first character must be a
				/// letter and later ones letters or digits, and anything else becomes an
				/// underscore, so "2nd Total" becomes "_nd_Total".
				/// </summary>
				private static string __EncodeColumnName(string s)
				{
					char c;
					global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder();
					c = s[0];
					sb.Append(char.IsLetter(c) ? c : '_');
					for (int i = 1; i < s.Length; i++)
					{
						c = s[i];
						sb.Append(char.IsLetterOrDigit(c) ? c : '_');
					}
					return sb.ToString();
				}

				public static void WriteResults(SelectProperties select, ITemplateContext context)
				{
					HttpTextWriter http = (HttpTextWriter)select.Http;
					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);
					// Names are encoded once and reused for every row, indexed by column position.
					List<string> names = new List<string>();
					for (int i = 0; i < cursor.Columns.Count; i++)
					{
						names.Add(__EncodeColumnName(cursor.Columns[i].Name));
					}

					global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder();
					// The XmlWriter skips its own declaration, which is written by hand below, so
					// the output does not carry the UTF-16 encoding a StringBuilder-backed writer
					// would declare.
					global::System.Xml.XmlWriter writer = global::System.Xml.XmlWriter.Create(sb, new global::System.Xml.XmlWriterSettings() { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true });

					http.Write("<?xml version=\"1.0\"?>");
					http.HardNewLine();
					writer.WriteStartDocument();
					writer.WriteStartElement("Dataset");
					while (cursor.MoveNext())
					{
						writer.WriteStartElement("Row");
						for (int i = 0; i < cursor.Columns.Count; i++)
						{
							object v = cursor[i];
							writer.WriteStartElement(names[i]);
							// A null cell leaves an empty element; other values are written by
							// XmlWriter's typed WriteValue.
							if (v != null)
							{
								writer.WriteValue(v);
							}
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					writer.WriteEndDocument();
					writer.Flush();
					// Nothing reaches the response until the whole document is built in memory and
					// flushed.
					http.Write(sb.ToString());
				}
			}

			/// <summary>
			/// Writes the rows as a table inside the HTML frame created by Execute; the column
			/// names form the first row.
			/// </summary>
			private static class Html
			{
				/// <summary>
				/// HTML-encodes a cell; null gives empty text, and a midnight DateTime shows only
				/// its short date.
				/// </summary>
				private static string __Encode(object o)
				{
					if (o == null)
					{
						return "";
					}
					if (o is DateTime)
					{
						DateTime dt = (DateTime)o;
						if (dt.TimeOfDay == TimeSpan.Zero)
						{
							return global::System.Web.HttpUtility.HtmlEncode(((DateTime)o).ToShortDateString());
						}
					}
					return global::System.Web.HttpUtility.HtmlEncode(o.ToString());
				}

				public static void WriteResults(SelectProperties select, ITemplateContext context, bool xhtml)
				{
					HttpHtmlWriter http = (HttpHtmlWriter)select.Http;
					http.Description = context.HttpHandler.Description;
					// The select stylesheets are linked only for YUI version 2 pages.
					if (http.YuiVersion == 2)
					{
						http.AddLink("/dralenex-select.css", "stylesheet", "text/css");
						http.AddLink("/custom-select.css", "stylesheet", "text/css");
					}
					http.Xhtml = xhtml;
					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);
					http.Write("<table class=\"select\">");
					http.Write("<tr>");
					// The header row uses td cells, like the data rows.
					foreach (IDataBufferColumn column in cursor.Columns)
					{
						http.Write("<td>");
						http.Write(__Encode(column.Name));
						// Closing td and tr tags are written only for XHTML; for HTML they are
						// left for the parser to infer.
						if (xhtml)
						{
							http.Write("</td>");
						}
					}
					if (xhtml)
					{
						http.Write("</tr>");
					}
					while (cursor.MoveNext())
					{
						http.Write("<tr>");
						for (int i = 0; i < cursor.Columns.Count; i++)
						{
							http.Write("<td>");
							http.Write(__Encode(cursor[i]));
							if (xhtml)
							{
								http.Write("</td>");
							}
						}
						if (xhtml)
						{
							http.Write("</tr>");
						}
					}
					http.Write("</table>");
				}
			}

			/// <summary>
			/// Writes an object with a columns array of names and a rows array of value arrays,
			/// e.g. {"columns": ["a", "b"], "rows": [[1, "x"]]} for a decimal 1 and the string x.
			/// </summary>
			private static class Json
			{
				/// <summary>
				/// Maps a cell to a script literal: null, booleans and decimals are written bare,
				/// and a DateTime becomes a Date constructor. Strings and every other type go
				/// through ToString into a quoted string.
				/// </summary>
				private static string __Encode(object o)
				{
					if (o == null)
					{
						return "null";
					}
					else if (o is string)
					{
						return __Encode((string)o);
					}
					else if (o is decimal)
					{
						// Invariant culture keeps the dot as decimal separator, so 1.5 never
						// becomes 1,5.
						return ((decimal)o).ToString(global::System.Globalization.CultureInfo.InvariantCulture);
					}
					else if (o is DateTime)
					{
						// Milliseconds since the Unix epoch: ticks are 100 ns, so the tick
						// difference divided by 10000 gives ms, and a value one day after the
						// epoch gives new Date(86400000). ToUniversalTime treats Unspecified
						// values as local time.
						return "new Date(" + (((DateTime)o).ToUniversalTime().Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / 10000L + ")";
					}
					else if (o is bool)
					{
						return (bool)o == false ? "false" : "true";
					}
					else
					{
						return __Encode(o.ToString());
					}
				}

				private static string __Encode(string s)
				{
					global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder();

					sb.Append('"');

					foreach (char c in s)
					{
						switch (c)
						{
							case '\t':
								sb.Append("\\t");
								break;
							case '\n':
								sb.Append("\\n");
								break;
							case '\r':
								sb.Append("\\r");
								break;
							case '"':
							case '\\':
								sb.Append("\\" + c);
								break;
							default:
							{
								if ((c < 32) || (c >= 128))
								{
									sb.Append("\\u" + ((int)c).ToString("X4"));
								}
								else
								{
									sb.Append(c);
								}
								break;
							}
						}
					}

					sb.Append('"');

					return sb.ToString();
				}

				public static void WriteResults(SelectProperties select, ITemplateContext context)
				{
					HttpTextWriter http = (HttpTextWriter)select.Http;
					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);
					http.Write("{");
					http.Write("\"columns\": [");
					for (int i = 0; i < cursor.Columns.Count; i++)
					{
						if (i > 0)
						{
							http.Write(", ");
						}
						http.Write(__Encode(cursor.Columns[i].Name));
					}
					http.Write("], ");
					http.Write("\"rows\": [");
					while (cursor.MoveNext())
					{
						// The separator goes before every row but the first; this assumes
						// RowNumber is 0 only for the first row visited.
						if (cursor.RowNumber > 0)
						{
							http.Write(", ");
						}
						http.Write("[");
						for (int i = 0; i < cursor.Columns.Count; i++)
						{
							if (i > 0)
							{
								http.Write(", ");
							}
							http.Write(__Encode(cursor[i]));
						}
						http.Write("]");
					}
					http.Write("]");
					http.Write("}");
				}
			}

			/// <summary>
			/// Builds a KML document with a schema of non-geometry columns and one Placemark per
			/// row, as XML or as JSON, and optionally zipped as KMZ.
			/// </summary>
			private static class Kml
			{
				/// <summary>
				/// Turns a KML coordinate string into nested arrays for JSON: each space-separated
				/// tuple gets brackets, so "1,2,0 3,4,0" becomes "[[1,2,0], [3,4,0]]". Empty pieces
				/// from repeated spaces are skipped, and input with no tuples returns an empty
				/// string.
				/// </summary>
				public static string EncodeCoordinates(string s)
				{
					global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder();
					int i = 0;
					string[] positions = s.Split(' ');
					foreach (string position in positions)
					{
						if (!string.IsNullOrEmpty(position))
						{
							if (i > 0)
							{
								sb.Append(", ");
							}
							sb.Append("[" + position + "]");
							++i;
						}
					}
					if (i > 0)
					{
						sb.Insert(0, '[');
						sb.Append(']');
					}
					return sb.ToString();
				}

				public static void WriteResults(SelectProperties select, ITemplateContext context, bool zip, bool json)
				{
					HttpBinaryWriter http = (HttpBinaryWriter)select.Http;

					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);
					global::System.Xml.XmlWriter writer;
					global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder();
					// For plain KML the declaration goes into the buffer by hand, and the
					// XmlWriter omits its own.
					if (!json)
					{
						sb.Append("<?xml version=\"1.0\"?>" + Environment.NewLine);
						writer = global::System.Xml.XmlWriter.Create(sb, new global::System.Xml.XmlWriterSettings() { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true });
					}
					else
					{
						// JSON output uses the XmlJsonWriter, with coordinates text converted by
						// EncodeCoordinates.
						writer = new Dralenex.Select.Util.XmlJsonWriter(sb);
						if (json)
						{
							((Dralenex.Select.Util.XmlJsonWriter)writer).AddEncoder("coordinates", EncodeCoordinates);
						}
					}

					writer.WriteStartDocument();
					writer.WriteStartElement("kml", "http://www.opengis.net/kml/2.2");
					writer.WriteStartElement("Document");
					writer.WriteStartElement("Schema");
					writer.WriteAttributeString("name", "SelectType");
					writer.WriteAttributeString("id", "SelectTypeId");
					// Geometry-tagged columns are left out of the schema. Strings, dates and other
					// types are declared as string, numbers as double and booleans as bool, and
					// any remaining type gets no type attribute.
					foreach (IDataBufferColumn column in cursor.Columns)
					{
						if (!column.Is("Map.Geometry"))
						{
							writer.WriteStartElement("SimpleField");
							if (column.Type == DataType.String || column.Type == DataType.Date || column.Type == DataType.Other)
							{
								writer.WriteAttributeString("type", "string");
							}
							else if (column.Type == DataType.Number)
							{
								writer.WriteAttributeString("type", "double");
							}
							else if (column.Type == DataType.Boolean)
							{
								writer.WriteAttributeString("type", "bool");
							}
							writer.WriteAttributeString("name", column.Name);
							writer.WriteEndElement();
						}
					}
					writer.WriteEndElement();
					writer.WriteElementString("name", "Select KML Output");

					// Columns are looked up by tag; each may be absent, so they are checked for
					// null below.
					IDataBufferColumn geometryColumn = cursor.Columns[(Tag)"Map.Geometry"];
					IDataBufferColumn longitudeColumn = cursor.Columns[(Tag)"Map.Longitude"];
					IDataBufferColumn latitudeColumn = cursor.Columns[(Tag)"Map.Latitude"];
					List<IDataBufferColumn> addressColumns = new List<IDataBufferColumn>();
					foreach (IDataBufferColumn column in cursor.Columns)
					{
						if (column.Is("Map.Address"))
						{
							addressColumns.Add(column);
						}
					}
					// Each row's location comes from one source in priority order: geometry XML,
					// then longitude and latitude, then address columns.
					while (cursor.MoveNext())
					{
						writer.WriteStartElement("Placemark");
						// A non-null geometry value must be a well-formed XML string; it is parsed
						// and copied into the Placemark. XmlResolver is cleared so parsing does
						// not fetch external resources.
						if (geometryColumn != null && cursor[geometryColumn] != null)
						{
							global::System.Xml.XmlDocument doc = new global::System.Xml.XmlDocument();
							doc.XmlResolver = null;
							doc.LoadXml((string)cursor[geometryColumn]);
							doc.WriteContentTo(writer);
						}
						else if (longitudeColumn != null && latitudeColumn != null)
						{
							// When both coordinate columns exist, the address is never tried, even
							// if this row's coordinates are null; the Placemark then has no
							// location.
							if (cursor[latitudeColumn] != null && cursor[longitudeColumn] != null)
							{
								writer.WriteStartElement("Point");
								// KML coordinates are longitude, latitude, then an altitude of 0.
								writer.WriteElementString("coordinates", cursor[longitudeColumn].ToString() + "," + cursor[latitudeColumn].ToString() + ",0");
								writer.WriteEndElement();
							}
						}
						else if (addressColumns.Count > 0)
						{
							// Non-null address parts are joined with commas in column order; no
							// address element is written if all of them are null.
							global::System.Text.StringBuilder sb2 = new global::System.Text.StringBuilder();
							foreach (IDataBufferColumn column in addressColumns)
							{
								if (cursor[column] != null)
								{
									if (sb2.Length > 0)
									{
										sb2.Append(",");
									}
									sb2.Append(cursor[column].ToString());
								}
							}
							if (sb2.Length > 0)
							{
								writer.WriteElementString("address", sb2.ToString());
							}
						}
						// Every Placemark carries all non-geometry values as SimpleData linked to
						// the schema id; a null value gives an empty element.
						writer.WriteStartElement("ExtendedData");
						writer.WriteStartElement("SchemaData");
						writer.WriteAttributeString("schemaUrl", "#SelectTypeId");
						foreach (IDataBufferColumn column in cursor.Columns)
						{
							if (!column.Is("Map.Geometry"))
							{
								writer.WriteStartElement("SimpleData");
								writer.WriteAttributeString("name", column.Name);
								if (cursor[column] != null)
								{
									writer.WriteString(cursor[column].ToString());
								}
								writer.WriteEndElement();
							}
						}
						// These close SchemaData, ExtendedData and the Placemark.
						writer.WriteEndElement();
						writer.WriteEndElement();
						writer.WriteEndElement();
					}
					// Closes Document and kml.
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndDocument();
					writer.Flush();
					// KMZ is a zip with a single doc.kml entry holding the UTF-8 text; otherwise
					// the text is written directly.
					if (zip)
					{
						using (Ionic.Zip.ZipFile kmz = new Ionic.Zip.ZipFile())
						{
							kmz.AddEntry("doc.kml", global::System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
							kmz.Save(http.GetStream());
						}
					}
					else
					{
						http.Write(sb.ToString());
					}
				}
			}

			/// <summary>
			/// Writes an XML description of the result columns, merged with the optional schema
			/// child's settings, references and links.
			/// </summary>
			private static class Schema
			{
				public static void WriteResults(SelectProperties select, ITemplateContext context, SchemaProperties schema)
				{
					HttpTextWriter http = (HttpTextWriter)select.Http;

					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);

					global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder();
					global::System.Xml.XmlWriter writer = global::System.Xml.XmlWriter.Create(sb, new global::System.Xml.XmlWriterSettings() { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true });

					http.Write("<?xml version=\"1.0\"?>");
					http.HardNewLine();
					writer.WriteStartDocument();
					writer.WriteStartElement("Schema");
					// Access lists the HTTP handler's access attributes, joined with commas.
					writer.WriteAttributeString("Access", string.Join(",", context.HttpHandler.AccessAttributes));
					// Document-level attributes are written only when set; a null schema gives
					// columns with name, type and tags only.
					if (schema != null)
					{
						if (schema.Title != null)
						{
							writer.WriteAttributeString("Title", schema.Title);
						}
						if (schema.ChartType != null)
						{
							writer.WriteAttributeString("ChartType", schema.ChartType);
						}
						if (schema.ChartTitle != null)
						{
							writer.WriteAttributeString("ChartTitle", schema.ChartTitle);
						}
						if (schema.ChartOptions != null)
						{
							writer.WriteAttributeString("ChartOptions", schema.ChartOptions);
						}
						if (schema.BuildType != null)
						{
							writer.WriteAttributeString("BuildType", schema.BuildType);
						}
						if (schema.BuildComposeUrl != null)
						{
							writer.WriteAttributeString("BuildComposeUrl", schema.BuildComposeUrl);
						}
						if (schema.BuildSearchUrl != null)
						{
							writer.WriteAttributeString("BuildSearchUrl", schema.BuildSearchUrl);
						}
						if (schema.DiscussUrl != null)
						{
							writer.WriteAttributeString("DiscussUrl", schema.DiscussUrl);
						}
					}
					foreach (IDataBufferColumn column in cursor.Columns)
					{
						writer.WriteStartElement("Column");
						writer.WriteAttributeString("Name", column.Name);
						// Type is the DataType name; tags are joined with commas and omitted when
						// there are none.
						writer.WriteAttributeString("Type", column.Type.ToString());
						if (column.Tags != null && column.Tags.Count > 0)
						{
							writer.WriteAttributeString("Tags", string.Join(",", column.Tags));
						}
						if (schema != null)
						{
							// Schema entries match columns by name, ignoring case; only the first
							// match is used, and unmatched columns get no extra attributes.
							foreach (Dralenex.Select.Schema.ColumnProperties columnSchema in schema.Columns)
							{
								if (columnSchema.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase))
								{
									// Gathers script context from Link through SerializeContext;
									// the gathered values become one space-joined Script
									// attribute.
									Dictionary<string, string> Scripts = new Dictionary<string, string>();
									if (columnSchema.Title != null)
									{
										writer.WriteAttributeString("Title", columnSchema.Title);
									}
									if (columnSchema.Description != null)
									{
										writer.WriteAttributeString("Description", columnSchema.Description);
									}
									if (columnSchema.TitleAlignment != null)
									{
										writer.WriteAttributeString("TitleAlignment", columnSchema.TitleAlignment);
									}
									if (columnSchema.Alignment != null)
									{
										writer.WriteAttributeString("Alignment", columnSchema.Alignment);
									}
									if (columnSchema.Width != null)
									{
										writer.WriteAttributeString("Width", columnSchema.Width.ToString());
									}
									if (columnSchema.Format != null)
									{
										writer.WriteAttributeString("Format", columnSchema.Format);
									}
									if (columnSchema.ExcelFormat != null)
									{
										writer.WriteAttributeString("ExcelFormat", columnSchema.ExcelFormat);
									}
									if (columnSchema.NumberFormat != null)
									{
										writer.WriteAttributeString("NumberFormat", columnSchema.NumberFormat);
									}
									if (columnSchema.DecimalPlaces != null)
									{
										writer.WriteAttributeString("DecimalPlaces", columnSchema.DecimalPlaces.ToString());
									}
									if (columnSchema.Filter != null)
									{
										// Nullable flags are written as Y or N and are omitted
										// when null.
										writer.WriteAttributeString("Filter", columnSchema.Filter == true ? "Y" : "N");
									}
									if (columnSchema.Group != null)
									{
										writer.WriteAttributeString("Group", columnSchema.Group == true ? "Y" : "N");

									}
									if (columnSchema.Total != null)
									{
										writer.WriteAttributeString("Total", columnSchema.Total == true ? "Y" : "N");
									}
									if (columnSchema.SortDescending != null)
									{
										writer.WriteAttributeString("SortDescending", columnSchema.SortDescending == true ? "Y" : "N");
									}
									if (columnSchema.AggregateWith != null)
									{
										// AggregateWith and AssistParameters are written as quoted
										// script values.
										writer.WriteAttributeString("AggregateWith", new ScriptValue(columnSchema.AggregateWith).Quote(true));
									}
									if (columnSchema.Link != null)
									{
										writer.WriteAttributeString("Link", columnSchema.Link.Quote(true));
										columnSchema.Link.SerializeContext(Scripts);
									}
									if (columnSchema.Display != null)
									{
										writer.WriteAttributeString("Display", columnSchema.Display == true ? "Y" : "N");
									}
									if (columnSchema.Fixed != null)
									{
										writer.WriteAttributeString("Fixed", columnSchema.Fixed == true ? "Y" : "N");
									}
									if (columnSchema.Chart != null)
									{
										writer.WriteAttributeString("Chart", columnSchema.Chart);
									}
									// Assist is always written, unlike the nullable flags.
									writer.WriteAttributeString("Assist", columnSchema.Assist ? "Y" : "N");
									if (columnSchema.AssistUrl != null)
									{
										writer.WriteAttributeString("AssistUrl", columnSchema.AssistUrl);
									}
									if (columnSchema.AssistParameters != null)
									{
										writer.WriteAttributeString("AssistParameters", new ScriptValue(columnSchema.AssistParameters).Quote(true));
									}
									if (Scripts.Count > 0)
									{
										writer.WriteAttributeString("Script", string.Join(" ", Scripts.Values));
									}
									break;
								}
							}
						}
						writer.WriteEndElement();
					}
					if (schema != null)
					{
						// Each reference's Url is quoted and its script context gathered, like a
						// column link; Url is used without a null check.
						foreach (Dralenex.Select.Schema.ReferenceProperties referenceSchema in schema.References)
						{
							writer.WriteStartElement("Reference");
							Dictionary<string, string> Scripts = new Dictionary<string, string>();
							writer.WriteAttributeString("Name", referenceSchema.Name);
							if (referenceSchema.Title != null)
							{
								writer.WriteAttributeString("Title", referenceSchema.Title);
							}
							writer.WriteAttributeString("Url", referenceSchema.Url.Quote(true));
							referenceSchema.Url.SerializeContext(Scripts);
							if (referenceSchema.Description != null)
							{
								writer.WriteAttributeString("Description", referenceSchema.Description);
							}
							if (referenceSchema.TitleAlignment != null)
							{
								writer.WriteAttributeString("TitleAlignment", referenceSchema.TitleAlignment);
							}
							if (referenceSchema.Alignment != null)
							{
								writer.WriteAttributeString("Alignment", referenceSchema.Alignment);
							}
							if (referenceSchema.Width != null)
							{
								writer.WriteAttributeString("Width", referenceSchema.Width.ToString());
							}
							if (referenceSchema.Format != null)
							{
								writer.WriteAttributeString("Format", referenceSchema.Format);
							}
							if (referenceSchema.ExcelFormat != null)
							{
								writer.WriteAttributeString("ExcelFormat", referenceSchema.ExcelFormat);
							}
							if (referenceSchema.NumberFormat != null)
							{
								writer.WriteAttributeString("NumberFormat", referenceSchema.NumberFormat);
							}
							if (referenceSchema.DecimalPlaces != null)
							{
								writer.WriteAttributeString("DecimalPlaces", referenceSchema.DecimalPlaces.ToString());
							}
							if (referenceSchema.Display != null)
							{
								writer.WriteAttributeString("Display", referenceSchema.Display == true ? "Y" : "N");
							}
							if (referenceSchema.Fixed != null)
							{
								writer.WriteAttributeString("Fixed", referenceSchema.Fixed == true ? "Y" : "N");
							}
							if (referenceSchema.Chart != null)
							{
								writer.WriteAttributeString("Chart", referenceSchema.Chart);
							}
							if (Scripts.Count > 0)
							{
								writer.WriteAttributeString("Script", string.Join(" ", Scripts.Values));
							}
							writer.WriteEndElement();
						}
					}
					if (schema != null)
					{
						// A link may omit Url and TitleUrl; each one that is present adds to the
						// same Scripts set.
						foreach (Dralenex.Select.Schema.LinkProperties linkSchema in schema.Links)
						{
							writer.WriteStartElement("Link");
							Dictionary<string, string> Scripts = new Dictionary<string, string>();
							writer.WriteAttributeString("Name", linkSchema.Name);
							if (linkSchema.Title != null)
							{
								writer.WriteAttributeString("Title", linkSchema.Title);
							}
							if (linkSchema.Text != null)
							{
								writer.WriteAttributeString("Text", linkSchema.Text);
							}
							if (linkSchema.Width != null)
							{
								writer.WriteAttributeString("Width", linkSchema.Width.ToString());
							}
							if (linkSchema.Url != null)
							{
								writer.WriteAttributeString("Url", linkSchema.Url.Quote(true));
								linkSchema.Url.SerializeContext(Scripts);
							}
							if (linkSchema.TitleUrl != null)
							{
								writer.WriteAttributeString("TitleUrl", linkSchema.TitleUrl.Quote(true));
								linkSchema.TitleUrl.SerializeContext(Scripts);
							}
							if (linkSchema.Target != null)
							{
								writer.WriteAttributeString("Target", linkSchema.Target);
							}
							if (Scripts.Count > 0)
							{
								writer.WriteAttributeString("Script", string.Join(" ", Scripts.Values));
							}
							writer.WriteEndElement();
						}
					}
					writer.WriteEndElement();
					writer.WriteEndDocument();
					writer.Flush();
					http.Write(sb.ToString());
				}
			}

			/// <summary>
			/// Writes the cell values of each row with no separator and no header, one line per
			/// row.
			/// </summary>
			private static class Txt
			{
				/// <summary>
				/// Same value rules as CSV, without quoting: null is empty, and a midnight DateTime
				/// is its short date.
				/// </summary>
				private static string __Encode(object o)
				{
					if (o == null)
					{
						return "";
					}
					if (o is DateTime)
					{
						DateTime dt = (DateTime)o;
						if (dt.TimeOfDay == TimeSpan.Zero)
						{
							return ((DateTime)o).ToShortDateString();
						}
					}
					return o.ToString();
				}
				public static void WriteResults(SelectProperties select, ITemplateContext context)
				{
					HttpTextWriter http = (HttpTextWriter)select.Http;
					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);
					while (cursor.MoveNext())
					{
						for (int i = 0; i < cursor.Columns.Count; i++)
						{
							http.Write(__Encode(cursor[i]));
						}
						http.HardNewLine();
					}
				}
			}

			/// <summary>
			/// Writes an Excel XML spreadsheet with one sheet: a header row of column names, then
			/// one row per result row.
			/// </summary>
			private static class Xls
			{
				public static void WriteResults(SelectProperties select, ITemplateContext context)
				{
					HttpTextWriter http = (HttpTextWriter)select.Http;
					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);

					global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder();
					global::System.Xml.XmlWriter writer = global::System.Xml.XmlWriter.Create(sb, new global::System.Xml.XmlWriterSettings() { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true });

					http.Write("<?xml version=\"1.0\"?>");
					http.HardNewLine();
					// Both processing instructions are written before the XmlWriter output, which
					// omits its own declaration.
					http.Write("<?mso-application progid=\"Excel.Sheet\"?>");
					http.HardNewLine();
					writer.WriteStartDocument();
					writer.WriteStartElement("Workbook", "urn:schemas-microsoft-com:office:spreadsheet");
					writer.WriteAttributeString("xmlns", "ss", null, "urn:schemas-microsoft-com:office:spreadsheet");
					writer.WriteAttributeString("xmlns", "x", null, "urn:schemas-microsoft-com:office:excel");
					// Two date styles: ShortDate for midnight values and LongDate for values with
					// a time of day.
					writer.WriteStartElement("Styles");
					writer.WriteStartElement("Style");
					writer.WriteAttributeString("ss", "ID", null, "ShortDate");
					writer.WriteStartElement("NumberFormat");
					writer.WriteAttributeString("ss", "Format", null, "mm/dd/yyyy");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteStartElement("Style");
					writer.WriteAttributeString("ss", "ID", null, "LongDate");
					writer.WriteStartElement("NumberFormat");
					writer.WriteAttributeString("ss", "Format", null, @"mm/dd/yyyy\ hh:mm:ss\ AM/PM");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteStartElement("Worksheet");
					writer.WriteAttributeString("ss", "Name", null, "Sheet1");
					writer.WriteStartElement("Table");
					writer.WriteStartElement("Row");
					foreach (IDataBufferColumn column in cursor.Columns)
					{
						writer.WriteStartElement("Cell");
						writer.WriteStartElement("Data");
						writer.WriteAttributeString("ss", "Type", null, "String");
						writer.WriteString(column.Name);
						writer.WriteEndElement();
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					while (cursor.MoveNext())
					{
						writer.WriteStartElement("Row");
						for (int i = 0; i < cursor.Columns.Count; i++)
						{
							object o = cursor[i];
							writer.WriteStartElement("Cell");
							// A DateTime cell picks its style by time of day: exactly midnight
							// uses ShortDate, and anything else uses LongDate.
							if (o is DateTime)
							{
								DateTime dt = (DateTime)o;
								if (dt.TimeOfDay == TimeSpan.Zero)
								{
									writer.WriteAttributeString("ss", "StyleID", null, "ShortDate");
								}
								else
								{
									writer.WriteAttributeString("ss", "StyleID", null, "LongDate");
								}
							}
							writer.WriteStartElement("Data");
							// The data type follows the CLR type: null is an empty String, decimal
							// is Number, and DateTime is a timestamp with milliseconds. Strings
							// and anything else are String.
							if (o == null)
							{
								writer.WriteAttributeString("ss", "Type", null, "String");
								writer.WriteString("");
							}
							else if (o is string)
							{
								writer.WriteAttributeString("ss", "Type", null, "String");
								writer.WriteAttributeString("x", "Ticked", null, "1");
								writer.WriteString(o.ToString());
							}
							else if (o is decimal)
							{
								writer.WriteAttributeString("ss", "Type", null, "Number");
								writer.WriteString(o.ToString());
							}
							else if (o is DateTime)
							{
								writer.WriteAttributeString("ss", "Type", null, "DateTime");
								writer.WriteString(((DateTime)o).ToString("yyyy-MM-ddTHH:mm:ss.fff"));
							}
							else
							{
								writer.WriteAttributeString("ss", "Type", null, "String");
								writer.WriteString(o.ToString());
							}
							writer.WriteEndElement();
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndDocument();
					writer.Flush();
					http.Write(sb.ToString());
				}
			}
		}
	}
}
