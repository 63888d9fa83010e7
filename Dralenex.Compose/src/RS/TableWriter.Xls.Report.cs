/*
 * Renders a report as an Excel XML Spreadsheet workbook and streams it through an HttpTextWriter.
 * WriteReport loads the report data and splits the rows into pages, one per position of the
 * page-break group with the highest index. It then registers every style in the shared static
 * Styles collection and fills the shared Formulas dictionary before any worksheet is written. XML
 * goes to a StringBuilder-backed XmlWriter and is pushed to the response in chunks by Write. The
 * row helpers each emit one Cell and look up style ids and formulas through that shared state.
 * CustomStyle's value equality lets StyleCollection merge identical settings into one style.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using Dralenex.System;

namespace Dralenex.Compose.RS {
	public sealed partial class TableWriter {
		public static partial class Xls {
			#region Public Functions
			/// <summary>
			/// The order of steps matters here. Data is queried and loaded before the cursor is
			/// read. Every style is registered before Styles.Write emits the Styles element and
			/// before any Get…StyleId lookup. Formulas is built before WriteDetail and WriteFooter
			/// consult it. compose.Http is set only after the whole workbook has been written.
			/// </summary>
			public static void WriteReport(HttpTextWriter http, TableWriter compose, ITemplateContext context) {
				int groupNumber, i;
				StringBuilder xmlStringBuilder;
				XmlWriter xml;
				ReportProperties report;
				ReportCursor cursor;
				MarginColumn marginColumn;
				ColumnCollection<DataColumn> styleColumns, allColumns, hiddenColumns;
				List<int> indexes;
				List<Page> pages;
				Report.GroupProperties pageGroup;
				ReportGroupCursor pageCursor;
				Page page;
				int sheet, rowIndex;
				string pageTitle;
				StringBuilder sheetNameBuilder;
				List<int> detailRowIndexes;
				xmlStringBuilder = new StringBuilder();
				// OmitXmlDeclaration is set because the declaration and the mso-application
				// instruction are written straight to http ahead of the Workbook element.
				// CheckCharacters false stops the writer from rejecting characters that are
				// invalid in XML.
				xml = XmlWriter.Create(xmlStringBuilder, new XmlWriterSettings() { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true, CheckCharacters = false });
				compose.Report.QueryData();
				compose.Report.LoadData();
				report = compose.Report;
				cursor = report.Cursor;
				// The margin column gets one width unit per group that has a header. For example,
				// three groups with headers on two of them give width 2. With no headers the width
				// is forced to 1, so the margin never has zero width. The width is multiplied by 9
				// when written.
				marginColumn = new MarginColumn();
				for (int j = 0; j < report.Groups.Count; j++) {
					if (report.Groups[j].Header != null) {
						marginColumn.Width++;
					}
				}
				if (marginColumn.Width == 0) {
					marginColumn.Width = 1;
				}
				// styleColumns holds the displayed columns in sorted order followed by the hidden
				// ones in cursor order, which is the same order as the Column elements and the
				// detail cells. allColumns holds only the displayed columns and hiddenColumns only
				// the hidden ones. indexes runs parallel to styleColumns and holds each column's
				// Index.
				styleColumns = new ColumnCollection<DataColumn>();
				allColumns = new ColumnCollection<DataColumn>();
				hiddenColumns = new ColumnCollection<DataColumn>();
				indexes = new List<int>();
				foreach (ReportColumn column in report.Cursor.Columns.Sort()) {
					if (column.GetDisplay()) {
						DataColumn dataColumn = new DataColumn(column);
						styleColumns.Add(dataColumn);
						allColumns.Add(dataColumn);
						indexes.Add(column.Index);
					}
				}
				foreach (ReportColumn column in report.Cursor.Columns) {
					if (!column.GetDisplay()) {
						DataColumn dataColumn = new DataColumn(column);
						styleColumns.Add(dataColumn);
						hiddenColumns.Add(dataColumn);
						indexes.Add(column.Index);
					}
				}
				pageGroup = null;
				// Scanning backwards picks the page-break group with the highest index;
				// lower-index page-break groups are ignored.
				for (i = report.Groups.Count - 1; i >= 0; i--) {
					if (report.Groups[i].PageBreak == true) {
						pageGroup = report.Groups[i];
						break;
					}
				}
				pages = new List<Page>();
				// With a page group, one Page is built per position of that group's cursor, and
				// each Page is chained to the previous one through NextPage. Without one, the
				// cursor is placed on its first row and the whole report becomes a single page.
				if (pageGroup != null) {
					pageCursor = pageGroup.Cursor;
					pageCursor.Reset();
					while (pageCursor.MoveNext()) {
						page = new Page(cursor, report.Groups, int.MaxValue);
						if (pages.Count > 0) {
							pages[pages.Count - 1].NextPage = page;
						}
						pages.Add(page);
					}
				} else {
					cursor.Reset();
					cursor.MoveNext();
					pages.Add(new Page(cursor, report.Groups, int.MaxValue));
				}
				http.Write("<?xml version=\"1.0\"?>");
				http.HardNewLine();
				http.Write("<?mso-application progid=\"Excel.Sheet\"?>");
				http.HardNewLine();
				xml.WriteStartDocument();
				xml.WriteStartElement("Workbook", "urn:schemas-microsoft-com:office:spreadsheet");
				xml.WriteAttributeString("xmlns", "ss", null, "urn:schemas-microsoft-com:office:spreadsheet");
				xml.WriteAttributeString("xmlns", "x", null, "urn:schemas-microsoft-com:office:excel");
				Styles = new StyleCollection();
				// A header's indent is the count of header-bearing groups before it. For example,
				// if groups 0 and 2 have headers, their indents are 0 and 1. WriteHeader is later
				// given the same count, so its style lookup finds this registered entry.
				groupNumber = 0;
				for (i = 0; i < report.Groups.Count; i++) {
					if (report.Groups[i].Header != null) {
						Styles.AddHeaderStyle(report.Groups[i].Header, groupNumber);
						groupNumber++;
					}
				}
				// All footer label styles are registered with the total header count as their
				// indent; footer rows recompute the same count before writing.
				for (i = 0; i < report.Groups.Count; i++) {
					if (report.Groups[i].Footer != null) {
						Styles.AddFooterStyle(report.Groups[i].Footer, groupNumber);
						foreach (DataColumn column in styleColumns) {
							if (column.ReportColumn.GetTotal() != null) {
								// PageBreak decides grand versus sub total when it is set;
								// otherwise only group 0 counts as grand. For example, group 0
								// with null gives grand, group 1 with false gives sub, and any
								// group with true gives grand. The footer rows use the same
								// expression, so the style ids match.
								Styles.AddFooterStyle(column.ReportColumn, (report.Groups[i].PageBreak ?? i == 0) ? TotalStyle.GrandTotal : TotalStyle.SubTotal);
							}
						}
					}
				}
				foreach (DataColumn column in allColumns) {
					Styles.AddColumnStyle(column.ReportColumn);
					ReportColumn.Title title = column.ReportColumn.GetTitle();
					if (title != null) {
						Styles.AddColumnTitleStyle(title);
					}
				}
				// The fixed report-title style is emitted first, followed by every collected
				// custom style.
				xml.WriteStartElement("Styles");
				xml.WriteStartElement("Style");
				xml.WriteAttributeString("ss", "ID", null, "report-title");
				xml.WriteStartElement("Alignment");
				xml.WriteAttributeString("ss", "Vertical", null, "Center");
				xml.WriteEndElement();
				xml.WriteStartElement("Font");
				xml.WriteAttributeString("ss", "Size", null, "11");
				xml.WriteEndElement();
				xml.WriteEndElement();
				Styles.Write(xml);
				xml.WriteEndElement();
				Write(http, xml, xmlStringBuilder);
				// The named range NULL points at cell R1C1 of the hidden NULL worksheet written
				// after the last page.
				xml.WriteStartElement("Names");
				xml.WriteStartElement("NamedRange");
				xml.WriteAttributeString("ss", "Name", null, "NULL");
				xml.WriteAttributeString("ss", "RefersTo", null, "=NULL!R1C1");
				xml.WriteEndElement();
				xml.WriteEndElement();
				Write(http, xml, xmlStringBuilder);
				// There is one Formula per ScriptClosure in each displayed column's values, built
				// with the column's position i in allColumns. Dictionary.Add throws if two columns
				// share the same closure.
				TableWriter.Xls.Formulas = new Dictionary<ScriptClosure, TableWriter.Xls.Formula>();
				for (i = 0; i < allColumns.Count; i++) {
					DataColumn column = allColumns[i];
					foreach (ScriptClosure closure in column.ReportColumn.Value.Values) {
						TableWriter.Xls.Formulas.Add(closure, new TableWriter.Xls.Formula(closure, indexes, i));
					}
				}
				foreach (DataColumn column in allColumns) {
					if (column.ReportColumn.GetTotal() != null) {
						break;
					}
				}
				sheet = 1;
				foreach (Page sheetPage in pages) {
					pageTitle = "";
					// Positioning the page on its first row makes StartGroups describe the groups
					// that open the sheet. Their PageTitle values are joined with ", " up to and
					// including the page group.
					sheetPage.Reset();
					sheetPage.MoveNext();
					if (sheetPage.StartGroup) {
						for (i = 0; i < sheetPage.StartGroups.Length; i++) {
							if (sheetPage.StartGroups[i] != null && sheetPage.StartGroups[i].PageTitle != null) {
								if (pageTitle.Length > 0) {
									pageTitle += ", ";
								}
								pageTitle += sheetPage.Evaluate<string>(report.Groups[i].PageTitle);
								if (sheetPage.StartGroups[i] == pageGroup)
									break;
							}
						}
						Write(http, xml, xmlStringBuilder);
					}
					// Sheet names drop the characters \ / ? * [ ] : and are kept within 31
					// characters. For example, a 40-character title keeps its last 28 characters
					// behind "...", making 31 in total. An empty title gives names such as Sheet1
					// and Sheet2.
					sheetNameBuilder = new StringBuilder();
					if (pageTitle.Length == 0) {
						sheetNameBuilder.Append("Sheet" + sheet);
					} else {
						foreach (char c in pageTitle) {
							if (c != '\\' && c != '/' && c != '?' && c != '*' && c != '[' && c != ']' && c != ':') {
								sheetNameBuilder.Append(c);
							}
						}
						if (sheetNameBuilder.Length > 31) {
							sheetNameBuilder.Remove(0, sheetNameBuilder.Length - 28);
							sheetNameBuilder.Insert(0, "...");
						}
					}
					xml.WriteStartElement("Worksheet");
					xml.WriteAttributeString("ss", "Name", null, sheetNameBuilder.ToString());
					xml.WriteStartElement("Table");
					// The margin column comes first, then the displayed columns with their styles,
					// then the hidden columns.
					xml.WriteStartElement("Column");
					xml.WriteAttributeString("ss", "Width", null, (marginColumn.Width * 9).ToString());
					xml.WriteEndElement();
					foreach (DataColumn column in allColumns) {
						xml.WriteStartElement("Column");
						xml.WriteAttributeString("ss", "StyleID", null, Styles.GetColumnStyleId(column.ReportColumn));
						xml.WriteAttributeString("ss", "Width", null, (column.Width * 9).ToString());
						xml.WriteEndElement();
					}
					foreach (DataColumn column in hiddenColumns) {
						xml.WriteStartElement("Column");
						xml.WriteAttributeString("ss", "Hidden", null, "1");
						xml.WriteEndElement();
					}
					// rowIndex is the zero-based row count on this sheet, and the title takes row
					// 0. detailRowIndexes records the rowIndex of each detail row in order, so
					// WriteFooter can turn report row numbers into relative R[] offsets.
					detailRowIndexes = new List<int>();
					rowIndex = 0;
					xml.WriteStartElement("Row");
					WriteTitle(xml, report.Title);
					xml.WriteEndElement();
					rowIndex++;
					// CRITERIA BEGINS AT TOP HERE.
					rowIndex += WriteCriteria(xml, "Header", report.Criteria, context.HttpContext.Request.QueryString);
					// The empty first cell fills the margin column, so the titles line up with
					// their Column elements.
					xml.WriteStartElement("Row");
					xml.WriteStartElement("Cell");
					xml.WriteEndElement();
					foreach (DataColumn column in allColumns) {
						WriteColumnTitle(xml, column.ReportColumn);
					}
					foreach (DataColumn column in hiddenColumns) {
						WriteHiddenColumnTitle(xml, column.ReportColumn.Name);
					}
					xml.WriteEndElement();
					rowIndex++;
					// With no data rows, the sheet carries only the title, criteria and column
					// titles.
					if (cursor.RowCount > 0) {
						sheetPage.Reset();
						while (sheetPage.MoveNext()) {
							// A header row is written for each group that starts at this row.
							// groupNumber still counts header groups that do not start here, so
							// each indent equals the one its style was registered with.
							if (sheetPage.StartGroup) {
								groupNumber = 0;
								for (i = 0; i < sheetPage.StartGroups.Length; i++) {
									if (report.Groups[i].Header != null) {
										if (sheetPage.StartGroups[i] != null) {
											xml.WriteStartElement("Row");
											WriteHeader(xml, sheetPage, sheetPage.StartGroups[i], groupNumber);
											xml.WriteEndElement();
											rowIndex++;
										}
										groupNumber++;
									}
								}
								Write(http, xml, xmlStringBuilder);
							}
							// The detail row starts with an empty margin cell, then has one cell
							// per styleColumns entry, so hidden values sit under their hidden
							// Column elements.
							xml.WriteStartElement("Row");
							xml.WriteStartElement("Cell");
							xml.WriteEndElement();
							foreach (DataColumn column in styleColumns) {
								WriteDetail(xml, column.ReportColumn, sheetPage);
							}
							xml.WriteEndElement();
							detailRowIndexes.Add(rowIndex);
							rowIndex++;
							Write(http, xml, xmlStringBuilder);
							// The footer label indent is the count of header-bearing groups,
							// matching the indent used when footer styles were registered.
							if (sheetPage.EndGroup) {
								groupNumber = 0;
								for (i = 0; i < sheetPage.EndGroups.Length; i++) {
									if (report.Groups[i].Header != null) {
										groupNumber++;
									}
								}
								// Footers are written from the highest group index down. Writing
								// stops after the first closing group whose PageBreak is true, so
								// lower-index groups get no footer row at that point.
								for (i = sheetPage.EndGroups.Length - 1; i >= 0; i--) {
									if (report.Groups[i].Footer != null) {
										if (sheetPage.EndGroups[i] != null) {
											xml.WriteStartElement("Row");
											WriteFooter(xml, sheetPage, sheetPage.EndGroups[i], groupNumber);
											foreach (DataColumn column in styleColumns) {
												// Each total cell receives this footer row's
												// rowIndex and the detail row list to compute its
												// relative SUBTOTAL ranges.
												WriteFooter(xml, column.ReportColumn, sheetPage, sheetPage.EndGroups[i], sheetPage.EndGroups[i].PageBreak ?? i == 0, rowIndex, detailRowIndexes);
											}
											xml.WriteEndElement();
											rowIndex++;
											if (sheetPage.EndGroups[i].PageBreak == true) {
												break;
											}
										}
									}
								}
								Write(http, xml, xmlStringBuilder);
							}
						}
					}
					// CRITERIA ENDS AT BOTTOM HERE.
					rowIndex += WriteCriteria(xml, "Footer", report.Criteria, context.HttpContext.Request.QueryString);
					xml.WriteEndElement();
					xml.WriteEndElement();
					Write(http, xml, xmlStringBuilder);
					sheet++;
				}
				// This hidden worksheet, with Visible set to SheetHidden in the excel namespace,
				// is the target of the NULL named range.
				xml.WriteStartElement("Worksheet");
				xml.WriteAttributeString("ss", "Name", null, "NULL");
				xml.WriteStartElement("", "WorksheetOptions", "urn:schemas-microsoft-com:office:excel");
				xml.WriteStartElement("Visible");
				xml.WriteString("SheetHidden");
				xml.WriteEndElement();
				xml.WriteEndElement();
				xml.WriteEndElement();
				xml.WriteEndElement();
				Write(http, xml, xmlStringBuilder);
				compose.Http = http;
			}
			#endregion
			#region Miscellaneous Helper Functions
			/// <summary>
			/// Flushes the XmlWriter into the builder, sends the text, then clears the builder so
			/// each call sends only new output. The builder must be the one the XmlWriter was
			/// created on.
			/// </summary>
			public static void Write(HttpTextWriter http, XmlWriter xml, StringBuilder xmlStringBuilder) {
				xml.Flush();
				http.Write(xmlStringBuilder.ToString());
				xmlStringBuilder.Length = 0;
			}
			#endregion
			#region WriteColumnTitle() Function
			/// <summary>
			/// Each '|' in the title text becomes a line break written as a character entity. For
			/// example, "Net|Amount" gives "Net", a newline, then "Amount". A column with no title
			/// still gets an empty cell to keep the columns aligned.
			/// </summary>
			public static void WriteColumnTitle(XmlWriter xml, ReportColumn column) {
				ReportColumn.Title title;
				title = column.GetTitle();
				xml.WriteStartElement("Cell");
				if (title != null) {
					xml.WriteAttributeString("ss", "StyleID", null, Styles.GetColumnTitleStyleId(title));
					xml.WriteStartElement("Data");
					xml.WriteAttributeString("ss", "Type", null, "String");
					string[] titleParts = title.Text.Split('|');
					for (int i = 0; i < titleParts.Length; i++)
					{
						if (i>0) xml.WriteCharEntity('\n');
						xml.WriteString(titleParts[i]);
					}
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
			#endregion
			#region WriteCriteria() Function
			/// <summary>
			/// Keeps the parameters whose Location, or DefaultLocation when that is null, equals
			/// location. Each value comes from the parameter's Value or else from the query string
			/// by name, and empty values are skipped. For example, a null Label with A=1 and B
			/// empty gives "Criteria: A = 1", and no values at all gives "Criteria: None". Returns
			/// the number of rows written: 0, then 1 for Header, or 2 for Footer with its blank
			/// spacer row.
			/// </summary>
			public static int WriteCriteria(XmlWriter xml, string location, Report.CriteriaProperties criteria, NameValueCollection queryString) {
				if (criteria == null) {
					return 0;
				}
				else {
					List<Report.Criteria.ParameterProperties> parameters = new List<Report.Criteria.ParameterProperties>();
					foreach (Report.Criteria.ParameterProperties param in criteria.Parameters) {
						if ((param.Location ?? criteria.DefaultLocation) == location) {
							parameters.Add(param);
						}
					}
					if (parameters.Count > 0) {
						StringBuilder parameterstring = new StringBuilder();
						foreach (Report.Criteria.ParameterProperties param in parameters) {
							string value;						
							value = param.Value ?? queryString[param.Name];
							if (!String.IsNullOrEmpty(value)) {
								if (parameterstring.Length > 0) {
									parameterstring.Append("; ");
								}
								parameterstring.Append((param.Label ?? param.Name) + " = " + value);
							}
						}
						if (parameterstring.Length == 0) {
							parameterstring.Append("None");
						}
						int rowCount = 0;
						if (location == "Footer") {
							xml.WriteStartElement("Row");
							xml.WriteEndElement();
							rowCount++;
						}
						xml.WriteStartElement("Row");
						xml.WriteStartElement("Cell");
						xml.WriteStartElement("Data");
						xml.WriteAttributeString("ss", "Type", null, "String");
						xml.WriteString((criteria.Label ?? "Criteria") + ": " + parameterstring.ToString());
						xml.WriteEndElement();
						xml.WriteEndElement();
						xml.WriteEndElement();
						rowCount++;
						return rowCount;
					}
				}
				return 0;
			}
			#endregion
			#region WriteDetail() Function
			/// <summary>
			/// The cell value comes from the page by column.Index. If the column's closure for the
			/// current row has a registered Formula, that formula is written. A running-balance
			/// column adds the cell above through OFFSET(RC, -1, 0), except when the row starts a
			/// group or RowNumber is 0.
			/// </summary>
			internal static void WriteDetail(XmlWriter xml, ReportColumn column, Page page) {
				object value;
				ScriptClosure value2;
				Formula formula;
				xml.WriteStartElement("Cell");
				value = page[column.Index];
				value2 = column.GetValue(page.RowDataSet);
				if (value2 != null) {
					TableWriter.Xls.Formulas.TryGetValue(value2, out formula);
					if (formula != null) {
						xml.WriteAttributeString("ss", "Formula", null, formula.ToString() + ((column.GetRunningBalance() && !page.StartGroup && page.RowNumber > 0) ? " + OFFSET(RC, -1, 0)" : ""));
					}
				}
				xml.WriteStartElement("Data");
				// A Number or Date column with a null value falls through to an empty String cell.
				// Dates keep only the day and are written as midnight.
				if (column.GetDataType() == Dralenex.System.DataType.Number && value != null) {
					xml.WriteAttributeString("ss", "Type", null, "Number");
					xml.WriteString(value.ToString());
				}
				else if (column.GetDataType() == Dralenex.System.DataType.Date && value != null) {
					xml.WriteAttributeString("ss", "Type", null, "DateTime");
					xml.WriteString(((DateTime)value).ToString("yyyy-MM-dd'T'00:00:00.000"));
				}
				else {
					xml.WriteAttributeString("ss", "Type", null, "String");
					if (value != null) {
						xml.WriteString(value.ToString());
					}
				}
				xml.WriteEndElement();
				xml.WriteEndElement();
			}
			#endregion
			#region WriteFooter() Function
			/// <summary>
			/// Writes the group's footer label into the margin cell, evaluated on the group's
			/// cursor. A null text leaves the cell empty. indent must match the value used at
			/// registration for the style id to be found.
			/// </summary>
			internal static void WriteFooter(XmlWriter xml, Page page, Report.GroupProperties group, int indent) {
				string text = group.Cursor.Evaluate<string>(group.Footer.Text);
				xml.WriteStartElement("Cell");
				if (text != null) {
					xml.WriteAttributeString("ss", "StyleID", null, Styles.GetFooterStyleId(group.Footer, indent));
					xml.WriteStartElement("Data");
					xml.WriteAttributeString("ss", "Type", null, "String");
					xml.WriteString(text);
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
			/// <summary>
			/// A column without a total gets an empty cell. If the column's closure evaluated on
			/// NullDataSet has a Formula, that formula is used. Otherwise the formula adds
			/// SUBTOTAL(9, …) over each total segment, using offsets relative to this row. For
			/// example, detail rows 5..9 with the footer at row 10 and a segment covering page rows
			/// 0..4 give SUBTOTAL(9, R[-5]C:R[-1]C). Segment row numbers minus page.StartRowNumber
			/// must index into detailRowIndexes.
			/// </summary>
			internal static void WriteFooter(XmlWriter xml, ReportColumn column, Page page, Report.GroupProperties group, bool grandTotal, int rowIndex, List<int> detailRowIndexes) {
				ReportColumn.Total total;
				ReportTotals totals;
				StringBuilder formulaBuilder;
				ScriptClosure accountClosure;
				Formula formula;
				total = column.GetTotal();
				xml.WriteStartElement("Cell");
				if (total != null) {
					totals = group.Cursor.GetTotal(column);
					accountClosure = column.GetValue(ReportProperties.NullDataSet);
					if (accountClosure != null) {
						TableWriter.Xls.Formulas.TryGetValue(accountClosure, out formula);
						if (formula != null) {
							xml.WriteAttributeString("ss", "Formula", null, formula.ToString());
						}
					}
					else {
						formulaBuilder = new StringBuilder();
						for (int i = 0; i < totals.Count; i++) {
							formulaBuilder.Append((formulaBuilder.Length == 0) ? "=" : "+");
							formulaBuilder.Append("SUBTOTAL(9, R[" + (detailRowIndexes[totals[i].StartRowNumber - page.StartRowNumber] - rowIndex) + "]C:R[" + (detailRowIndexes[totals[i].EndRowNumber - page.StartRowNumber] - rowIndex) + "]C)");
							// Only mixed-type totals are adjusted: Negative segments are
							// multiplied by -1 and Zero segments by 0.
							if (totals.MultiType) {
								if (totals[i].Type == ReportTotalType.Negative) {
									formulaBuilder.Append("*-1");
								}
								else if (totals[i].Type == ReportTotalType.Zero) {
									formulaBuilder.Append("*0");
								}
							}
						}
						xml.WriteAttributeString("ss", "Formula", null, formulaBuilder.ToString());
					}
					// The computed TotalAmount is written as the cell's Number value next to the
					// formula.
					xml.WriteAttributeString("ss", "StyleID", null, Styles.GetFooterStyleId(column, grandTotal ? TotalStyle.GrandTotal : TotalStyle.SubTotal));
					xml.WriteStartElement("Data");
					xml.WriteAttributeString("ss", "Type", null, "Number");
					xml.WriteString(totals.TotalAmount.ToString());
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
			#endregion
			#region WriteHeader() Function
			/// <summary>
			/// Mirrors the footer label: the header text is evaluated on the group's cursor and the
			/// indent selects the registered style.
			/// </summary>
			internal static void WriteHeader(XmlWriter xml, Page page, Report.GroupProperties group, int indent) {
				string text = group.Cursor.Evaluate<string>(group.Header.Text);
				xml.WriteStartElement("Cell");
				if (text != null) {
					xml.WriteAttributeString("ss", "StyleID", null, Styles.GetHeaderStyleId(group.Header, indent));
					xml.WriteStartElement("Data");
					xml.WriteAttributeString("ss", "Type", null, "String");
					xml.WriteString(text);
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
			#endregion
			#region WriteHiddenColumnTitle() Function
			/// <summary>
			/// Hidden column titles are plain column names with no style.
			/// </summary>
			public static void WriteHiddenColumnTitle(XmlWriter xml, string columnName) {
				xml.WriteStartElement("Cell");
				xml.WriteStartElement("Data");
				xml.WriteAttributeString("ss", "Type", null, "String");
				xml.WriteString(columnName);
				xml.WriteEndElement();
				xml.WriteEndElement();
			}
			#endregion
			#region WriteTitle() Function
			/// <summary>
			/// Uses the fixed report-title style that WriteReport emits ahead of the custom styles.
			/// </summary>
			public static void WriteTitle(XmlWriter xml, string title) {
				xml.WriteStartElement("Cell");
				xml.WriteAttributeString("ss", "StyleID", null, "report-title");
				xml.WriteStartElement("Data");
				xml.WriteAttributeString("ss", "Type", null, "String");
				xml.WriteString(title);
				xml.WriteEndElement();
				xml.WriteEndElement();
			}
			#endregion
			#region FixedStyle Class
			/// <summary>
			/// A base style named by Id, which CustomStyle writes as ss:Parent. Equality is not
			/// overridden, so CustomStyle compares instances of it by reference. WrapText returning
			/// null means no wrapping unless a subclass overrides it.
			/// </summary>
			public class FixedStyle {
				private string _Id;
				#region Constructors
				public FixedStyle(string id) {
					_Id = id;
				}
				#endregion
				#region Public Methods
				public override int GetHashCode() {
					return _Id.GetHashCode();
				}
				#endregion
				#region Public Properties
				public string Id {
					get {
						return _Id;
					}
				}
				public virtual string WrapText {
					get {
						return null;
					}
				}
				#endregion
				#region Public Functions
				public virtual void Write(XmlWriter xml) {
					xml.WriteStartElement("Style");
					xml.WriteEndElement();
				}
				#endregion
			}
			#endregion
			#region CustomStyle Class
			/// <summary>
			/// A value-like style whose equality and hash cover the FixedStyle reference and every
			/// setting. This lets StyleCollection's dictionary treat separately built but identical
			/// styles as one.
			/// </summary>
			public class CustomStyle {
				#region Instance Variables
				private FixedStyle _FixedStyle;
				private string _Alignment;
				private bool? _Bold;
				private string _Color;
				private int? _Indent;
				private bool? _Italic;
				private string _NumberFormat;
				#endregion
				#region Constructors
				public CustomStyle(FixedStyle fixedStyle, string alignment, bool? bold, string color, int? indent, bool? italic, string numberFormat) {
					_FixedStyle = fixedStyle;
					_Alignment = alignment;
					_Bold = bold;
					_Color = color;
					_Indent = indent;
					_Italic = italic;
					_NumberFormat = numberFormat;
				}
				#endregion
				#region Public Methods
				/// <summary>
				/// Only exact CustomStyle instances use the field comparison; any other object
				/// falls back to reference equality.
				/// </summary>
				public override bool Equals(object o) {
					if (o != null) {
						if (o.GetType() == typeof(CustomStyle)) {
							return Equals((CustomStyle)o);
						}
					}
					return base.Equals(o);
				}
				public bool Equals(CustomStyle style) {
					if (_FixedStyle != style._FixedStyle) {
						return false;
					}
					if (_Alignment != style._Alignment) {
						return false;
					}
					if (_Bold != style._Bold) {
						return false;
					}
					if (_Color != style._Color) {
						return false;
					}
					if (_Indent != style._Indent) {
						return false;
					}
					if (_Italic != style._Italic) {
						return false;
					}
					if (_NumberFormat != style._NumberFormat) {
						return false;
					}
					return true;
				}
				/// <summary>
				/// Nullable flags hash as 0 for null, 1 for false and 2 for true, so null and false
				/// differ just as they do in Equals. _FixedStyle must not be null.
				/// </summary>
				public override int GetHashCode() {
					int hashCode = 17;
					hashCode = 37 * hashCode + _FixedStyle.GetHashCode();
					hashCode = 37 * hashCode + ((_Alignment != null) ? _Alignment.GetHashCode() : 0);
					hashCode = 37 * hashCode + (_Bold.HasValue ? _Bold.Value ? 2 : 1 : 0);
					hashCode = 37 * hashCode + ((_Color != null) ? _Color.GetHashCode() : 0);
					hashCode = 37 * hashCode + (_Indent.HasValue ? _Indent.Value : 0);
					hashCode = 37 * hashCode + (_Italic.HasValue ? _Italic.Value ? 2 : 1 : 0);
					hashCode = 37 * hashCode + ((_NumberFormat != null) ? _NumberFormat.GetHashCode() : 0);
					return hashCode;
				}
				/// <summary>
				/// ss:Parent is written only for a non-empty FixedStyle Id. Only left, right and
				/// center, in any case, set Horizontal. The Alignment and Font elements are always
				/// written, while NumberFormat is written only when a format is set.
				/// </summary>
				public void Write(XmlWriter xml, string id) {
					xml.WriteStartElement("Style");
					xml.WriteAttributeString("ss", "ID", null, id);
					if (_FixedStyle.Id != "") {
						xml.WriteAttributeString("ss", "Parent", null, _FixedStyle.Id);
					}
					xml.WriteStartElement("Alignment");
					if (_Alignment != null) {
						if (_Alignment.Equals("left", StringComparison.OrdinalIgnoreCase)) {
							xml.WriteAttributeString("ss", "Horizontal", null, "Left");
						}
						else if (_Alignment.Equals("right", StringComparison.OrdinalIgnoreCase)) {
							xml.WriteAttributeString("ss", "Horizontal", null, "Right");
						}
						else if (_Alignment.Equals("center", StringComparison.OrdinalIgnoreCase)) {
							xml.WriteAttributeString("ss", "Horizontal", null, "Center");
						}
					}
					if (_Indent.HasValue) {
						xml.WriteAttributeString("ss", "Indent", null, _Indent.Value.ToString());
					}
					if (_FixedStyle.WrapText != null) {
						xml.WriteAttributeString("ss", "WrapText", null, "1");
					}
					xml.WriteEndElement();
					xml.WriteStartElement("Font");
					if (_Bold.HasValue) {
						xml.WriteAttributeString("ss", "Bold", null, _Bold.Value ? "1" : "0");
					}
					if (_Italic.HasValue) {
						xml.WriteAttributeString("ss", "Italic", null, _Italic.Value ? "1" : "0");
					}
					xml.WriteEndElement();
					if (_NumberFormat != null) {
						xml.WriteStartElement("NumberFormat");
						xml.WriteAttributeString("ss", "Format", null, _NumberFormat);
						xml.WriteEndElement();
					}
					xml.WriteEndElement();
				}
				#endregion
			}
			#endregion
			#region StyleCollection Class
			public partial class StyleCollection {
				#region Instance Variables
				/// <summary>
				/// _Styles keeps styles in registration order, and _StylesIndex maps each style to
				/// its position in that list.
				/// </summary>
				private List<CustomStyle> _Styles;
				private Dictionary<CustomStyle, int> _StylesIndex;
				#endregion
				#region Constructors
				public StyleCollection() {
					_Styles = new List<CustomStyle>();
					_StylesIndex = new Dictionary<CustomStyle, int>();
				}
				#endregion
				#region Private Functions
				/// <summary>
				/// Null styles and styles equal to an existing one are ignored, so the first
				/// registration keeps its position.
				/// </summary>
				private void _AddStyle(CustomStyle style) {
					int id;
					if (style != null) {
						if (!_StylesIndex.TryGetValue(style, out id)) {
							id = _Styles.Count;
							_Styles.Add(style);
							_StylesIndex.Add(style, id);
						}
					}
				}
				#endregion
				#region Public Methods
				public void AddColumnStyle(ReportColumn column) {
					_AddStyle(_GetColumnStyle(column));
				}
				public void AddColumnTitleStyle(ReportColumn.Title title) {
					_AddStyle(_GetColumnTitleStyle(title));
				}
				public void AddFooterStyle(Report.Group.FooterProperties footer, int indent) {
					_AddStyle(_GetFooterStyle(footer, indent));
				}
				public void AddFooterStyle(ReportColumn column, TotalStyle totalStyle) {
					_AddStyle(_GetFooterStyle(column, totalStyle));
				}
				public void AddHeaderStyle(Report.Group.HeaderProperties header, int indent) {
					_AddStyle(_GetHeaderStyle(header, indent));
				}
				/// <summary>
				/// The lookup in GetColumnStyleId rebuilds an equal object, so registration and
				/// lookup must stay in step.
				/// </summary>
				private CustomStyle _GetColumnStyle(ReportColumn column) {
					string alignment;
					bool? bold;
					bool? italic;
					string numberFormat;
					alignment = column.GetAlignment();
					bold = column.GetBold();
					italic = column.GetItalic();
					numberFormat = column.GetExcelFormat();
					return new CustomStyle(__Detail, alignment, bold, null, null, italic, numberFormat);
				}
				public string GetColumnStyleId(ReportColumn column) {
					return _GetStyleId(_GetColumnStyle(column));
				}
				private CustomStyle _GetColumnTitleStyle(ReportColumn.Title title) {
					// Missing title settings become explicit values: left, not bold, not italic.
					return new CustomStyle(__ColumnTitle, title.Alignment ?? "left", title.Bold ?? false, title.Color, null, title.Italic ?? false, null);
				}
				public string GetColumnTitleStyleId(ReportColumn.Title title) {
					return _GetStyleId(_GetColumnTitleStyle(title));
				}
				private CustomStyle _GetFooterStyle(Report.Group.FooterProperties footer, int indent) {
					// Footer labels are always left-aligned and indented by the header-group
					// count.
					return new CustomStyle(__Footer, "left", footer.Bold, null, indent, footer.Italic, null);
				}
				private CustomStyle _GetFooterStyle(ReportColumn column, TotalStyle totalStyle) {
					string alignment;
					bool? bold;
					bool? italic;
					string numberFormat;
					alignment = column.GetAlignment();
					bold = column.GetBold();
					italic = column.GetItalic();
					numberFormat = column.GetExcelFormat();
					// TotalStyle picks the sub-total or grand-total parent, and the remaining
					// settings match the column's detail style.
					return new CustomStyle((totalStyle == TotalStyle.SubTotal) ? __SubTotal : __GrandTotal, alignment, bold, null, null, italic, numberFormat);
				}
				public string GetFooterStyleId(Report.Group.FooterProperties footer, int indent) {
					return _GetStyleId(_GetFooterStyle(footer, indent));
				}
				#endregion
			}
			#endregion
		}
	}
}
