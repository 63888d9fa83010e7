/*
 * Describes one data-set column as read from a template and turns it into an
 * EvaluatedColumnProperties for a given report context. The interpreter attaches optional Title,
 * Total and Report children. Evaluate then runs the closures that fix the column's identity and
 * layout (name, order, sort order, source name and display) once, against context.Parameters. It
 * copies per-row closures such as Value, Style and Link unevaluated, so they can run later against
 * row parameters.
 */
using System;
using Dralenex.Compose.Report.DataSet.Column;
using Dralenex.System;

namespace Dralenex.Compose.Report.DataSet
{
    [TemplateChildren(new[] { typeof(TitleProperties), typeof(TotalProperties), typeof(LayoutProperties), typeof(ReportProperties) })]
    [Template("Compose.Document.Report.DataSet/Column")]
    public class ColumnProperties : TemplateProperties
    {
        [OptionalTemplateAttribute]
        public ScriptClosure Url;
        // Name is the one closure Evaluate always executes, with no null check, so it must be
        // present and yield a string.
        [RequiredTemplateAttribute]
        public ScriptClosure Name;
        [OptionalTemplateAttribute]
        public ScriptClosure Order;
        [OptionalTemplateAttribute]
        public ScriptClosure SortOrder;
        [OptionalTemplateAttribute]
        public ScriptClosure SourceName;
        [OptionalTemplateAttribute]
        public ScriptClosure Value;
        [OptionalTemplateAttribute]
        public string Type;
        [OptionalTemplateAttribute]
        public decimal? Width;
        [OptionalTemplateAttribute]
        public ScriptClosure Link;
        [OptionalTemplateAttribute]
        public ScriptClosure Visible;
        [OptionalTemplateAttribute]
        public ScriptClosure Display;
        [OptionalTemplateAttribute]
        public ScriptClosure Style;
        [OptionalTemplateAttribute]
        public string Alignment;
        [OptionalTemplateAttribute]
        public ScriptClosure Format;

        public TitleProperties Title;
        public TotalProperties Total;
        public ReportElementProperties Report;

        // Builds a new snapshot in which scalar settings are resolved and row-dependent closures
        // are passed through; this object's own fields are not changed.
        public EvaluatedColumnProperties Evaluate(ReportContext context)
        {
            EvaluatedColumnProperties evaluatedColumnProperties = new EvaluatedColumnProperties();

            evaluatedColumnProperties.Url = this.Url;
            evaluatedColumnProperties.Name = this.Name.Execute<string>(context.Parameters);
            
            // When Order or SortOrder is absent, the evaluated value stays at the int default of
            // 0.
            if (this.Order != null)
            {
                evaluatedColumnProperties.Order = this.Order.Execute<int>(context.Parameters);
            }

            if (this.SortOrder != null)
            {
                evaluatedColumnProperties.SortOrder = this.SortOrder.Execute<int>(context.Parameters);
            }

            if (this.SourceName != null)
            {
                evaluatedColumnProperties.SourceName = this.SourceName.Execute<string>(context.Parameters);
            }

            evaluatedColumnProperties.Value = this.Value;
            // A missing Type attribute means String. Otherwise the text is converted to a DataType
            // and its code is used, and that code decides how DataSetParameters types a computed
            // Value.
            evaluatedColumnProperties.Type = this.Type == null ? DataTypeCode.String : ((DataType)this.Type).Code;
            evaluatedColumnProperties.Width = this.Width;
            evaluatedColumnProperties.Link = this.Link;
            evaluatedColumnProperties.Visible = this.Visible;
            // A column is displayed unless a Display closure exists and returns false.
            evaluatedColumnProperties.Display = this.Display == null || this.Display.Execute<bool>(context.Parameters);
            evaluatedColumnProperties.Style = this.Style;
            evaluatedColumnProperties.Alignment = this.Alignment;
            evaluatedColumnProperties.Format = this.Format;

            evaluatedColumnProperties.Title = this.Title;
            evaluatedColumnProperties.Total = this.Total;
            evaluatedColumnProperties.Report = this.Report;

            return evaluatedColumnProperties;
        }

        public sealed class Interpreter : TemplateInterpreter<ColumnProperties>
        {
            /// <summary>
            /// Each child is executed only when present, so a missing child leaves Title, Total or
            /// Report null.
            /// </summary>
            public override ColumnProperties Execute(Template template, ColumnProperties column, ITemplateContext context)
            {
                if (template.ContainsChild(typeof(TitleProperties)))
                {
                    column.Title = ExecuteChild<TitleProperties>(template, context);
                }

                if (template.ContainsChild(typeof(TotalProperties)))
                {
                    column.Total = ExecuteChild<TotalProperties>(template, context);
                }

                if (template.ContainsChild(typeof(ReportElementProperties)))
                {
                    column.Report = ExecuteChild<ReportElementProperties>(template, context);
                }

                return column;
            }
        }

        // Result of Evaluate: the resolved name, order, sort order, source name, type and display
        // flag, plus the closures still to be run for each row.
        public sealed class EvaluatedColumnProperties
        {
            public ScriptClosure Url;
            public string Name;
            public int Order;
            public int SortOrder;
            public string SourceName;
            public ScriptClosure Value;
            public DataTypeCode Type;
            public decimal? Width;
            public ScriptClosure Link;
            public ScriptClosure Visible;
            public bool Display;
            public ScriptClosure Style;
            public string Alignment;
            public ScriptClosure Format;

            public TitleProperties Title;
            public TotalProperties Total;
            public ReportElementProperties Report;
        }
    }
}
