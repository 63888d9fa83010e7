/*
 * Exposes the application's configuration settings as a queryable table with three String columns:
 * Name, Value and Description. The interpreter gathers any declared Column children and passes
 * them, with the fixed column names and types, to a DataBufferBuilder. Unless only the schema is
 * wanted, it loads one row per settings key. It then stores the finished buffer in Results and
 * ResultsIndex.
 */
using System;
using System.Collections.Generic;

using Dralenex.Select.Util;
using Dralenex.System;

namespace Dralenex.Select.Query
{
	#region TemplateElements

	#region ConfigurationSettingsProperties

	[Template("Dralenex.Query/Configuration.Settings"), TemplateChildren(typeof (ConfigurationSettings.ColumnProperties))]
	public sealed class ConfigurationSettingsProperties : QueryElementProperties
	{
		public List<ConfigurationSettings.ColumnProperties> Columns = null;

		public sealed class Interpreter : TemplateInterpreter<ConfigurationSettingsProperties>
		{
			public override ConfigurationSettingsProperties Execute (Template template, ConfigurationSettingsProperties settings, ITemplateContext context)
			{
				List<string> columnNames = new List<string>(new string[] {"Name", "Value", "Description"});
				List<DataType> columnTypes = new List<DataType>(new DataType[] {(DataType)"String", (DataType)"String", (DataType)"String"});
				settings.Columns = new List<ConfigurationSettings.ColumnProperties>(ExecuteChildren<ConfigurationSettings.ColumnProperties>(template, context));

				// With no Column children, each of the three source columns is exposed under its
				// own name, so an empty template still yields Name, Value and Description.
				if (settings.Columns.Count == 0)
					foreach (string columnName in columnNames)
						settings.Columns.Add(new ConfigurationSettings.ColumnProperties {Name = columnName});

				DataBufferBuilder builder = new DataBufferBuilder(columnNames, columnTypes, settings.Columns.ConvertAll<ColumnProperties>(v => v), settings.DefaultSelect, settings.AutoSelect, settings.AutoFilter, settings.AutoSort, settings.RowFilter, settings.Group, settings.TransposeColumns, settings.UserAccessCriteriaType, context);
				builder.BeginLoadData(settings.SampleOnly, settings.SampleSize);

				// A false return from LoadData ends the loop early; with SchemaOnly the buffer is
				// closed with its columns but no rows.
				if (!settings.SchemaOnly)
					foreach (string name in context.Configuration.Settings.Keys)
						if (!builder.LoadData(new object[] {name, context.Configuration.Settings[name], _GetDescription(context.Configuration.Settings, name)}))
							break;

				builder.EndLoadData(out settings.Results, out settings.ResultsIndex);
				return settings;
			}

			/// <summary>
			/// Walks the configured objects for the key in order and returns the first non-empty
			/// Description entry from their context, or null when none has one.
			/// </summary>
			private string _GetDescription (ConfigurationBrokerManager<string> settings, string key)
			{
				foreach (ConfiguredObject<string> setting in settings.GetConfiguredObjects(key))
				{
					string description = (string)setting.Context["Description"];

					if (!string.IsNullOrEmpty(description))
						return description;
				}

				return null;
			}
		}
	}

	#endregion

	#endregion

	#region TemplateElements.ConfigurationSettings

	namespace ConfigurationSettings
	{
		#region ColumnProperties

		[Template ("Select.Query.Configuration.Settings/Column", InterpreterType = typeof (DataTemplateInterpreter))]
		public sealed class ColumnProperties : Query.ColumnProperties
		{
		}

		#endregion
	}

	#endregion
}
