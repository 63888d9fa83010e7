/*
 * Renders a layout row as a div that holds the row's style list, followed by either its own cell
 * content or a one-row table of its columns. A query pass counts the columns first, and no table
 * is written when there are none. The row's Height reaches the columns through $RowHeight in a
 * context scope.
 */
using System;
using System.Collections.Generic;

using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Layout
{
	[
		Template("Present.Layout/Row"),
		TemplateChildrenAttribute(typeof(IIteratedColumnProperties))
	]
	// -----------------------------------------------------------------------
	public class RowProperties : CellProperties, IIteratedRowProperties
	{
		[OptionalTemplateAttribute, Style("height")] public string Height;
		[OptionalTemplateAttribute, Style("margin-top")] public string MarginTop;
		[OptionalTemplateAttribute, Style("margin-bottom")] public string MarginBottom;
		
		// ---------------------------------------------------------------------
		public class Interpreter : TemplateInterpreter<RowProperties>
		{
			// -----------------------------------------------------------------
			public override RowProperties Execute
			(
				Template template,
				RowProperties row,
				ITemplateContext context
			)
			{
				_ = (HttpHtmlWriter)context["$HttpHtmlWriter"];
				HtmlWriter htmlWriter = (HtmlWriter)context["$HtmlWriter"];

				htmlWriter.DivBeg(row.AttributeList());

					if (row.HasContent)
						row.ExecuteContent(template, context);
					else
					{
						List<TemplateProperties> columns = new List<TemplateProperties>
						(
							ExecuteChildren
							(
								typeof(IIteratedColumnProperties),
								template,
								context,
								new QueryTemplateInterpreter()
							)
						);
						if (columns.Count > 0)
						{
							// cols is the counted column total; float is right only when
							// ContentAlign equals Right with case ignored, e.g. right or RIGHT.
							htmlWriter.TableBeg
							(
								"cols=?; table.$float=?",
								columns.Count,
								string.Equals(row.ContentAlign, "Right", StringComparison.OrdinalIgnoreCase) ? "right" : null
							);
								// The using disposes the scope even if a column throws; inside it,
								// each column reads $RowHeight for its div height.
								using (TemplateContextScope scope = context.BeginScope())
								{
									scope["$RowHeight"] = row.Height;
									ExecuteChildren(typeof(IIteratedColumnProperties), template, context);
								};
							htmlWriter.TableEnd();
						};
					};

				htmlWriter.DivEnd();

				return row;
			}
		}
	}
}
