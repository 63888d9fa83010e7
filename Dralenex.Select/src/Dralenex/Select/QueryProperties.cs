/*
 * Runs a query template by first executing its query element child, then deciding what to do with
 * the element's results. If the template has nested query children, those children run once for
 * each result row, with that row's column values bound by name in a fresh context scope. If there
 * are nested queries but no rows, they run once in a scope flagged "$SchemaOnly". If there are no
 * nested queries, the results are stored on this query and passed to a synchronize interpreter
 * when "$SynchronizeTemplate" is in the context, or otherwise added to a "$Queries" list when one
 * exists.
 */
using System.Collections.Generic;
using Dralenex.Select.Query;
using Dralenex.System;

namespace Dralenex.Select {

  [TemplateAttribute("Select/Query")]
  [TemplateChildrenAttribute(typeof(QueryElementProperties), typeof(QueryProperties))]
  public sealed class QueryProperties : TemplateProperties
  {
    /// <summary>
    /// Filled only on the branch without nested query children, by copying them from the executed
    /// query element.
    /// </summary>
    public IDataBuffer Results;
    public DataIndex ResultsIndex;

    public sealed class Interpreter : TemplateInterpreter<QueryProperties> {

      public override QueryProperties Execute(Template template, QueryProperties query, ITemplateContext context) {

        QueryElementProperties element = _ExecuteQueryElement(template, context);

        // When the element yields no results, neither branch runs and the query comes back with
        // its fields untouched.
        if (element.Results != null) {
        
          if (template.ContainsChild(typeof(QueryProperties))) {
          
            DataCursor cursor = new DataCursor(element.Results, element.ResultsIndex);

            if (cursor.RowCount > 0) {
            
              while (cursor.MoveNext()) {
              
                // Each row binds its values inside its own scope, and that scope is disposed
                // before the next row is bound.
                using (TemplateContextScope scope = context.BeginScope()) {
                  
                  foreach (IDataBufferColumn column in cursor.Columns) {
                    scope[column.Name] = cursor[column.Name];
                  }

                  ExecuteChild<QueryProperties>(template, context);
                }
              }
            } else {
              using (TemplateContextScope scope = context.BeginScope()) {
                scope["$SchemaOnly", true] = true;
                ExecuteChild<QueryProperties>(template, context);
              }
            }
          } else {
            using (TemplateContextScope scope = context.BeginScope()) {
              query.Results = element.Results;
              query.ResultsIndex = element.ResultsIndex;
              // A synchronize template takes precedence, so the "$Queries" list is only used when
              // none is present.
              if (context["$SynchronizeTemplate", true] != null) {
                scope["$Query", true] = query;
                ((SynchronizeProperties.SynchronizeInterpreter)context["$SynchronizeInterpreter", true]).ExecuteChild<UpdateProperties>((Template)context["$SynchronizeTemplate", true], context);
              } else if (context["$Queries", true] != null) {
                ((List<QueryProperties>)context["$Queries", true]).Add(query);
              }
            }
          }
        }

        // Returns the same instance that was passed in, now possibly carrying results.
        return query;
      }

      private QueryElementProperties _ExecuteQueryElement(Template template, ITemplateContext context) {
        return ExecuteChild<QueryElementProperties>(template, context);
      }
    }
  }
}
