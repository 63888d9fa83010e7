/*
 * Defines a table column inside a data set, read from a template. It mirrors the table column's
 * data, sort and format settings, and its only predefined link kind is Filter. When Link is empty
 * and PredefinedLink names Filter, ignoring case, Initialize builds a closure that reloads the
 * current page filtered on this column's Name and adds a hint to the tooltip. Any other
 * PredefinedLink value leaves Link unset. The nested Interpreter runs the title child while
 * $ColumnName is bound and runs the total child after that scope closes, but unlike the table
 * column it does not fill a Columns list.
 */
using System;
using System.Collections.Generic;
using Dralenex.Compose.RS.Report.Column;
using Dralenex.System;

namespace Dralenex.Compose.RS.Report.DataSet {
    [Template("Compose.Table.DataSet/Column")]
    [TemplateChildren(new[] { typeof(TitleProperties), typeof(TotalProperties) })]
    public class ColumnProperties : TemplateProperties {
        [RequiredTemplateAttribute] public string Name;
        [OptionalTemplateAttribute] public string SourceName;
        [OptionalTemplateAttribute] public string Type;
        [OptionalTemplateAttribute] public int? Order;
        [OptionalTemplateAttribute] public bool? Sort;
        [OptionalTemplateAttribute] public bool? SortDescending;
        [OptionalTemplateAttribute] public int? SortOrder;
        [OptionalTemplateAttribute] public ScriptClosure Value;
        [OptionalTemplateAttribute] public ScriptClosure Values;
        [OptionalTemplateAttribute] public ScriptClosure AggregateValue;
        [OptionalTemplateAttribute] public decimal Width;
        [OptionalTemplateAttribute] public bool Fixed;
        [OptionalTemplateAttribute] public bool? Display;
        [OptionalTemplateAttribute] public string Alignment;
        [OptionalTemplateAttribute] public bool? Bold;
        [OptionalTemplateAttribute] public ScriptClosure Color;
        [OptionalTemplateAttribute] public bool? Italic;
        [OptionalTemplateAttribute] public ScriptClosure Link;
        [OptionalTemplateAttribute] public string Tooltip;
        [OptionalTemplateAttribute] public string PredefinedLink;
        [OptionalTemplateAttribute] public List<ScriptValue> PredefinedLinkParameters;
        [OptionalTemplateAttribute] public List<string> PredefinedLinkQueryString;
        [OptionalTemplateAttribute] public string Format;
        [OptionalTemplateAttribute] public string ExcelFormat;
        [OptionalTemplateAttribute] public string NumberFormat;
        [OptionalTemplateAttribute] public int? DecimalPlaces;
        [OptionalTemplateAttribute] public bool? Defer;
        [OptionalTemplateAttribute] public string Chart;
        public TitleProperties Title;
        public TotalProperties Total;

        public override void Initialize(Template template, ITemplateContext context) {
            base.Initialize(template, context);
            // Both conditions are needed because an explicit Link wins, and the string comparison
            // would fail on a null PredefinedLink.
            if (Link == null && PredefinedLink != null && PredefinedLink.Equals("Filter", StringComparison.OrdinalIgnoreCase)) {
                Link = new ScriptClosure("{Url.Build(Url.This, '" + Name + "', String.EscapeFilter(\"" + Name + "\"))}", context);
                // Trim drops the leading space when no tooltip was set.
                Tooltip = ((Tooltip ?? "") + " (Click to Filter)").Trim();
            }
        }
        public sealed class Interpreter : TemplateInterpreter<ColumnProperties> {
            /// <summary>
            /// $ColumnName is visible to the title's template only, and the total is executed
            /// outside that scope.
            /// </summary>
            public override ColumnProperties Execute(Template template, ColumnProperties column, ITemplateContext context) {
                using (var scope = context.BeginScope()) {
                    scope["$ColumnName", true] = column.Name;
                    column.Title = ExecuteChild<TitleProperties>(template, context);
                }
                column.Total = ExecuteChild<TotalProperties>(template, context);
                return column;
            }
        }
    }
}
