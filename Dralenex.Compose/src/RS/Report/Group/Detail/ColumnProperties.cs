/*
 * Describes one detail column of a table group. Its attributes are bound from the template, and
 * Initialize turns a predefined link name into concrete link settings. The interpreter then
 * executes the single Title child with the column's name exposed to it. Initialize changes the
 * link only when no Link closure was given, so an explicit Link always takes precedence over
 * PredefinedLink.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.RS.Report.Group.Detail
{
    [Template("Compose.Table.Group.Detail/Column")]
    [TemplateChildren(typeof(Report.Column.TitleProperties))]
    public class ColumnProperties : TemplateProperties
    {
        [RequiredTemplateAttribute]                                 public string        Name                     ;
        [OptionalTemplateAttribute]                                 public string        Type                     ;
        [OptionalTemplateAttribute]                                 public int?          Order                    ;
        [OptionalTemplateAttribute]                                 public ScriptClosure Value                    ;
        [OptionalTemplateAttribute]                                 public ScriptClosure Values                   ;
        [OptionalTemplateAttribute]                                 public decimal       Width                    = 0;
        [OptionalTemplateAttribute]                                 public bool          Fixed                    = false;
        [OptionalTemplateAttribute]                                 public bool?         Display                  ;
        [OptionalTemplateAttribute]                                 public string        Alignment                ;
        [OptionalTemplateAttribute]                                 public bool?         Bold                     ;
        [OptionalTemplateAttribute]                                 public ScriptClosure Color                    ;
        [OptionalTemplateAttribute]                                 public bool?         Italic                   ;
        [OptionalTemplateAttribute]                                 public ScriptClosure Link                     ;
        [OptionalTemplateAttribute]                                 public string        Tooltip                  ;
        [OptionalTemplateAttribute]                                 public string        PredefinedLink           ;
        [OptionalTemplateAttribute]                                 public List<ScriptValue> PredefinedLinkParameters ;
        [OptionalTemplateAttribute]                                 public List<string>  PredefinedLinkQueryString;
        [OptionalTemplateAttribute]                                 public string        Format                   ;
        [OptionalTemplateAttribute]                                 public string        ExcelFormat              ;
        [OptionalTemplateAttribute]                                 public string        NumberFormat             ;
        [OptionalTemplateAttribute]                                 public int?          DecimalPlaces            ;
        [OptionalTemplateAttribute]                                 public bool?         Defer                    ;
        [OptionalTemplateAttribute]                                 public string        Chart                    ;

        /// <summary>
        /// Filled by the interpreter from the Title child, not from a template attribute.
        /// </summary>
        public          Report.Column.TitleProperties Title;

        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);
            // Defaults apply only when no Link closure exists; both lists are created empty so the
            // count checks below never see null.
            if (Link == null && PredefinedLink != null)
            {
                if (PredefinedLinkParameters == null)
                {
                    PredefinedLinkParameters = new List<ScriptValue>();
                }
                if (PredefinedLinkQueryString == null)
                {
                    PredefinedLinkQueryString = new List<string>();
                }
                // With neither parameters nor a query string given, the column's Name becomes the
                // only parameter.
                if (PredefinedLinkParameters.Count == 0 && PredefinedLinkQueryString.Count == 0)
                {
                    PredefinedLinkParameters.Add(Name);
                }
                // Only the name Search, in any letter case, builds a link here; other predefined
                // names leave Link null after their lists are defaulted.
                if (PredefinedLink.Equals("Search", global::System.StringComparison.OrdinalIgnoreCase))
                {
                    global::System.Text.StringBuilder parameters = new global::System.Text.StringBuilder();
                    // Builds a script list of quoted string literals separated by a literal space,
                    // skipping null values and doubling embedded double quotes: parameters "a",
                    // null and x"y give "a", ' ', "x""y".
                    for (int index = 0; index < PredefinedLinkParameters.Count; index++)
                    {
                        if (!PredefinedLinkParameters[index].IsNull)
                        {
                            if (parameters.Length > 0)
                            {
                                parameters.Append(", ' ', ");
                            }
                            parameters.Append("\"" + (PredefinedLinkParameters[index].AsString() ?? string.Empty).Replace("\"", "\"\"") + "\"");
                        }
                    }
                    // The joined list is converted with 'as String' and passed as the q query
                    // value to Url.Build, so the search text is the parameters joined by spaces.
                    Link = new ScriptClosure("{Url.Build('http://www.google.com/search', 'q', {" + parameters.ToString() + "} as String)}", context);
                    // A null Tooltip yields just the suffix, because Trim removes the leading
                    // space.
                    Tooltip = ((Tooltip ?? string.Empty) + " (Click to Google)").Trim();
                }
            }
        }

        public sealed class Interpreter : TemplateInterpreter<ColumnProperties>
        {
            public override ColumnProperties Execute(Template template, ColumnProperties column, ITemplateContext context)
            {
                // $ColumnName exists only inside this scope, so the Title child can see it and it
                // is gone once the title is built.
                using (TemplateContextScope scope = context.BeginScope())
                {
                    scope["$ColumnName", true] = column.Name;
                    column.Title = ExecuteChild<Report.Column.TitleProperties>(template, context);
                }
                return column;
            }
        }
    }
}
