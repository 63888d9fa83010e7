/*
 * Renders a layout column as a top-aligned table cell that contains a div. The div gets the
 * column's style list, plus a height read from $RowHeight, which the enclosing row's interpreter
 * sets in its scope. A column with its own content renders that; otherwise its row children run.
 */
using System.Collections.Generic;

using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Layout
{
	[
		Template("Present.Layout/Column"),
		TemplateChildrenAttribute(typeof(IIteratedRowProperties))
	]
	// -----------------------------------------------------------------------
	public class ColumnProperties : CellProperties, IIteratedColumnProperties
	{
		[OptionalTemplateAttribute, Style("width")] public string Width;
		[OptionalTemplateAttribute, Style("margin-left")] public string MarginLeft;
		[OptionalTemplateAttribute, Style("margin-right")] public string MarginRight;

		// ---------------------------------------------------------------------
		public class Interpreter : TemplateInterpreter<ColumnProperties>
		{
			// -----------------------------------------------------------------
			public override ColumnProperties Execute
			(
				Template template,
				ColumnProperties column,
				ITemplateContext context
			)
			{
				_ = (HttpHtmlWriter)context["$HttpHtmlWriter"];
				HtmlWriter htmlWriter = (HtmlWriter)context["$HtmlWriter"];

				htmlWriter.TableCellBeg("valign=top");
					string rowHeight = (string)context["$RowHeight"];
					// The row height goes first as div.$height and is left out when the row set no
					// Height.
					htmlWriter.DivBeg(column.AttributeList(new string[] { "height" }, rowHeight));
						if (column.HasContent)
							column.ExecuteContent(template, context);
						else
						{
							// A query pass runs the row children through QueryTemplateInterpreter
							// only to count them; the real pass runs only when at least one
							// exists.
							List<TemplateProperties> childrenRows = new List<TemplateProperties>
							(
								ExecuteChildren
								(
									typeof(IIteratedRowProperties),
									template,
									context,
									new QueryTemplateInterpreter()
								)
							);
							if (childrenRows.Count > 0)
								ExecuteChildren(typeof(IIteratedRowProperties), template, context);
						};
					htmlWriter.DivEnd();
				htmlWriter.TableCellEnd();

				return column;
			}
		}
	}
}
