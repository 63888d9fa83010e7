/*
 * Runs its child templates once per item and gathers the DataSetProperties lists that the children
 * return into DataSets. Items come from the Items attribute or, when Url is set, from the rows of
 * the select that the evaluated Url returns. During each pass, Identifier is bound to the item and
 * IndexIdentifier, if set, to its one-based position.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Select;

namespace Dralenex.Compose.Report
{
   [TemplateChildren(typeof(DataSetProperties), typeof(DataSetsProperties))]
   [Template("Compose.Document.Report/DataSets")]
   public class DataSetsProperties : DataSetElementProperties
   {
      [OptionalTemplateAttribute]
      public List<string> Items;
      
      [OptionalTemplateAttribute]
      public Script Url;

      [OptionalTemplateAttribute]
      public Identifier SourceName;
      
      [RequiredTemplateAttribute]
      public Identifier Identifier;
      
      [OptionalTemplateAttribute]
      public Identifier IndexIdentifier;

      public sealed class Interpreter : TemplateInterpreter<DataSetsProperties>
      {
         public override DataSetsProperties Execute(Template template, DataSetsProperties dataSets, ITemplateContext context)
         {
            int pos = 1;

            // DataSets is rebuilt on each execution, so results from an earlier run do not
            // accumulate.
            dataSets.DataSets = new List<DataSetProperties>();

            // A Url replaces any Items given as an attribute; with no Url, Items must be set, or
            // the loop below has nothing to iterate.
            if (dataSets.Url != null)
            {
               SelectProperties select = ExecuteUrl<SelectProperties>(ScriptInterpreter.Evaluate(dataSets.Url, context).AsString(), context);

               DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);

               dataSets.Items = new List<string>();

               while (cursor.MoveNext())
               {
                  // The value is read from SourceName when given, else from Identifier, and is
                  // added only when it differs from the last added item. Consecutive repeats
                  // collapse, but later ones stay: A, A, B, A gives A, B, A.
                  if (dataSets.Items.Count == 0 || !dataSets.Items[dataSets.Items.Count - 1].Equals(cursor[dataSets.SourceName == null ? dataSets.Identifier : dataSets.SourceName]))
                  {
                     dataSets.Items.Add((string)cursor[dataSets.SourceName == null ? dataSets.Identifier : dataSets.SourceName]);
                  }
               }
            }

            // One scope serves all passes; each pass overwrites the bindings before running the
            // children.
            using (TemplateContextScope scope = context.BeginScope())
            {
               foreach (string item in dataSets.Items)
               {
                  if (dataSets.IndexIdentifier != null)
                  {
                     scope[dataSets.IndexIdentifier] = pos;
                  }

                  scope[dataSets.Identifier] = item;

                  IEnumerable<DataSetElementProperties> children = ExecuteChildren<DataSetElementProperties>(template, context);

                  foreach (DataSetElementProperties child in children)
                  {
                     dataSets.DataSets.AddRange(child.DataSets);
                  }

                  pos++;
               }
            }

            return dataSets;
         }
      }
   }
}
