/*
 * Expands repeating table templates. The Groups and Columns interpreters run their child templates
 * once per string in Items. Each run binds that string to Identifier and, when IndexIdentifier is
 * set, a 1-based counter to it. The lists from every child are then joined into one list on the
 * parent. Nested Groups or Columns elements are allowed as children and expose the same list, so
 * repeats can nest and still give a flat result. The two link classes set their display attributes
 * in code instead of reading them from the template.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.RS.Report
{
    [Template("Compose.Table/Groups")]
    [TemplateChildren(typeof(GroupProperties), typeof(GroupsProperties))]
    public class GroupsProperties : GroupElementProperties
    {
        [RequiredTemplateAttribute]  public List<string>   Items           ;
        [RequiredTemplateAttribute]  public Identifier     Identifier      ;
        [OptionalTemplateAttribute]  public Identifier     IndexIdentifier ;

        public sealed class Interpreter : TemplateInterpreter<GroupsProperties>
        {
            /// <summary>
            /// Fills groups.Groups in item order, then child order: with Items ["A","B"] and two
            /// children, it gets A's output from child one, then child two, then B's. An empty
            /// Items list leaves Groups empty but not null.
            /// </summary>
            public override GroupsProperties Execute(Template template, GroupsProperties groups, ITemplateContext context)
            {
                int index = 1;
                groups.Groups = new List<GroupProperties>();
                // One scope serves the whole loop, so each item overwrites the previous bindings,
                // and all of them are dropped when the scope is disposed.
                using (TemplateContextScope scope = context.BeginScope())
                {
                    foreach (string item in groups.Items)
                    {
                        // The identifier is tested through its string conversion; when that gives
                        // null, no index variable is bound.
                        if ((string)groups.IndexIdentifier != null)
                        {
                            scope[groups.IndexIdentifier] = index;
                        }
                        scope[groups.Identifier] = item;
                        IEnumerable<GroupElementProperties> results = ExecuteChildren<GroupElementProperties>(template, context);
                        foreach (GroupElementProperties result in results)
                        {
                            // Each child result must carry a non-null Groups list, since AddRange
                            // rejects null.
                            groups.Groups.AddRange(result.Groups);
                        }
                        index++;
                    }
                }
                return groups;
            }
        }
    }

    [Template("Compose.Table/Columns")]
    [TemplateChildren(typeof(ColumnProperties), typeof(ColumnsProperties))]
    public class ColumnsProperties : ColumnElementProperties
    {
        [RequiredTemplateAttribute]  public List<string>   Items           ;
        [RequiredTemplateAttribute]  public Identifier     Identifier      ;
        [OptionalTemplateAttribute]  public Identifier     IndexIdentifier ;

        public sealed class Interpreter : TemplateInterpreter<ColumnsProperties>
        {
            /// <summary>
            /// Works like the Groups interpreter for columns: Columns is rebuilt from scratch,
            /// every item runs all children with the same bindings, and the counter starts at 1.
            /// </summary>
            public override ColumnsProperties Execute(Template template, ColumnsProperties columns, ITemplateContext context)
            {
                int index = 1;
                columns.Columns = new List<ColumnProperties>();
                using (TemplateContextScope scope = context.BeginScope())
                {
                    foreach (string item in columns.Items)
                    {
                        if ((string)columns.IndexIdentifier != null)
                        {
                            scope[columns.IndexIdentifier] = index;
                        }
                        scope[columns.Identifier] = item;
                        IEnumerable<ColumnElementProperties> results = ExecuteChildren<ColumnElementProperties>(template, context);
                        foreach (ColumnElementProperties result in results)
                        {
                            columns.Columns.AddRange(result.Columns);
                        }
                        index++;
                    }
                }
                return columns;
            }
        }
    }

    [ProhibitedTemplateAttributes("Text", "Width", "TitleText")]
    [Template("Compose.Table/Link.Edit", InterpreterType = typeof(DataTemplateInterpreter))]
    public class EditLinkProperties : LinkProperties
    {
        /// <summary>
        /// base.Initialize runs first so these fixed values overwrite whatever it set; the
        /// prohibited-attribute list stops templates from supplying them.
        /// </summary>
        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);
            this.Text       = "Edit"  ;
            this.Width      = 2.5m    ;
            this.TitleText  = "New"   ;
        }
    }

    [ProhibitedTemplateAttributes("Text", "Width", "TitleText", "TitleUrl")]
    [Template("Compose.Table/Link.Details", InterpreterType = typeof(DataTemplateInterpreter))]
    public class DetailsLinkProperties : LinkProperties
    {
        /// <summary>
        /// Only Text and Width are assigned; TitleText and TitleUrl are also prohibited but keep
        /// whatever base.Initialize leaves.
        /// </summary>
        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);
            this.Text       = "Details"  ;
            this.Width      = 3.5m       ;
        }
    }
}
