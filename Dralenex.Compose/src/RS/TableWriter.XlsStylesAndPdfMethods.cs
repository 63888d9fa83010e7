/*
 * Supplies the spreadsheet XML styles and formulas and the PDF drawing helpers that a table report
 * writer uses. Xls.StyleCollection writes three fixed styles and then each custom style, naming
 * each custom style by its position, and hands out those same numbers as style ids. Xls.Formula is
 * passed as the callback to a script closure's CrossCompile and turns each expression node into
 * spreadsheet formula text with R1C1-relative cell references. Pdf formats cell values and places
 * labels and rules on a DynamicPDF page. Every PDF position, size and line width is given in
 * report units and multiplied by a scale factor when drawn.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Xml;
using Dralenex.Compose.RS.Report;
using Dralenex.Compose.RS.Report.Criteria;
using Dralenex.Compose.RS.Report.Group;
using Dralenex.System;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;

namespace Dralenex.Compose.RS {
	public sealed partial class TableWriter {
		public static partial class Xls {
			public partial class StyleCollection {
				// Fields
				private static FixedStyle __Column = new FixedStyle("");
				/// <summary>
				/// These styles are static, so every StyleCollection shares one set; __Header is
				/// the base passed to each header CustomStyle built below.
				/// </summary>
				private static ColumnTitleStyle __ColumnTitle = new ColumnTitleStyle();
				private static FixedStyle __Detail = new FixedStyle("");
				private static FixedStyle __Header = new FixedStyle("");
				private static FixedStyle __Footer = new FixedStyle("");
				private static FixedStyle __SubTotal = new SubTotalStyle();
				private static FixedStyle __GrandTotal = new GrandTotalStyle();

				// Methods
				public string GetFooterStyleId(ReportColumn column, TotalStyle totalStyle) {
					// Builds the footer style for the column and total kind, then turns it into
					// the numeric id used in the sheet.
					return _GetStyleId(_GetFooterStyle(column, totalStyle));
				}

				private CustomStyle _GetHeaderStyle(HeaderProperties header, int indent) {
					// Header styles are always left-aligned and take bold and italic from the
					// header; indent is passed through, and the other two style arguments are
					// null.
					return new CustomStyle(__Header, "left", header.Bold, null, indent, header.Italic, null);
				}

				public string GetHeaderStyleId(HeaderProperties header, int indent) {
					return _GetStyleId(_GetHeaderStyle(header, indent));
				}

				private string _GetStyleId(CustomStyle style) {
					// The id is the style's entry in _StylesIndex as text. Write names _Styles[i]
					// with i, so the two only agree while both collections hold the styles in the
					// same order.
					return _StylesIndex[style].ToString();
				}

				public void Write(XmlWriter xml) {
					// The three fixed styles are written first, under their own names. Custom
					// styles follow and are named "0", "1", … in list order, matching the ids from
					// _GetStyleId.
					__ColumnTitle.Write(xml);
					__SubTotal.Write(xml);
					__GrandTotal.Write(xml);
					for (var i = 0; i < _Styles.Count; i++) {
						_Styles[i].Write(xml, i.ToString());
					}
				}

				// Nested Types
				private class ColumnTitleStyle : FixedStyle {
					// Constructors
					public ColumnTitleStyle()
						: base("column-title") {}

					// Methods
					public override void Write(XmlWriter xml) {
						// Column titles get bottom vertical alignment and a thin continuous border
						// under them.
						xml.WriteStartElement("Style");
						xml.WriteAttributeString("ss", "ID", null, Id.ToString());
						xml.WriteStartElement("Alignment");
						xml.WriteAttributeString("ss", "Vertical", null, "Bottom");
						xml.WriteEndElement();
						xml.WriteStartElement("Borders");
						xml.WriteStartElement("Border");
						xml.WriteAttributeString("ss", "Position", null, "Bottom");
						xml.WriteAttributeString("ss", "LineStyle", null, "Continuous");
						xml.WriteAttributeString("ss", "Weight", null, "1");
						xml.WriteEndElement();
						xml.WriteEndElement();
						xml.WriteEndElement();
					}

					// Properties
					public override string WrapText {
						get {
							// Column titles report "1" for WrapText in place of the FixedStyle
							// value.
							return "1";
						}
					}
				}

				private class GrandTotalStyle : FixedStyle {
					// Constructors
					public GrandTotalStyle()
						: base("grandtotal") {}

					// Methods
					public override void Write(XmlWriter xml) {
						// Grand totals get a thin line above and a double line of weight 3 below,
						// which sets them apart from subtotals.
						xml.WriteStartElement("Style");
						xml.WriteAttributeString("ss", "ID", null, Id.ToString());
						xml.WriteStartElement("Borders");
						xml.WriteStartElement("Border");
						xml.WriteAttributeString("ss", "Position", null, "Top");
						xml.WriteAttributeString("ss", "LineStyle", null, "Continuous");
						xml.WriteAttributeString("ss", "Weight", null, "1");
						xml.WriteEndElement();
						xml.WriteStartElement("Border");
						xml.WriteAttributeString("ss", "Position", null, "Bottom");
						xml.WriteAttributeString("ss", "LineStyle", null, "Double");
						xml.WriteAttributeString("ss", "Weight", null, "3");
						xml.WriteEndElement();
						xml.WriteEndElement();
						xml.WriteEndElement();
					}
				}

				private class SubTotalStyle : FixedStyle {
					// Constructors
					public SubTotalStyle()
						: base("subtotal") {}

					// Methods
					public override void Write(XmlWriter xml) {
						// Subtotals get only a thin continuous line above.
						xml.WriteStartElement("Style");
						xml.WriteAttributeString("ss", "ID", null, Id.ToString());
						xml.WriteStartElement("Borders");
						xml.WriteStartElement("Border");
						xml.WriteAttributeString("ss", "Position", null, "Top");
						xml.WriteAttributeString("ss", "LineStyle", null, "Continuous");
						xml.WriteAttributeString("ss", "Weight", null, "1");
						xml.WriteEndElement();
						xml.WriteEndElement();
						xml.WriteEndElement();
					}
				}
			}

			/// <summary>
			/// Each method receives the formula text already built for its sub-expressions and
			/// returns the text for one node, so the result is built from the innermost nodes
			/// outward. If any node cannot be translated, the constructor swallows the exception
			/// and _Formula stays null, so ToString returns null.
			/// </summary>
			public class Formula : ICrossCompiler {
				// Fields
				private string _Formula;
				/// <summary>
				/// The position of a script parameter in this list is used as its column number in
				/// Parameter.
				/// </summary>
				private List<int> _ParameterIndexes;
				private int _ColumnIndex;

				// Constructors
				public Formula(ScriptClosure closure, List<int> parameterIndexes, int columnIndex) {
					try {
						_ParameterIndexes = parameterIndexes;
						_ColumnIndex = columnIndex;
						_Formula = closure.CrossCompile(this);
					} catch (CrossCompilationNotSupportedException) {}
				}

				// Methods
				public string Add(string expression1, string expression2) {
					// Every binary operator wraps its result in parentheses, which keeps nested
					// precedence. For example, Multiply(Add("a", "b"), "c") gives "((a + b) * c)".
					return "(" + expression1 + " + " + expression2 + ")";
				}

				public string And(string expression1, string expression2) {
					return "AND(" + expression1 + ", " + expression2 + ")";
				}

				public string Compare(string expression1, string expression2, string @operator) {
					// Only "!=" needs rewriting to the spreadsheet "<>"; other operators are
					// passed through unchanged.
					if (@operator == "!=") {
						@operator = "<>";
					}
					return "(" + expression1 + " " + @operator + " " + expression2 + ")";
				}

				public string Divide(string expression1, string expression2) {
					return "(" + expression1 + " / " + expression2 + ")";
				}

				public string Equals(string expression1, string expression2) {
					return "(" + expression1 + " = " + expression2 + ")";
				}

				public string List(List<string> list, ScriptType scriptType) {
					// An empty list yields an empty string literal or 0. A single item is returned
					// bare. Longer string lists are joined with CONCATENATE and longer number
					// lists with SUM, so ["RC[-1]", "2"] as Number gives "SUM(RC[-1], 2)". Any
					// other type throws, which abandons the whole formula.
					if (list.Count == 0) {
						if (scriptType == ScriptType.String) {
							return "\"\"";
						} else if (scriptType == ScriptType.Number) {
							return "0";
						} else {
							throw new CrossCompilationNotSupportedException();
						}
					}
					if (list.Count == 1) {
						return list[0];
					}
					if (scriptType == ScriptType.String) {
						var stringBuilder = new StringBuilder();
						stringBuilder.Append("CONCATENATE(");
						for (var i = 0; i < list.Count; i++) {
							if (i > 0) {
								stringBuilder.Append(", ");
							}
							stringBuilder.Append(list[i]);
						}
						stringBuilder.Append(")");
						return stringBuilder.ToString();
					} else if (scriptType == ScriptType.Number) {
						var stringBuilder = new StringBuilder();
						stringBuilder.Append("SUM(");
						for (var i = 0; i < list.Count; i++) {
							if (i > 0) {
								stringBuilder.Append(", ");
							}
							stringBuilder.Append(list[i]);
						}
						stringBuilder.Append(")");
						return stringBuilder.ToString();
					} else {
						throw new CrossCompilationNotSupportedException();
					}
				}

				public string Multiply(string expression1, string expression2) {
					return "(" + expression1 + " * " + expression2 + ")";
				}

				public string Negate(string expression) {
					return "(-" + expression + ")";
				}

				public string Not(string expression) {
					return "NOT(" + expression + ")";
				}

				public string Or(string expression1, string expression2) {
					return "OR(" + expression1 + ", " + expression2 + ")";
				}

				public string Parameter(int index) {
					// The result is a column offset relative to the formula's own column. For
					// example, a parameter found at position 2 with _ColumnIndex 5 gives "RC[-3]".
					// An index missing from the list makes IndexOf return -1, so that case gives
					// -1 - _ColumnIndex.
					return "RC[" + (_ParameterIndexes.IndexOf(index) - _ColumnIndex) + "]";
				}

				public string Subtract(string expression1, string expression2) {
					return "(" + expression1 + " - " + expression2 + ")";
				}

				public override string ToString() {
					return _Formula;
				}

				public string Value(ScriptValue value) {
					// String literals are quoted with embedded quotes doubled, so a"b becomes
					// "a""b". Numbers use the decimal's ToString, and null becomes NULL.
					if (value.IsNull) {
						return "NULL";
					} else if (value.ScriptType == ScriptType.String) {
						return "\"" + (value.AsString() ?? "").Replace("\"", "\"\"") + "\"";
					} else if (value.ScriptType == ScriptType.Number) {
						return value.AsDecimal().ToString();
					} else {
						throw new CrossCompilationNotSupportedException();
					}
				}

				public string When(string expression, string whenExpression) {
					// The else branch of the IF is RC1, which is column 1 of the same row, not a
					// relative offset.
					return "IF(" + whenExpression + ", " + expression + ", RC1)";
				}
			}

			/// <summary>
			/// Chooses between the subtotal and grand total footer styles in GetFooterStyleId.
			/// </summary>
			public enum TotalStyle {
				SubTotal,
				GrandTotal
			}
		}

		public static partial class Pdf {
			// Methods
			private static string FormatValue(DataType dataType, object value, string format) {
				// Formatting is handed to ScriptValue.Format with the column's format string.
				return new ScriptValue(value).Format(format);
			}

			private static string FormatValue(DataType dataType, object value, string numberFormat, int? decimalPlaces) {
				var stringBuilder = new StringBuilder();
				// An empty string counts as no value, so a blank number prints "-" and a blank
				// date or boolean prints nothing.
				if (value is string && string.IsNullOrEmpty((string) value)) {
					value = null;
				}
				if (dataType == DataType.Number) {
					if (value == null) {
						stringBuilder.Append("-");
					} else if (value is decimal || value is int) {
						if (!(value is decimal)) {
							// Ints are converted so that the rounding and format steps below
							// always work on a decimal.
							value = Convert.ToDecimal(value);
						}
						var isNegative = (decimal) value < 0;
						// Accounting format drops the sign and encloses negatives in parentheses,
						// closed after the digits further down.
						if (numberFormat == "#") { //accounting
							if (isNegative) {
								stringBuilder.Append("(");
								value = (decimal) value * (-1);
							}
						}
						if (numberFormat == "%") {
							// Percent values are scaled before rounding, so decimalPlaces counts
							// digits of the percentage.
							value = (decimal) value * 100;
						}
						// Values use banker's rounding to decimalPlaces (null means 0) and are
						// shown with thousands separators. For example, -1234.5 in accounting
						// format with 0 places becomes 1234.5, rounds to even as 1234 and prints
						// as "(1,234)". Likewise 0.125 as "%" with 1 place gives "12.5%".
						stringBuilder.Append(Math.Round((decimal) value, decimalPlaces ?? 0, MidpointRounding.ToEven).ToString("#,##0" + ((decimalPlaces ?? 0) > 0 ? "." + new String('0', decimalPlaces ?? 0) : "")));
						if (numberFormat == "%") {
							stringBuilder.Append("%");
						}
						if (numberFormat == "#") { //accounting
							if (isNegative) {
								stringBuilder.Append(")");
							}
						}
					} else {
						// Numeric types other than decimal and int, such as double, are printed
						// with plain ToString and get no rounding or separators.
						stringBuilder.Append(value.ToString());
					}
				} else if (dataType == DataType.Date) {
					if (value != null) {
						var date = (DateTime) value;
						// A date at exactly midnight shows the short date only; any other time
						// uses the general short date and time pattern.
						if (date.TimeOfDay == TimeSpan.Zero) {
							stringBuilder.Append(date.ToString("d"));
						} else {
							stringBuilder.Append(date.ToString("g"));
						}
					}
				} else if (dataType == DataType.Boolean) {
					if (value != null) {
						// Booleans print as Y or N.
						stringBuilder.Append((bool) value ? "Y" : "N");
					}
				} else if (value != null) {
					stringBuilder.Append(value);
				}
				if (stringBuilder.Length > 0) {
					return stringBuilder.ToString();
				} else {
					return "";
				}
			}

			private static ceTe.DynamicPDF.Color ParseColor(string value) {
				// Only a color name is resolved here. Alpha is dropped because only R, G and B are
				// passed to the PDF color.
				var color = global::System.Drawing.Color.FromName(value);
				return new ceTe.DynamicPDF.RgbColor(color.R, color.G, color.B);
			}

			private static void WriteColumnTitle(ceTe.DynamicPDF.Page pdfPage, ReportColumn column, TableWriter.Page page, decimal pdfPageX, decimal pdfPageY, decimal titleHeight, float reportScale) {
				// A "|" in a title becomes a line break. Without a title, the column name is shown
				// left-aligned in the default style. Either way, a 0.08 rule is drawn along the
				// bottom of the title band across the column's width.
				var title = column.GetTitle();
				if (title != null) {
					WriteLabel(pdfPage, title.Text.Replace("|", "\n"), 1, pdfPageX, pdfPageY, column.GetWidth(), titleHeight, reportScale, title.Alignment, title.Color, title.Bold ?? false, title.Italic ?? false);
				} else {
					WriteLabel(pdfPage, column.Name, 1, pdfPageX, pdfPageY, column.GetWidth(), titleHeight, reportScale, "left", null, false, false);
				}
				WriteLine(pdfPage, pdfPageX, pdfPageY + titleHeight, pdfPageX + column.GetWidth(), pdfPageY + titleHeight, 0.08m, reportScale);
			}

			private static void WriteCriteria(ceTe.DynamicPDF.Page page, CriteriaProperties criteria, NameValueCollection queryString, string location, float scale, decimal yOffset) {
				if (criteria == null) {
					return;
				}
				decimal y;
				var isLocationParameters = new List<ParameterProperties>();
				foreach (var parameter in criteria.Parameters) {
					// A parameter's own Location, or otherwise the criteria default, must equal
					// location exactly. This test is case-sensitive, unlike the Header test
					// further down.
					if ((parameter.Location ?? criteria.DefaultLocation) == location) {
						isLocationParameters.Add(parameter);
					}
				}
				if (isLocationParameters.Count == 0) {
					return;
				}
				var stringBuilder = new StringBuilder();
				foreach (var parameter in isLocationParameters) {
					// A fixed parameter Value takes precedence over the query string. Empty values
					// are left out, the rest are joined with "; ", and the line reads "None" when
					// nothing remains, for example "Criteria: Region = West; Status = Open".
					var value = parameter.Value ?? queryString[parameter.Name];
					if (!string.IsNullOrEmpty(value)) {
						if (stringBuilder.Length > 0) {
							stringBuilder.Append("; ");
						}
						stringBuilder.Append((parameter.Label ?? parameter.Name) + " = " + value);
					}
				}
				if (stringBuilder.Length == 0) {
					stringBuilder.Append("None");
				}
				// In the header the criteria sit at a fixed y of 1.7, just above the header rule
				// at 2. In the footer they sit one band of 1.5 × PdfHeight above the page bottom,
				// shifted by yOffset.
				if (string.Equals(location, "Header", StringComparison.OrdinalIgnoreCase)) {
					y = 1.7m;
				} else {
					y = (decimal) (page.Dimensions.Body.Height / scale) - 1.5m * (decimal) (criteria.PdfHeight ?? 1) + yOffset;
				}
				// The band is 1.5 × PdfHeight tall across the full body width. Taller bands align
				// text to the top so wrapped lines start at the band's top, and single bands align
				// it to the bottom.
				WriteLabel(page, (criteria.Label ?? "Criteria") + ": " + stringBuilder.ToString(), 1, 0, y, (decimal) (page.Dimensions.Body.Width / scale), 1.5m * (decimal) (criteria.PdfHeight ?? 1), scale, "left", (criteria.PdfHeight ?? 1) > 1 ? "top" : "bottom", null, false, false);
			}

			private static void WriteDetail(ceTe.DynamicPDF.Page pdfPage, ReportColumn column, TableWriter.Page page, decimal pdfPageX, decimal pdfPageY, float reportScale) {
				// A detail cell is 1.5 tall. Its color comes from evaluating the column's color
				// expression against the current page row.
				WriteLabel(pdfPage, FormatValue(column.GetDataType(), page[column.Index], column.GetFormat()), 1, pdfPageX, pdfPageY, column.GetWidth(), 1.5m, reportScale, column.GetAlignment(), page.Evaluate<string>(column.GetColor()), column.GetBold() ?? false, column.GetItalic() ?? false);
			}

			private static void WriteGroupFooter(ceTe.DynamicPDF.Page page, GroupProperties group, int indent, decimal y, float scale) {
				// Group footers are 1.5 tall and group headers 2, both 100 wide and starting at x
				// = indent.
				WriteLabel(page, group.Cursor.Evaluate<string>(group.Footer.Text), 1, indent, y, 100, 1.5m, scale, "left", null, group.Footer.Bold ?? false, group.Footer.Italic ?? false);
			}

			private static void WriteGroupHeader(ceTe.DynamicPDF.Page page, GroupProperties group, int indent, decimal y, float scale) {
				WriteLabel(page, group.Cursor.Evaluate<string>(group.Header.Text), 1, indent, y, 100, 2, scale, "left", null, group.Header.Bold ?? false, group.Header.Italic ?? false);
			}

			private static void WriteLabel(ceTe.DynamicPDF.Page pdfPage, string text, decimal size, decimal x, decimal y, decimal width, decimal height, float scale, string alignmentX, string color, bool bold, bool italic) {
				// This overload always uses bottom vertical alignment.
				WriteLabel(pdfPage, text, size, x, y, width, height, scale, alignmentX, "bottom", color, bold, italic);
			}

			private static void WriteLabel(ceTe.DynamicPDF.Page pdfPage, string text, decimal size, decimal x, decimal y, decimal width, decimal height, float scale, string alignmentX, string alignmentY, string color, bool bold, bool italic) {
				// Blank or whitespace text draws nothing. Position, size and font size are all
				// multiplied by scale, so x = 2 at scale 10 lands at 20 on the page.
				if (string.IsNullOrWhiteSpace(text)) {
					return;
				}
				var label = new Label(text, (float) x * scale, (float) y * scale, (float) width * scale, (float) height * scale);
				// Helvetica is used throughout, with the face chosen from bold and italic.
				label.Font = (bold ? (italic ? FontFamily.Helvetica.BoldItalic : FontFamily.Helvetica.Bold) : (italic ? FontFamily.Helvetica.Italic : FontFamily.Helvetica.Regular));
				label.FontSize = (float) size * scale;
				if (color != null) {
					label.TextColor = ParseColor(color);
				}
				// Alignment names are matched case-insensitively. An unrecognised name leaves the
				// Label's own default alignment in place.
				if (string.Equals(alignmentY, "top", StringComparison.OrdinalIgnoreCase)) {
					label.VAlign = VAlign.Top;
				}
				if (string.Equals(alignmentY, "bottom", StringComparison.OrdinalIgnoreCase)) {
					label.VAlign = VAlign.Bottom;
				}
				if (string.Equals(alignmentY, "center", StringComparison.OrdinalIgnoreCase)) {
					label.VAlign = VAlign.Center;
				}
				if (string.Equals(alignmentX, "left", StringComparison.OrdinalIgnoreCase)) {
					label.Align = TextAlign.Left;
				}
				if (string.Equals(alignmentX, "right", StringComparison.OrdinalIgnoreCase)) {
					label.Align = TextAlign.Right;
				}
				if (string.Equals(alignmentX, "center", StringComparison.OrdinalIgnoreCase)) {
					label.Align = TextAlign.Center;
				}
				pdfPage.Elements.Add(label);
			}

			private static void WriteLine(ceTe.DynamicPDF.Page page, decimal x1, decimal y1, decimal x2, decimal y2, decimal size, float scale) {
				// The line width is scaled along with the coordinates.
				page.Elements.Add(new Line((float) x1 * scale, (float) y1 * scale, (float) x2 * scale, (float) y2 * scale, (float) size * scale));
			}

			private static void WritePageFooter(ceTe.DynamicPDF.Page page, CriteriaProperties criteria, NameValueCollection queryString, VersionProperties version, float scale, decimal criteriaHeight) {
				if (criteria != null) {
					// When the run stamp is also printed, the footer criteria are lifted 1.5 so
					// they sit on the line above the stamp.
					WriteCriteria(page, criteria, queryString, "Footer", scale, version != null && criteriaHeight > 0 ? -1.5m : 0);
				}
				if (version != null) {
					// The stamp always takes the last 1.5 of the page. It is right-aligned only
					// when no criteria space is reserved, because otherwise it shares the line
					// with the criteria text.
					WriteLabel(page, "Run: " + DateTime.Now.ToString("g") + (!string.IsNullOrEmpty(version.Label) ? "  " + version.Label : ""), 1, 0, (decimal) (page.Dimensions.Body.Height / scale) - 1.5m, (decimal) (page.Dimensions.Body.Width / scale), 1.5m, scale, criteriaHeight == 0 ? "right" : "left", null, false, false);
				}
				// The rule sits above the 1.5 stamp band and any reserved criteria height. For
				// example, a body 60 units high with criteriaHeight 1.5 puts the rule at y 57.
				WriteLine(page, 0, (decimal) (page.Dimensions.Body.Height / scale) - 1.5m - criteriaHeight, (decimal) (page.Dimensions.Body.Width / scale), (decimal) (page.Dimensions.Body.Height / scale) - 1.5m - criteriaHeight, 0.08m, scale);
			}

			private static void WritePageHeader(ceTe.DynamicPDF.Page pdfPage, string title, float reportScale, int pageNbr, int totalPages, decimal criteriaHeight) {
				// The bold title, at size 1.5 in a 1.75 band, and the right-aligned "Page n of m"
				// share the top line.
				WriteLabel(pdfPage, title, 1.5m, 0, 0, (decimal) (pdfPage.Dimensions.Body.Width / reportScale), 1.75m, reportScale, "left", null, true, false);
				WriteLabel(pdfPage, "Page " + pageNbr + " of " + totalPages, 1, 0, 0, (decimal) (pdfPage.Dimensions.Body.Width / reportScale), 1.5m, reportScale, "right", null, false, false);
				// This rule is 0.16 wide, twice the footer rule. It moves down by criteriaHeight
				// so that header criteria drawn from y 1.7 stay above it.
				WriteLine(pdfPage, 0, 2 + criteriaHeight, (decimal) (pdfPage.Dimensions.Body.Width / reportScale), 2 + criteriaHeight, 0.16m, reportScale);
			}
		}
	}
}
