/*
 * Renders report structures as HTML table markup written into an HttpHtmlWriter, supplying the
 * ReportWriter callbacks for report start and end, column titles, detail and aggregate rows, group
 * headers and footers, page breaks and the no-data message. It also renders layouts, which are
 * nested tables of labels, images and sub-reports. Cell contents come from script expressions
 * evaluated against a ReportContext or its Parameters. All markup passes through OpenTag, CloseTag
 * and Write. In XHTML mode, td, tr and img are closed explicitly and most links are left out;
 * otherwise the end tags of cells and rows are omitted. CSS class names grow hierarchically by
 * appending suffixes to reportClassName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dralenex.System;
using Dralenex.Compose.Layout;
using Dralenex.Compose.Report;
using Dralenex.Compose.Report.DataSet;
using ColumnProperties = Dralenex.Compose.Report.DataSet.ColumnProperties;

namespace Dralenex.Compose
{
	public class HtmlReportWriter : ReportWriter
	{
		private HttpHtmlWriter _Http;

		/// <summary>
		/// The browser capabilities are read once, here, to set _AdjacentSelector. When that flag
		/// is true, cells are written without their column-name class.
		/// </summary>
		public HtmlReportWriter(HttpHtmlWriter http, global::System.Web.HttpBrowserCapabilities browser)
		{
			_Http = http;
			CheckBrowser(browser, out _AdjacentSelector);
		}

		/// <summary>
		/// Runs the template at url with the current context and copies its generated markup
		/// straight into the output, without further encoding.
		/// </summary>
		public void WriteSubReport(string url, ITemplateContext context)
		{
			_Http.Write(TemplateInterpreter.ExecuteUrl<RootTemplateProperties>(url, context).Http);
		}

		/// <summary>
		/// The type check is exact, so only an object whose runtime type is exactly
		/// ReportProperties goes to WriteReport. Any other object, subclasses included, is cast to
		/// LayoutProperties, and that cast throws if the object is not one.
		/// </summary>
		public void WriteReportElement(ReportElementProperties reportElement, ReportContext context, string reportClassName)
		{
			if (reportElement.GetType() == typeof(ReportProperties)) WriteReport((ReportProperties)reportElement, context, reportClassName);
			else WriteLayout((LayoutProperties)reportElement, context, reportClassName);
		}

		/// <summary>
		/// Class names nest by position. For example, with reportClassName "rpt", row 0 gets
		/// "rpt-r0", its second column gets "rpt-r0-c1", and a report nested in that column gets
		/// "rpt-r0-c1-r". An optional evaluated Style is appended as an extra class.
		/// </summary>
		private void WriteLayout(LayoutProperties layout, ReportContext context, string reportClassName)
		{
			OpenTag("table", reportClassName + " " + (layout.Style == null ? null : ScriptInterpreter.Evaluate(layout.Style, context).AsString()), null, null, true);
			for (int r = 0; r < layout.Rows.Count; r++) WriteLayoutRow(layout.Rows[r], context, reportClassName + "-r" + r);
			CloseTag("table", true);
		}

		private void WriteLayoutRow(RowProperties row, ReportContext context, string reportClassName)
		{
			OpenTag("tr", reportClassName + " " + (row.Style == null ? null : ScriptInterpreter.Evaluate(row.Style, context).AsString()), null, null, true);
			for (int c = 0; c < row.Columns.Count; c++) WriteLayoutColumn(row.Columns[c], context, reportClassName + "-c" + c);
			// In plain HTML mode the row is left unclosed; the next row start or the table end
			// closes it implicitly.
			if (_Http.Xhtml) CloseTag("tr", false);
		}

		private void WriteLayoutColumn(Dralenex.Compose.Layout.ColumnProperties column, ReportContext context, string reportClassName)
		{
			// Each span attribute is emitted only when its expression is set, and each ends with
			// its own trailing space so the two can be joined. The evaluated values are
			// attribute-encoded because rawHtml is written verbatim.
			OpenTag
			(
				"td",
				 reportClassName + " " + (column.Style == null ? null : ScriptInterpreter.Evaluate(column.Style, context).AsString())
				,
				null, 
				(column.RowSpan == null ? "" : "rowspan=\"" + HttpUtility.HtmlAttributeEncode(ScriptInterpreter.Evaluate(column.RowSpan, context).AsString()) + "\" ") + 
				(column.ColumnSpan == null ? "" : "colspan=\"" + HttpUtility.HtmlAttributeEncode(ScriptInterpreter.Evaluate(column.ColumnSpan, context).AsString()) + "\" "),
				false
			);
			// The inner div carries the same class as the cell, so styles can target the content
			// separately from the td.
			OpenTag("div", reportClassName, null, null, false);
			// Report takes precedence over Url, so at most one of them is written. Label and Image
			// are independent of that choice and of each other, so one cell can show a nested
			// report, a label and an image together.
			if (column.Report != null) WriteReportElement(column.Report, context, reportClassName + "-r");
			else if (column.Url != null) WriteSubReport(ScriptInterpreter.Evaluate(column.Url, context).AsString(), context);
			if (column.Label != null) WriteLayoutLabel(column.Label, context, reportClassName + "-l");
			if (column.Image != null) WriteLayoutImage(column.Image, context, reportClassName + "-i");
			CloseTag("div", false);
			if (_Http.Xhtml) CloseTag("td", false);
		}

		private void WriteLayoutImage(ImageProperties image, ITemplateContext context, string reportClassName)
		{
			string link = null;
			// The link is only wrapped around the image in non-XHTML mode and only when it
			// evaluates to a non-empty string. The same test is repeated at the close, so the a
			// tags stay balanced.
			if (image.Link != null)
			{
				link = ScriptInterpreter.Evaluate(image.Link, context).AsString();
				if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", true);
			}
			// Url, Height and Width are evaluated unconditionally. The src path is passed through
			// Root.AppendPath before it is encoded.
			OpenTag("img", null, null, "src=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(ScriptInterpreter.Evaluate(image.Url, context).AsString())) + "\" height=\"" + HttpUtility.HtmlAttributeEncode(ScriptInterpreter.Evaluate(image.Height, context).AsString()) + "\" width=\"" + HttpUtility.HtmlAttributeEncode(ScriptInterpreter.Evaluate(image.Width, context).AsString()) + "\"", true);
			if (_Http.Xhtml) CloseTag("img", false);
			if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
		}

		private void WriteLayoutLabel(LabelProperties label, ITemplateContext context, string reportClassName)
		{
			string link = null;
			if (label.Link != null)
			{
				link = ScriptInterpreter.Evaluate(label.Link, context).AsString();
				if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", true);
			}
			// A label Style is written as the class of a wrapping div, not as a style attribute.
			if (label.Style != null) OpenTag("div", ScriptInterpreter.Evaluate(label.Style, context).AsString(), null, null, false);
			Write(ScriptInterpreter.Evaluate(label.Text, context).AsString());
			if (label.Style != null) CloseTag("div", false);
			if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
		}

		/// <summary>
		/// An aggregate row begins with one empty cell per indentation level. Cells for the
		/// collapsed groups follow, then one cell per entry in columnNames, so the row lines up
		/// with the column titles written by ColumnTitles.
		/// </summary>
		protected override void DetailAggregateRow(List<string> columnNames, List<Dictionary<string, ColumnProperties.EvaluatedColumnProperties>> columns, ReportContext context, string reportClassName, List<GroupProperties> collapsedGroups, int indentations)
		{
			OpenTag("tr", "d", null, null, true);
			Indent(indentations);
			foreach (GroupProperties group in collapsedGroups)
			{
				// A collapsed group without a Detail section takes a single cell. That cell holds
				// its header report, sub-report or linked header text.
				if (group.Detail == null)
				{
					// The "CollapsedGroup " class is emitted only when adjacent selectors are
					// unavailable, mirroring the column-name classes used elsewhere.
					OpenTag("td", (_AdjacentSelector ? null : "CollapsedGroup ") + (group.Header == null || group.Header.Style == null ? null : group.Header.Style.Execute<string>(context.Parameters)), null, null, false);
					if (group.Header != null)
					{
						if (group.Header.Report != null) WriteReportElement(group.Header.Report, context, reportClassName + "-h-d");
						else if (group.Header.Url != null) WriteSubReport(group.Header.Url.Execute<string>(context.Parameters), context);
						else
						{
							string link = null;
							if (group.Header.Link != null)
							{
								link = group.Header.Link.Execute<string>(context.Parameters);
								if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", false);
							}
							Write(group.Header.Text.Execute<string>(context.Parameters));
							if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
						}
					}
					if (_Http.Xhtml) CloseTag("td", false);
				}
				else
				{
					// Detail columns are evaluated in a child context whose GroupDetailParameters
					// wrap the group's detail columns over the outer parameters. Each detail
					// column produces one cell, and its class suffix "-gd" plus the column index
					// keeps nested reports distinct.
					ReportContext detailContext = new ReportContext(new GroupDetailParameters(group.Detail.Columns, context.Parameters), context);
					for (int c = 0; c < group.Detail.Columns.Count; c++)
					{
						ColumnProperties.EvaluatedColumnProperties column = group.Detail.Columns[c];
						OpenTag("td", (_AdjacentSelector ? null : column.Name + " ") + (column.Style == null ? null : column.Style.Execute<string>(detailContext.Parameters)), null, null, false);
						// A hidden column still emits its td, so the row keeps its cell count.
						// Only the content is suppressed.
						if (column.Visible == null || column.Visible.Execute<bool>(detailContext.Parameters))
						{
							if (column.Report != null) WriteReportElement(column.Report, detailContext, reportClassName + "-gd" + c);
							else if (column.Url != null) WriteSubReport(column.Url.Execute<string>(detailContext.Parameters), detailContext);
							else if (detailContext[column.Name] != null)
							{
								string link = null;
								if (column.Link != null)
								{
									link = column.Link.Execute<string>(detailContext.Parameters);
									if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", false);
								}
								if (column.Format == null) Write(detailContext[column.Name].ToString());
								else Write(string.Format("{0:" + column.Format.Execute<string>(detailContext.Parameters) + "}", detailContext[column.Name]));
								if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
							}
						}
						if (_Http.Xhtml) CloseTag("td", false);
					}
				}
			}
			foreach (string columnName in columnNames)
			{
				// The definition is taken from the first column dictionary that contains the name.
				// If no dictionary contains it, Find returns null and the indexer throws.
				ColumnProperties.EvaluatedColumnProperties column = columns.Find(dictionary => dictionary.ContainsKey(columnName))[columnName];
				OpenTag("td", (_AdjacentSelector ? null : column.Name + " ") + (column.Style == null ? null : column.Style.Execute<string>(context.Parameters)), null, null, false);
				if (column.Visible == null || column.Visible.Execute<bool>(context.Parameters))
				{
					if (column.Report != null) WriteReportElement(column.Report, context, reportClassName + "-d" + columnNames.IndexOf(columnName));
					else if (column.Url != null) WriteSubReport(column.Url.Execute<string>(context.Parameters), context);
					else
					{
						string link = null;
						if (column.Link != null)
						{
							link = column.Link.Execute<string>(context.Parameters);
							if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", false);
						}
						// When a Total with a Value expression exists, its decimal result replaces
						// the raw context value. A null value leaves the cell empty.
						object o = column.Total != null && column.Total.Value != null ? (object)column.Total.Value.Execute<decimal>(context.Parameters) : context[columnName];
						if (o != null)
						{
							if (column.Format == null) Write(o.ToString());
							else Write(string.Format("{0:" + column.Format.Execute<string>(context.Parameters) + "}", o));
						}
						if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
					}
				}
				if (_Http.Xhtml) CloseTag("td", false);
			}
			if (_Http.Xhtml) CloseTag("tr", false);
		}

		/// <summary>
		/// Writes one empty td per level. These empty cells shift nested rows right, so group
		/// hierarchy shows as cell offsets rather than padding.
		/// </summary>
		private void Indent(int indentations)
		{
			for (int d = 0; d < indentations; d++)
			{
				OpenTag("td", false);
				if (_Http.Xhtml) CloseTag("td", false);
			}
		}

		/// <summary>
		/// Headers are written from groupIndex downward. Indentation starts at the number of outer
		/// groups whose Indent is true or unset, and it grows by the same rule after each group,
		/// whether or not that group's header is shown.
		/// </summary>
		protected override void GroupHeaders(List<GroupProperties> groups, ReportContext context, int groupIndex, int colSpan, string reportClassName, bool collapseLastGroup, int detailIndentations)
		{
			int indentations = 0;
			for (int g = 0; g < groupIndex; g++) indentations += (groups[g].Indent ?? true) ? 1 : 0;
			// With collapseLastGroup set, the last two groups are skipped here, because those
			// groups are rendered as columns.
			for (int g = groupIndex; g < (collapseLastGroup ? groups.Count - 2 : groups.Count); g++)
			{
				if (groups[g].Header != null)
				{
					if (groups[g].Header.Visible == null || groups[g].Header.Visible.Execute<bool>(context.Parameters))
					{
						if (groups[g].Header.SpaceBefore != null)
						{
							OpenTag("tr", null, null, null, false);
							// Spacers are written as a separate row whose single cell height is
							// the evaluated value in ex units, for example 1.5 gives "height:
							// 1.5ex".
							OpenTag("td", null, "height: " + groups[g].Header.SpaceBefore.Execute<decimal>(context.Parameters) + "ex", null, false);
							if (_Http.Xhtml) CloseTag("td", false);
							if (_Http.Xhtml) CloseTag("tr", false);
						}
						// The innermost written header gets "report-header-1" and outer headers
						// get "report-header-2". Because of the collapse exclusion above, the
						// innermost index is Count-3 when collapsing and Count-1 otherwise.
						OpenTag("tr", "report-header-" + (g == (collapseLastGroup ? groups.Count - 3 : groups.Count - 1) ? "1" : "2"), null, null, true);
						Indent(indentations);
						// The header spans the data columns plus the indentation cells deeper
						// levels will use. For example, colSpan 5, detailIndentations 3 and
						// indentations 1 give colspan 7.
						OpenTag("td", (groups[g].Header.Style == null ? null : groups[g].Header.Style.Execute<string>(context.Parameters)), null, "colspan=\"" + (colSpan + (detailIndentations - indentations)) + "\"", false);
						if (groups[g].Header.Report != null) WriteReportElement(groups[g].Header.Report, context, reportClassName + "-h" + g);
						else if (groups[g].Header.Url != null) WriteSubReport(groups[g].Header.Url.Execute<string>(context.Parameters), context);
						else
						{
							string link = null;
							if (groups[g].Header.Link != null)
							{
								link = groups[g].Header.Link.Execute<string>(context.Parameters);
								if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", false);
							}
							Write(groups[g].Header.Text.Execute<string>(context.Parameters));
							if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
						}
						if (_Http.Xhtml) CloseTag("td", false);
						if (_Http.Xhtml) CloseTag("tr", false);
						if (groups[g].Header.SpaceAfter != null)
						{
							OpenTag("tr", null, null, null, false);
							OpenTag("td", null, "height: " + groups[g].Header.SpaceAfter.Execute<decimal>(context.Parameters) + "ex", null, false);
							if (_Http.Xhtml) CloseTag("td", false);
							if (_Http.Xhtml) CloseTag("tr", false);
						}
					}
				}
				indentations += (groups[g].Indent ?? true) ? 1 : 0;
			}
		}

		/// <summary>
		/// Footers are written from the innermost group outward to groupIndex, the reverse of
		/// header order. The starting group skips the two collapsed groups when
		/// collapseGroupColumnCount is non-zero, and otherwise skips one group when aggregate is
		/// set.
		/// </summary>
		protected override void GroupFooters(List<string> columnNames, List<Dictionary<string, ColumnProperties.EvaluatedColumnProperties>> columns, List<GroupProperties> groups, ReportContext context, Dictionary<string, decimal>[] totals, int groupIndex, string reportClassName, int collapseGroupColumnCount, int detailIndentations, bool aggregate)
		{
			int indentations = detailIndentations;
			bool hasCollapsedGroup = collapseGroupColumnCount != 0;
			for (int g = groups.Count - (hasCollapsedGroup ? 3 : aggregate ? 2 : 1); g >= groupIndex; g--)
			{
				// Indentation is decremented before this footer is drawn, so each footer sits at
				// the same offset as its group's header.
				indentations -= (groups[g].Indent ?? true) ? 1 : 0;
				if (groups[g].Footer != null)
				{
					if (groups[g].Footer.Visible == null || groups[g].Footer.Visible.Execute<bool>(context.Parameters))
					{
						if (groups[g].Footer.SpaceBefore != null)
						{
							OpenTag("tr", null, null, null, false);
							OpenTag("td", null, "height: " + groups[g].Footer.SpaceBefore.Execute<decimal>(context.Parameters) + "ex", null, false);
							if (_Http.Xhtml) CloseTag("td", false);
							if (_Http.Xhtml) CloseTag("tr", false);
						}
						OpenTag("tr", "f", null, null, true);
						Indent(indentations);
						int totalColumn = -1;
						// The footer text spans the columns before the first column with a Total.
						// For example, with columns A, B and C where only C totals, totalColumn is
						// 2: the footer spans A and B, and C's total follows in the same row. With
						// collapsed groups, the collapsed column count is used as that span
						// instead.
						if (!hasCollapsedGroup)
						{
							// Look for the first totalling column.
							foreach (string columnName in columnNames)
							{
								for (int i = 0; i < columns.Count; i++)
								{
									if (columns[i].ContainsKey(columnName) && columns[i][columnName].Total != null)
									{
										totalColumn = columnNames.IndexOf(columnName);
										break;
									}
								}
								if (totalColumn != -1) break;
							}
						}
						else totalColumn = collapseGroupColumnCount;
						// The footer context layers the group's running totals (totals[g]) under a
						// TotalParameters keyed by the group name. Totals and footer expressions
						// therefore see this group's sums.
						ReportContext groupContext = new ReportContext(new TotalParameters(groups[g].Name, new GroupFooterParameters(totals[g], context.Parameters)), context);
						// With no total column (-1), the footer spans every column and defaults to
						// left alignment. Otherwise it defaults to right alignment, next to the
						// totals. The innermost group uses style index 1 and outer groups use 2.
						GroupFooter(groups[g], groupContext, (totalColumn > 0 ? totalColumn : columnNames.Count) + (detailIndentations - indentations), g == groups.Count - 1 ? 1 : 2, reportClassName + "-f" + g, totalColumn == -1);
						// When the very first column totals, no space remains beside the footer
						// text. The text row is closed, and the totals start a new row indented to
						// detail depth.
						if (totalColumn == 0)
						{
							if (_Http.Xhtml) CloseTag("tr", false);
							OpenTag("tr", "f", null, null, true);
							Indent(detailIndentations);
						}
						if (totalColumn != -1)
						{
							// With collapsed groups, the loop starts at column 0. The totals row
							// then covers every entry of columnNames after the collapsed-column
							// span.
							for (int column = totalColumn - (hasCollapsedGroup ? collapseGroupColumnCount : 0); column < columnNames.Count; column++)
							{
								bool hasTotalColumn = false;
								for (int i = 0; i < columns.Count; i++)
								{
									if (columns[i].ContainsKey(columnNames[column]) && columns[i][columnNames[column]].Total != null)
									{
										OpenTag("td", _AdjacentSelector ? null : columnNames[column], null, null, false);
										if (columns[i][columnNames[column]].Total.Visible == null || columns[i][columnNames[column]].Total.Visible.Execute<bool>(groupContext.Parameters))
										{
											// The class comes from the column's Total.Style first,
											// then from the footer's TotalStyle. If neither is
											// set, it defaults to "report-total-2" for the
											// outermost group (g is 0) and "report-total-1" for
											// the others.
											OpenTag("div", columns[i][columnNames[column]].Total.Style == null ? groups[g].Footer.TotalStyle == null ? "report-total-" + (g == 0 ? "2" : "1") : groups[g].Footer.TotalStyle.Execute<string>(groupContext.Parameters) : columns[i][columnNames[column]].Total.Style.Execute<string>(groupContext.Parameters), null, null, false);
											if (columns[i][columnNames[column]].Total.Report != null) WriteReportElement(columns[i][columnNames[column]].Total.Report, groupContext, reportClassName + "-t" + columnNames.IndexOf(columnNames[column]));
											else if (columns[i][columnNames[column]].Total.Url != null) WriteSubReport(columns[i][columnNames[column]].Total.Url.Execute<string>(groupContext.Parameters), groupContext);
											else
											{
												string link = null;
												if (columns[i][columnNames[column]].Total.Link != null)
												{
													link = columns[i][columnNames[column]].Total.Link.Execute<string>(groupContext.Parameters);
													if (link != null && link != "") OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", false);
												}
												// Without a Format, the Total.Value expression is
												// evaluated as a string. With a Format, it is
												// evaluated as a decimal so numeric format strings
												// apply. In both cases the group context's value for
												// the column is the fallback.
												if (columns[i][columnNames[column]].Format == null) Write(columns[i][columnNames[column]].Total.Value == null ? groupContext[columnNames[column]].ToString() : columns[i][columnNames[column]].Total.Value.Execute<string>(groupContext.Parameters));
												else Write(string.Format("{0:" + columns[i][columnNames[column]].Format.Execute<string>(groupContext.Parameters) + "}", columns[i][columnNames[column]].Total.Value == null ? (object)groupContext[columnNames[column]] : (object)columns[i][columnNames[column]].Total.Value.Execute<decimal>(groupContext.Parameters)));
												if (link != null && link != "") CloseTag("a", false);
											}
											CloseTag("div", false);
										}
										if (_Http.Xhtml) CloseTag("td", false);
										hasTotalColumn = true;
										break;
									}
								}
								// Columns without a total still get an empty cell, which keeps
								// later totals under their own columns.
								if (!hasTotalColumn)
								{
									OpenTag("td", null, null, null, false);
									if (_Http.Xhtml) CloseTag("td", false);
								}
							}
						}
						if (_Http.Xhtml) CloseTag("tr", false);
						if (groups[g].Footer.SpaceAfter != null)
						{
							OpenTag("tr", null, null, null, false);
							OpenTag("td", null, "height: " + groups[g].Footer.SpaceAfter.Execute<decimal>(context.Parameters) + "ex", null, false);
							if (_Http.Xhtml) CloseTag("td", false);
							if (_Http.Xhtml) CloseTag("tr", false);
						}
					}
				}
			}
		}

		private void GroupFooter(GroupProperties group, ReportContext context, int colSpan, int styleIndex, string reportClassName, bool fullWidth)
		{
			// Alignment and colspan go through rawHtml. The alignment is attribute-encoded, and
			// colSpan is an integer.
			OpenTag("td", group.Footer.Style == null ? ("report-footer-" + styleIndex) : group.Footer.Style.Execute<string>(context.Parameters), null, "align=\"" + HttpUtility.HtmlAttributeEncode(group.Footer.Alignment == null ? (fullWidth ? "left" : "right") : group.Footer.Alignment.Execute<string>(context.Parameters)) + "\" colspan=\"" + colSpan + "\"", false);
			if (group.Footer.Report != null) WriteReportElement(group.Footer.Report, context, reportClassName);
			else if (group.Footer.Url != null) WriteSubReport(group.Footer.Url.Execute<string>(context.Parameters), context);
			else
			{
				string link = null;
				if (group.Footer.Link != null)
				{
					link = group.Footer.Link.Execute<string>(context.Parameters);
					if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", false);
				}
				Write(group.Footer.Text.Execute<string>(context.Parameters));
				if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
			}
			if (_Http.Xhtml) CloseTag("td", false);
		}

		private void OpenTag(string name, bool newLine)
		{
			OpenTag(name, null, null, null, newLine);
		}

		/// <summary>
		/// The class is trimmed and dropped when empty, so concatenations such as "rpt " plus a
		/// null style yield class="rpt", and "" produces no attribute. Class and style are
		/// attribute-encoded, but rawHtml is appended as-is, so callers must encode any values it
		/// contains.
		/// </summary>
		private void OpenTag(string name, string styleClass, string style, string rawHtml, bool newLine)
		{
			_Http.Write("<" + name);
			if (styleClass != null)
			{
				styleClass = styleClass.Trim();
				if (styleClass != "") _Http.Write(" class=\"" + HttpUtility.HtmlAttributeEncode(styleClass) + "\"");
			}
			if (style != null) _Http.Write(" style=\"" + HttpUtility.HtmlAttributeEncode(style) + "\"");
			if (rawHtml != null) _Http.Write(" " + rawHtml);
			_Http.Write(">");
		}

		private void CloseTag(string name, bool newLine)
		{
			_Http.Write("</" + name + ">");
		}

		protected override void ReportBeg(string reportClassName)
		{
			OpenTag("table", reportClassName, null, null, true);
		}

		protected override void ReportEnd()
		{
			CloseTag("table", true);
		}

		/// <summary>
		/// Null writes nothing. Text is HTML-encoded first and then each "|" becomes a line break,
		/// so "a|b" becomes "a&lt;br&gt;b", or "a&lt;br /&gt;b" in XHTML mode.
		/// </summary>
		private void Write(string s)
		{
			if (s != null) _Http.Write(HttpUtility.HtmlEncode(s).Replace("|", "<br" + (_Http.Xhtml ? " /" : "") + ">"));
		}

		protected override void PageBreak(List<GroupProperties> groups, int pageBreakGroup, List<string> columnNames, List<Dictionary<string, ColumnProperties.EvaluatedColumnProperties>> columns, ReportContext groupContext, ReportContext context, string reportClassName, List<GroupProperties> collapsedGroups, int detailIndentations, int logicalPageNbr)
		{
			// Titles are repeated only from the second logical page onward, inside a row whose
			// cell has class "p". The first page's titles are not written here.
			if (logicalPageNbr > 1)
			{
				OpenTag("tr", false);
				OpenTag("td", "p", null, null, false);
				ColumnTitles(columnNames, columns, groupContext, context, reportClassName, collapsedGroups, detailIndentations);
				if (_Http.Xhtml) CloseTag("td", false);
				if (_Http.Xhtml) CloseTag("tr", false);
			}
		}

		protected override void ColumnTitles(List<string> columnNames, List<Dictionary<string, ColumnProperties.EvaluatedColumnProperties>> columns, ITemplateContext groupContext, ReportContext context, string reportClassName, List<GroupProperties> collapsedGroups, int indentations)
		{
			OpenTag("tr", "c", null, null, true);
			Indent(indentations);
			foreach (GroupProperties group in collapsedGroups)
			{
				if (group.Detail == null)
				{
					// With adjacent selectors available, the class becomes "t " and trims to "t".
					// Otherwise it becomes "t CollapsedGroup".
					OpenTag("td", "t " + (_AdjacentSelector ? null : "CollapsedGroup"), null, null, false);
					OpenTag("div", false);
					// The group Title is used when present; otherwise the group Name stands in.
					Write(group.Title ?? group.Name);
					CloseTag("div", false);
					if (_Http.Xhtml) CloseTag("td", false);
				}
				else
				{
					for (int c = 0; c < group.Detail.Columns.Count; c++)
					{
						ColumnProperties.EvaluatedColumnProperties column = group.Detail.Columns[c];
						if (column.Title != null) ColumnTitle(column, context, reportClassName + "-gc" + c);
						else
						{
							// A detail column without a title still gets a cell holding an empty
							// "s" div, so the titles stay aligned with the data cells.
							OpenTag("td", _AdjacentSelector ? null : column.Name, null, null, false);
							OpenTag("div", "s", null, null, false);
							CloseTag("div", false);
							if (_Http.Xhtml) CloseTag("td", false);
						}
					}
				}
			}
			// The title comes from the first column dictionary that defines one. The placeholder
			// cell is written only after the last dictionary has been checked without a title.
			// With an empty columns list, nothing is written for that name.
			foreach (string columnName in columnNames)
				for (int i = 0; i < columns.Count; i++)
					if (columns[i].ContainsKey(columnName) && columns[i][columnName].Title != null)
					{
						ColumnTitle(columns[i][columnName], context, reportClassName + "-c" + columnNames.IndexOf(columnName));
						break;
					}
					else if (i == columns.Count - 1)
					{
						OpenTag("td", _AdjacentSelector ? null : columnName, null, null, false);
						OpenTag("div", "s", null, null, false);
						CloseTag("div", false);
						if (_Http.Xhtml) CloseTag("td", false);
					}
			if (_Http.Xhtml) CloseTag("tr", false);
		}

		private void ColumnTitle(ColumnProperties.EvaluatedColumnProperties column, ReportContext context, string reportClassName)
		{
			OpenTag("td", "t " + (_AdjacentSelector ? null : column.Name), null, null, false);
			// Title.Style is used directly as the div's class string rather than being evaluated
			// as an expression.
			OpenTag("div", column.Title.Style, null, null, false);
			if (column.Title.Report != null) WriteReportElement(column.Title.Report, context, reportClassName);
			else if (column.Title.Url != null) WriteSubReport(column.Title.Url.Execute<string>(context.Parameters), context);
			else
			{
				string link = null;
				if (column.Title.Link != null)
				{
					link = column.Title.Link.Execute<string>(context.Parameters);
					if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", false);
				}
				Write(column.Title.Text.Execute<string>(context.Parameters));
				if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
			}
			CloseTag("div", false);
			if (_Http.Xhtml) CloseTag("td", false);
		}

		/// <summary>
		/// A detail row covers one data set. Names missing from this set's dictionary get an empty
		/// cell, so rows from different data sets keep the same column positions.
		/// </summary>
		protected override void DetailRow(List<string> columnNames, Dictionary<string, ColumnProperties.EvaluatedColumnProperties> columns, DataCursor cursor, ReportContext context, int currentDataSet, string reportClassName, List<GroupProperties> collapsedGroups, int indentations)
		{
			OpenTag("tr", "d", null, null, true);
			Indent(indentations);
			foreach (string columnName in columnNames)
			{
				if (columns.ContainsKey(columnName))
				{
					OpenTag("td", (_AdjacentSelector ? null : columnName + " ") + (columns[columnName].Style == null ? null : columns[columnName].Style.Execute<string>(context.Parameters)), null, null, false);
					if (columns[columnName].Visible == null || columns[columnName].Visible.Execute<bool>(context.Parameters))
					{
						// The class suffix includes currentDataSet, so nested reports in the same
						// column of different data sets get distinct names.
						if (columns[columnName].Report != null) WriteReportElement(columns[columnName].Report, context, reportClassName + "-d" + columnNames.IndexOf(columnName) + "-" + currentDataSet);
						else if (columns[columnName].Url != null) WriteSubReport(columns[columnName].Url.Execute<string>(context.Parameters), context);
						else if (context[columnName] != null)
						{
							string link = null;
							if (columns[columnName].Link != null)
							{
								link = columns[columnName].Link.Execute<string>(context.Parameters);
								if (link != null && link != "" && !_Http.Xhtml) OpenTag("a", null, null, "href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(link)) + "\"", false);
							}
							if (columns[columnName].Format == null) Write(context[columnName].ToString());
							else Write(string.Format("{0:" + columns[columnName].Format.Execute<string>(context.Parameters) + "}", context[columnName]));
							if (link != null && link != "" && !_Http.Xhtml) CloseTag("a", false);
						}
					}
					if (_Http.Xhtml) CloseTag("td", false);
				}
				else
				{
					OpenTag("td", false);
					if (_Http.Xhtml) CloseTag("td", false);
				}
			}
			if (_Http.Xhtml) CloseTag("tr", false);
		}

		protected override void NoDataMessage(string noDataMessage, int colSpan)
		{
			OpenTag("tr", "d", null, null, true);
			// The empty class string is trimmed and dropped, leaving only the inline style and a
			// colspan across all columns.
			OpenTag("td", "", "text-align: left; vertical-align: bottom; height: 4ex;", "colspan=\"" + colSpan + "\"", true);
			Write(noDataMessage);
			if (_Http.Xhtml) CloseTag("td", false);
			if (_Http.Xhtml) CloseTag("tr", false);
		}
	}
}
