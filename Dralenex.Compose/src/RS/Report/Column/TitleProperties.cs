/*
 * Holds the optional attributes of a column title template. The nested interpreter fills in a link
 * only when no explicit Link is set and PredefinedLink names Sort, Aggregate or AggregateSort. In
 * that case it builds script source around the current column name, read from the context key
 * "$ColumnName", and evaluates it against the same context. The result becomes the Link, and a
 * click hint is appended to the Tooltip. Any other PredefinedLink value leaves both fields
 * untouched.
 */
using System;
using System.Collections.Generic;
using Dralenex.Compose.RS.Report;
using Dralenex.System;

namespace Dralenex.Compose.RS.Report.Column
{
	[Template("Compose.Table.Column/Title")]
	public class TitleProperties : TemplateProperties
	{
		[OptionalTemplateAttribute]
		public string Text;
		[OptionalTemplateAttribute]
		public bool? AutoText;
		[OptionalTemplateAttribute]
		public string Alignment;
		[OptionalTemplateAttribute]
		public bool? AutoAlignment;
		[OptionalTemplateAttribute]
		public bool? Bold;
		[OptionalTemplateAttribute]
		public string Color;
		[OptionalTemplateAttribute]
		public bool? Italic;
		[OptionalTemplateAttribute]
		public string Link;
		[OptionalTemplateAttribute]
		public string Tooltip;
		[OptionalTemplateAttribute]
		public string PredefinedLink;
		[OptionalTemplateAttribute]
		public List<ScriptValue> PredefinedLinkParameters;
		[OptionalTemplateAttribute]
		public List<string> PredefinedLinkQueryString;

		sealed public class Interpreter : TemplateInterpreter<TitleProperties>
		{
			public override TitleProperties Execute(Template template, TitleProperties title, ITemplateContext context)
			{
				// An explicit Link always wins, so PredefinedLink and its parameters are ignored
				// whenever Link is set.
				if (title.Link == null && title.PredefinedLink != null)
				{
					// Turns the column name into a quoted script literal, doubling embedded
					// quotes, so a column named O'Brien becomes 'O''Brien' and cannot end the
					// literal early.
					string columnName = "'" + ((string) context["$ColumnName", true]).Replace("'", "''") + "'";
					// Only a parameter that reads as "Descending", in any case, selects the
					// descending direction for the first click; a null string becomes "" and so
					// means ascending.
					bool descending = (new ScriptValue(title.PredefinedLinkParameters).AsString() ?? "").Equals("Descending", StringComparison.OrdinalIgnoreCase);

					if (title.PredefinedLink.Equals("Sort", StringComparison.OrdinalIgnoreCase))
					{
						// The third value is a conditional for SortDescending. When the column is
						// already sorted and marked descending, it yields null. When the column is
						// sorted without a descending mark, it yields the column. For any other
						// column, it yields the default chosen above. Repeated clicks on one
						// column therefore alternate its direction.
						title.Link = ScriptInterpreter.Evaluate("{Url.Build(Url.This, {'Sort', 'SortDescending'}, " + columnName + ", {null when Sort = " + columnName + " and SortDescending = " + columnName + ", " + columnName + " when Sort = " + columnName + " and SortDescending = null, " + (descending ? columnName : "null") + " when Sort != " + columnName + "})}", context).AsString();
						// Trim drops the leading space when Tooltip was null, giving "(Click to
						// Sort)" rather than " (Click to Sort)".
						title.Tooltip = ((title.Tooltip ?? "") + " (Click to Sort)").Trim();
					}
					else if (title.PredefinedLink.Equals("Aggregate", StringComparison.OrdinalIgnoreCase))
					{
						// Sets Aggregate to this column and passes null for AggregateSort and
						// AggregateSortDescending.
						title.Link = ScriptInterpreter.Evaluate("{Url.Build(Url.This, {'Aggregate', 'AggregateSort', 'AggregateSortDescending'}, " + columnName + ", null, null)}", context).AsString();
						title.Tooltip = ((title.Tooltip ?? "") + " (Click to Aggregate)").Trim();
					}
					else if (title.PredefinedLink.Equals("AggregateSort", StringComparison.OrdinalIgnoreCase))
					{
						// Uses the same toggle as Sort, but on the AggregateSort and
						// AggregateSortDescending keys.
						title.Link = ScriptInterpreter.Evaluate("{Url.Build(Url.This, {'AggregateSort', 'AggregateSortDescending'}, " + columnName + ", {null when AggregateSort = " + columnName + " and AggregateSortDescending = " + columnName + ", " + columnName + " when AggregateSort = " + columnName + " and AggregateSortDescending = null, " + (descending ? columnName : "null") + " when AggregateSort != " + columnName + "})}", context).AsString();
						title.Tooltip = ((title.Tooltip ?? "") + " (Click to Sort)").Trim();
					}
				}

				return title;
			}
		}
	}
}
