/*
 * Describes one table column read from a template, covering its data, sorting, formatting and link
 * settings, and holds the child title and total it produces. Initialize runs after the attribute
 * values are set. When no explicit Link is given, it turns a PredefinedLink of Drilldown, Search
 * or Filter into a generated script closure and appends a hint to the tooltip. The nested
 * Interpreter then runs the title child inside a scope that binds the column name, and runs the
 * total child after that scope closes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dralenex.Compose.RS.Report.Column;
using Dralenex.System;

namespace Dralenex.Compose.RS.Report {
    [Template("Compose.Table/Column")]
    [TemplateChildren(new[] { typeof(TitleProperties), typeof(TotalProperties) })]
    public class ColumnProperties : ColumnElementProperties {
        [RequiredTemplateAttribute] public String Name;
        [OptionalTemplateAttribute] public String Type;
        [OptionalTemplateAttribute] public int? Order;
        [OptionalTemplateAttribute] public bool? Sort;
        [OptionalTemplateAttribute] public bool? SortDescending;
        [OptionalTemplateAttribute] public int? SortOrder;
        [OptionalTemplateAttribute] public ScriptClosure Value;
        [OptionalTemplateAttribute] public ScriptClosure Values;
        [OptionalTemplateAttribute] public ScriptClosure AggregateValue;
        [OptionalTemplateAttribute] public bool RunningBalance;
        [OptionalTemplateAttribute] public decimal Width;
        [OptionalTemplateAttribute] public bool Fixed;
        [OptionalTemplateAttribute] public bool? Display;
        [OptionalTemplateAttribute] public String Alignment;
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
        public TitleProperties Title = null;
        public TotalProperties Total;

        public override void Initialize(Template template, ITemplateContext context) {
            base.Initialize(template, context);
            // An explicit Link always takes precedence, and a PredefinedLink name that matches
            // none of the three cases leaves Link null.
            if (Link == null && PredefinedLink != null) {
                if (PredefinedLinkParameters == null) PredefinedLinkParameters = new List<ScriptValue>();
                if (PredefinedLinkQueryString == null) PredefinedLinkQueryString = new List<string>();
                // With neither list given, the column's own Name becomes the single parameter, so
                // a bare PredefinedLink refers to this column.
                if (PredefinedLinkParameters.Count == 0 && PredefinedLinkQueryString.Count == 0) PredefinedLinkParameters.Add(Name);
                // Drilldown builds two script fragments: a list of quoted ids to pass after the
                // fixed 'Aggregate' and 'Display' keys, and a matching list of filter values. For
                // example, the default parameter "Region" yields ids 'Region' and the value
                // String.EscapeFilter("Region").
                if (PredefinedLink.Equals("Drilldown", StringComparison.OrdinalIgnoreCase)) {
                    var aggregateIds = new StringBuilder();
                    for (int aggregateIndex = 0; aggregateIndex < PredefinedLinkParameters.Count; aggregateIndex++) {
                        if (!PredefinedLinkParameters[aggregateIndex].IsNull) {
                            if (aggregateIds.Length > 1) aggregateIds.Append(", ");
                            // Single quotes are doubled so that the value stays inside a
                            // single-quoted script literal.
                            aggregateIds.Append("'" + (PredefinedLinkParameters[aggregateIndex].AsString() ?? "").Replace("'", "''") + "'");
                        }
                    }
                    var queryString = new StringBuilder();
                    for (int queryStringIndex = 0; queryStringIndex < PredefinedLinkParameters.Count; queryStringIndex++) {
                        if (!PredefinedLinkParameters[queryStringIndex].IsNull) {
                            // The same parameters are walked again so that each id gets a filter
                            // value in the same position. Null entries are skipped in both passes,
                            // which keeps the two lists aligned.
                            var name = PredefinedLinkParameters[queryStringIndex].AsString() ?? "";
                            if (queryString.Length > 0) queryString.Append(", ");
                            // When the context holds a Script under this name, the value becomes a
                            // conditional script expression that compares the column value against
                            // that Script's quoted form.
                            if (context.IsValueDefined(name) && ((IScriptContext)context)[name] is Script) {
                                queryString.Append(
                                    "{String.EscapeFilter(\"" + name.Replace("\"", "\"\"") + "\") when %\"" + name.Replace("\"", "\"\"") + "\" != " + 
                                        ((Script)((IScriptContext)context)[name]).Quote(true) + ", else String.EscapeFilter(\"" + name.Replace("\"", "\"\"") + "\")}");
                            } else {
                                queryString.Append("String.EscapeFilter(\"" + name.Replace("\"", "\"\"") + "\")");
                            }
                        }
                    }
                    // The query-string list is read as key/value pairs, stepping by two. A pair
                    // with an empty key is skipped entirely. A trailing key with no value gets the
                    // literal null, which keeps the id and value lists the same length.
                    for (int queryStringIndex = 0; queryStringIndex < PredefinedLinkQueryString.Count; queryStringIndex+=2) {
                        if (!String.IsNullOrEmpty(PredefinedLinkQueryString[queryStringIndex])) {
                            if (aggregateIds.Length > 1) aggregateIds.Append(", ");
                            aggregateIds.Append("'" + (PredefinedLinkQueryString[queryStringIndex] ?? "").Replace("'", "''") + "'");
                            if (queryStringIndex < PredefinedLinkQueryString.Count - 1) {
                                if (queryString.Length > 0) queryString.Append(", ");
                                queryString.Append("String.EscapeFilter('" + (PredefinedLinkQueryString[queryStringIndex + 1] ?? "").Replace("'", "''") + "')");
                            } else {
                                if (queryString.Length > 0) queryString.Append(", ");
                                queryString.Append("null");
                            }
                        }
                    }
                    // The generated script rebuilds the current URL, so the link reopens this
                    // report with the drill-down ids and filter values added.
                    Link = new ScriptClosure("{Url.Build(Url.This, {'Aggregate', 'Display', " + aggregateIds + "}, null, null, " + queryString + ")}", context);
                    // Trim removes the leading space that is left when there was no tooltip.
                    Tooltip = ((Tooltip ?? "") + " (Click to Drill-down)").Trim();
                } else if (PredefinedLink.Equals("Search", StringComparison.OrdinalIgnoreCase)) {
                    var queryString = new StringBuilder();
                    // Search joins the non-null parameters into one space-separated string
                    // expression that is used as the search query.
                    for (int queryStringIndex = 0; queryStringIndex < PredefinedLinkParameters.Count; queryStringIndex++) {
                        if (!PredefinedLinkParameters[queryStringIndex].IsNull) {
                            if (queryString.Length > 0) queryString.Append(", ' ', ");
                            queryString.Append("\"" + (PredefinedLinkParameters[queryStringIndex].AsString() ?? "").Replace("\"", "\"\"") + "\"");
                        }
                    }
                    Link = new ScriptClosure("{Url.Build('http://www.google.com/search', 'q', {" + queryString + "} as String)}", context);
                    Tooltip = ((Tooltip ?? "") + " (Click to Google)").Trim();
                } else if (PredefinedLink.Equals("Filter", StringComparison.OrdinalIgnoreCase)) {
                    // Filter links back to the current page, using the column Name as the key and
                    // its escaped value as the filter.
                    Link = new ScriptClosure("{Url.Build(Url.This, '" + Name + "', String.EscapeFilter(\"" + Name + "\"))}", context);
                    Tooltip = ((Tooltip ?? "") + " (Click to Filter)").Trim();
                }
            }
        }
        // Produces the finished column. Columns is set to a one-element list that holds this
        // column. $ColumnName is bound only while the title child executes, and the total child is
        // executed after that scope has been disposed.
        public sealed class Interpreter : TemplateInterpreter<ColumnProperties> {
            public override ColumnProperties Execute(Template template, ColumnProperties column, ITemplateContext context) {
                column.Columns = new List<ColumnProperties> { column };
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
