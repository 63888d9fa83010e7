/*
 * Executes the Select template at Url and queries its results again. The upstream Results and
 * ResultsIndex are read through a DataCursor, and their columns become the source schema. Each row
 * is then fed to a DataBufferBuilder configured from this element's settings. Without Column
 * children, every upstream column passes through by name. With SchemaOnly set, no rows are read,
 * but EndLoadData still produces a result.
 */
using System;
using System.Collections.Generic;
using Dralenex;
using Dralenex.System;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
	[Template("Select.Query/Select")]
	[TemplateChildren(new Type[] { typeof(Dralenex.Select.Query.Select.ColumnProperties) })]
	public sealed class SelectProperties : QueryElementProperties
	{
		[TemplateDocumentation("A string value that specifies the url of the Select template.")]
		[RequiredTemplateAttribute]
		public string Url;
		
		public List<Dralenex.Select.Query.Select.ColumnProperties> Columns;

		public sealed class Interpreter : TemplateInterpreter<SelectProperties>
		{
			public override SelectProperties Execute(Template template, SelectProperties select, ITemplateContext context)
			{
				select.Columns = new List<Dralenex.Select.Query.Select.ColumnProperties>(ExecuteChildren<Dralenex.Select.Query.Select.ColumnProperties>(template, context));
				
				// The upstream template runs in the same context, and its schema is only available
				// after it has run.
				var upstream = TemplateInterpreter.ExecuteUrl<Dralenex.Select.SelectProperties>(select.Url, context);

				var source = new DataCursor(upstream.Results, upstream.ResultsIndex);

				var sourceColumnNames = new List<string>();
				var sourceTypes = new List<DataType>();
				
				for (int i = 0; i < source.Columns.Count; i++)
				{
					sourceColumnNames.Add(source.Columns[i].Name);
					sourceTypes.Add(source.Columns[i].Type);
				}
				
				if (select.Columns.Count == 0)
				{
					foreach (var columnName in sourceColumnNames)
						select.Columns.Add(new Dralenex.Select.Query.Select.ColumnProperties() { Name = columnName });
				}

				var buffer = new DataBufferBuilder(sourceColumnNames, sourceTypes, select.Columns.ConvertAll<Dralenex.Select.Query.ColumnProperties>((v) => { return v; }), select.DefaultSelect, select.AutoSelect, select.AutoFilter, select.AutoSort, select.RowFilter, select.Group, select.TransposeColumns, select.UserAccessCriteriaType, context);
				
				buffer.BeginLoadData(select.SampleOnly, select.SampleSize);
				
				if (!select.SchemaOnly)
				{
					// The cursor is reset so that reading starts at its first row. A false result
					// from LoadData stops the loop.
					source.Reset();
					
					while (source.MoveNext())
					{
						if (!buffer.LoadData((object[])source.CurrentRow))
							break;
					}
				}
				
				buffer.EndLoadData(out select.Results, out select.ResultsIndex);
				
				return select;
			}
		}
	}
}

namespace Dralenex.Select.Query.Select
{
	[Template("Select.Query.Select/Column", InterpreterType = typeof(DataTemplateInterpreter))]
	public sealed class ColumnProperties : Dralenex.Select.Query.ColumnProperties
	{
	}
}
