/*
 * Declares the shared element types of the table template and its data-set repeater. Each of the
 * three element base classes exposes one list that a repeating interpreter joins up, so a repeater
 * can accept both single elements and nested repeaters as children. The link, criteria, version,
 * header and footer classes are attribute holders bound by DataTemplateInterpreter. The DataSets
 * interpreter can first load its item list from a select result. It then runs its children once
 * per item, as the Groups and Columns repeaters do.
 */
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Compose.RS.Report.Column;
using Dralenex.Compose.RS.Report.Criteria;

namespace Dralenex.Compose.RS.Report
{
    public class DataSetElementProperties : TemplateProperties
    {
        /// <summary>
        /// Filled by the DataSets interpreter, which joins these lists from its children.
        /// </summary>
        public List<DataSetProperties> DataSets;
    }

    public class GroupElementProperties  : TemplateProperties
    {
        public List<GroupProperties> Groups;
    }

    public class ColumnElementProperties : TemplateProperties
    {
        public List<ColumnProperties> Columns;
    }

    [Template("Compose.Table/Link", InterpreterType = typeof(DataTemplateInterpreter))]
    public class LinkProperties : TemplateProperties
    {
        [RequiredTemplateAttribute] public string           Text                     ;
        /// <summary>
        /// Url and TitleUrl are script closures rather than fixed strings; Width is nullable, so an
        /// omitted width stays null rather than 0.
        /// </summary>
        [RequiredTemplateAttribute] public ScriptClosure    Url                      ;
        [OptionalTemplateAttribute] public decimal?         Width                    ;
        [OptionalTemplateAttribute] public string           TitleText                ;
        [OptionalTemplateAttribute] public string           Target                   ;
        [OptionalTemplateAttribute] public ScriptClosure    TitleUrl                 ;
    }

    [Template("Compose.Table/Criteria", InterpreterType = typeof(DataTemplateInterpreter))]
    [TemplateChildren(typeof(ParameterProperties))]
    public class CriteriaProperties : TemplateProperties
    {
        [OptionalTemplateAttribute]                                 public string               Label                    ;
        [OptionalTemplateAttribute]                                 public string               DefaultLocation   = "Footer";
        [OptionalTemplateAttribute]                                 public bool                 SearchEnabled            = false;
        [OptionalTemplateAttribute]                                 public int?                 PdfHeight                ;
        [OptionalTemplateAttribute]                                 public bool?                CsvInclude               ;

        /// <summary>
        /// Not bound as a template attribute; it holds Parameter elements, the only child type
        /// Criteria declares.
        /// </summary>
        public          List<ParameterProperties>   Parameters;
    }

    [Template("Compose.Table/Version", InterpreterType = typeof(DataTemplateInterpreter))]
    public class VersionProperties : TemplateProperties
    {
        [OptionalTemplateAttribute]                                 public string               Label                    ;
    }

    [Template("Compose.Table/DataSets")]
    [TemplateChildren(typeof(DataSetProperties), typeof(DataSetsProperties))]
    public class DataSetsProperties : DataSetElementProperties
    {
        [OptionalTemplateAttribute] public List<string>     Items           ;
        [OptionalTemplateAttribute] public string           Url             ;
        [OptionalTemplateAttribute] public Identifier       SourceName      ;
        [RequiredTemplateAttribute] public Identifier       Identifier      ;
        [OptionalTemplateAttribute] public Identifier       IndexIdentifier ;

        public sealed class Interpreter : TemplateInterpreter<DataSetsProperties>
        {
            public override DataSetsProperties Execute(Template template, DataSetsProperties dataSets, ITemplateContext context)
            {
                int index = 1;

                // DataSets is rebuilt from an empty list on each execution, so with neither Url
                // nor Items it stays empty.
                dataSets.DataSets   = new List<DataSetProperties>();

                // When Url is set, the select result replaces any Items given in the template.
                if (dataSets.Url != null)
                {
                    Dralenex.Select.SelectProperties selectProperties  = ExecuteUrl<Dralenex.Select.SelectProperties>(dataSets.Url, context);
                    DataCursor                      cursor          = new DataCursor(selectProperties.Results, selectProperties.ResultsIndex);
                    dataSets.Items                                  = new List<string>();
                    while (cursor.MoveNext())
                    {
                        // Values come from the SourceName column, or from the Identifier column
                        // when SourceName is unset. A value is added only when it differs from the
                        // last one added, so only adjacent repeats collapse: rows A, A, B, A give
                        // Items A, B, A.
                        if (dataSets.Items.Count == 0 || !dataSets.Items[dataSets.Items.Count - 1].Equals(cursor[(string)dataSets.SourceName == null ? dataSets.Identifier : dataSets.SourceName]))
                        {
                            dataSets.Items.Add((string)cursor[(string)dataSets.SourceName == null ? dataSets.Identifier : dataSets.SourceName]);
                        }
                    }
                }

                // Items is optional, so a null list skips the loop; the loop binds Identifier and
                // the 1-based index in one shared scope and joins each child's DataSets in order.
                if (dataSets.Items != null)
                {
                    using (TemplateContextScope scope = context.BeginScope())
                    {
                        foreach (string item in dataSets.Items)
                        {
                            if ((string)dataSets.IndexIdentifier != null)
                            {
                                scope[dataSets.IndexIdentifier] = index;
                            }
                            scope[dataSets.Identifier] = item;
                            IEnumerable<DataSetElementProperties> results = ExecuteChildren<DataSetElementProperties>(template, context);
                            foreach (DataSetElementProperties result in results)
                            {
                                // Each child result must have a non-null DataSets list, since
                                // AddRange rejects null.
                                dataSets.DataSets.AddRange(result.DataSets);
                            }
                            index++;
                        }
                    }                
                }
                return dataSets;
            }
        }
    }
}

namespace Dralenex.Compose.RS.Report.Group
{
	/// <summary>
	/// Header and footer carry the same optional styling fields; Text, Color and Link are script
	/// closures rather than plain values.
	/// </summary>
	[Template("Compose.Table.Group/Header", InterpreterType = typeof(DataTemplateInterpreter))]
	public class HeaderProperties : TemplateProperties
	{
		[OptionalTemplateAttribute] public ScriptClosure Text;
		[OptionalTemplateAttribute] public bool? Bold;
        [OptionalTemplateAttribute] public ScriptClosure Color;
        [OptionalTemplateAttribute] public bool? Italic;
        [OptionalTemplateAttribute] public ScriptClosure Link;
    }

	[Template("Compose.Table.Group/Footer", InterpreterType = typeof(DataTemplateInterpreter))]
	public class FooterProperties : TemplateProperties
	{
		[OptionalTemplateAttribute] public ScriptClosure Text;
		[OptionalTemplateAttribute] public bool? Bold;
        [OptionalTemplateAttribute] public ScriptClosure Color;
        [OptionalTemplateAttribute] public bool? Italic;
        [OptionalTemplateAttribute] public ScriptClosure Link;
	}
}
