/*
 * Builds a result set that lists the configured data sources, one row each, with the name, a short
 * type name, the raw connection string and the transaction isolation level. Column children shape
 * how those four source columns appear. Without any, all four pass through by name. Rows go
 * through DataBufferBuilder in a fixed order: BeginLoadData, one LoadData per source unless
 * SchemaOnly, then EndLoadData, which writes Results and ResultsIndex.
 */
using System;
using System.Collections.Generic;
using Dralenex;
using Dralenex.System;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
	[Template("Dralenex.Query/Configuration.DataSources")]
	[TemplateChildren(new Type[] { typeof(Dralenex.Select.Query.ConfigurationDataSources.ColumnProperties) })]
	public sealed class ConfigurationDataSourcesProperties : QueryElementProperties
	{
		public List<Dralenex.Select.Query.ConfigurationDataSources.ColumnProperties> Columns;

		public sealed class Interpreter : TemplateInterpreter<ConfigurationDataSourcesProperties>
		{
			public override ConfigurationDataSourcesProperties Execute(Template template, ConfigurationDataSourcesProperties dataSources, ITemplateContext context)
			{
				// The LoadData arguments below follow this order, so this list, the types list and
				// those arguments must stay aligned.
				var columnNames = new List<string>(new string[] { "Name", "Type", "ConnectionString", "TransactionIsolationLevel" });
				var types = new List<DataType>(new DataType[] { "String", "String", "String", "String" });

				dataSources.Columns = new List<Dralenex.Select.Query.ConfigurationDataSources.ColumnProperties>(ExecuteChildren<Dralenex.Select.Query.ConfigurationDataSources.ColumnProperties>(template, context));

				if (dataSources.Columns.Count == 0)
				{
					foreach (string columnName in columnNames)
						dataSources.Columns.Add(new Dralenex.Select.Query.ConfigurationDataSources.ColumnProperties() { Name = columnName });
				}
				
				// ConvertAll with an identity lambda copies the derived column list into a List of
				// the base ColumnProperties, because a List<T> of a derived type cannot be passed
				// where a list of its base type is expected.
				var buffer = new DataBufferBuilder(columnNames, types, dataSources.Columns.ConvertAll<Dralenex.Select.Query.ColumnProperties>((v) => { return v; }), dataSources.DefaultSelect, dataSources.AutoSelect, dataSources.AutoFilter, dataSources.AutoSort, dataSources.RowFilter, dataSources.Group, dataSources.TransposeColumns, dataSources.UserAccessCriteriaType, context);
				
				buffer.BeginLoadData(dataSources.SampleOnly, dataSources.SampleSize);
				
				if (!dataSources.SchemaOnly)
				{
					foreach (var dataSourceName in context.Configuration.DataSources.Keys)
					{
						var dataSource = context.Configuration.DataSources[dataSourceName];
						
						// The type name is shortened, so a class named SqlDataSource becomes
						// "SQL". When LoadData returns false, the remaining data sources are
						// skipped.
						if (!buffer.LoadData(dataSourceName, dataSource.GetType().Name.Replace("DataSource", "").Replace("Sql", "SQL"), dataSource.RawConnectionString, dataSource.TransactionIsolationLevel.ToString()))
							break;
					}
				}
				
				buffer.EndLoadData(out dataSources.Results, out dataSources.ResultsIndex);
				
				return dataSources;
			}
		}
	}
}

namespace Dralenex.Select.Query.ConfigurationDataSources
{
	[Template("Select.Query.Configuration.DataSources/Column", InterpreterType = typeof(DataTemplateInterpreter))]
	public sealed class ColumnProperties : Dralenex.Select.Query.ColumnProperties
	{
	}
}
