/*
 * Turns Section, DataSet and Item templates into evaluated list elements. Each interpreter fills
 * the template object's Items and returns it, and parents read their children's results through
 * those Items lists. The section interpreter runs its children first, flattens their Items into
 * one list and wraps it in a single evaluated section. The item interpreter evaluates itself into
 * a single evaluated item. The data set interpreter runs its query and publishes the column types
 * under "$DataSetTypes" for the length of a scope; it then runs its children once per row against
 * a ListContext over that row, appending every result to its own Items.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Select;

namespace Dralenex.Compose.List
{
    public partial class SectionProperties
    {
        public sealed class Interpreter : TemplateInterpreter<SectionProperties>
        {
            public override SectionProperties Execute (Template template, SectionProperties section, ITemplateContext context)
            {
                section.Items = new List<ListElementProperties>();

                // Collects the evaluated elements of all children in template order; it becomes
                // the section's own Items, so child items nest under the section when written.
                var empty = new List<ListElementProperties>();
                var items = ExecuteChildren<ListElementProperties> (template, context);
                foreach (var item in items)
                {
                    empty.AddRange (item.Items);
                }

                // An existing ListContext is reused so values such as the current data set row
                // stay visible to the section's scripts; otherwise the plain context is wrapped.
                if (context is ListContext)
                {
                    section.Items.Add (section.Evaluate ((ListContext) context, empty));
                }
                else
                {
                    section.Items.Add (section.Evaluate (new ListContext (context), empty));
                }

                return section;
            }
        }
    }

    public partial class DataSetProperties
    {
        public sealed class Interpreter : TemplateInterpreter<DataSetProperties>
        {
            public override DataSetProperties Execute (Template template, DataSetProperties dataSet, ITemplateContext context)
            {
                var query      = TemplateInterpreter.ExecuteUrl<Dralenex.Select.SelectProperties> (dataSet.Url, context);
                var dataCursor = new DataCursor (query.Results, query.ResultsIndex);
                dataSet.Items  = new List<ListElementProperties>();

                using (var scopedContext = context.BeginScope ())
                {
                    var types = new Dictionary<String, DataType>();
                    foreach (var column in dataCursor.Columns)
                    {
                        // Maps each column name to its type; if two columns share a name, the
                        // later one wins.
                        types[column.Name] = column.Type;
                    }
                    // ItemProperties.Evaluate reads this key to choose number or date formatting
                    // for items that give no Type.
                    scopedContext ["$DataSetTypes"] = types;

                    // Each row runs the children once more; with no rows, Items stays empty.
                    while (dataCursor.MoveNext ())
                    {
                        var items = ExecuteChildren<ListElementProperties> (template, new ListContext (new DataSetParameters (dataCursor), context));
                        foreach (var item in items)
                        {
                            dataSet.Items.AddRange (item.Items);
                        }
                    }
                }

                return dataSet;
            }
        }

        /// <summary>
        /// Presents the cursor's current row as list parameters; it holds the cursor itself, so
        /// values follow whichever row MoveNext last reached.
        /// </summary>
        internal class DataSetParameters : ListParameters
        {
            private DataCursor  _dataCursor;

            public DataSetParameters (DataCursor dataCursor)
            {
                _dataCursor = dataCursor;
            }

            public override Object this [Int32 index]
            {
                get { return _dataCursor[index]; }
            }

            /// <summary>
            /// Builds a fresh list of column names, in cursor column order, on every read.
            /// </summary>
            public override IEnumerable<String> Names
            {
                get 
                {
                    var names = new List<String>();
                    foreach (var column in _dataCursor.Columns)
                    {
                        names.Add (column.Name);
                    }
                    return names;
                }
            }
        }
    }

    public partial class ItemProperties
    {
        public sealed class Interpreter : TemplateInterpreter<ItemProperties>
        {
            public override ItemProperties Execute (Template template, ItemProperties item, ITemplateContext context)
            {
                item.Items = new List<ListElementProperties>();

                if (context is ListContext)
                {
                    item.Items.Add (item.Evaluate ((ListContext) context));
                }
                else
                {
                    item.Items.Add (item.Evaluate (new ListContext (context)));
                }

                return item;
            }
        }
    }
}
