/*
 * Builds a result set that lists the configured passwords by key and short type name. No other
 * property of a password object reaches the buffer. It follows the same steps as the data-source
 * listing: Column children or default columns, BeginLoadData, one LoadData per key unless
 * SchemaOnly, then EndLoadData into Results and ResultsIndex.
 */
using System;
using System.Collections.Generic;
using Dralenex;
using Dralenex.System;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
	[TemplateChildren(new Type[] { typeof(Dralenex.Select.Query.ConfigurationPasswords.ColumnProperties) })]
	[Template("Dralenex.Query/Configuration.Passwords")]
	public sealed class ConfigurationPasswordsProperties : QueryElementProperties
	{
		public List<Dralenex.Select.Query.ConfigurationPasswords.ColumnProperties> Columns;

		public sealed class Interpreter : TemplateInterpreter<ConfigurationPasswordsProperties>
		{
			public override ConfigurationPasswordsProperties Execute(Template template, ConfigurationPasswordsProperties passwords, ITemplateContext context)
			{
				var columnNames = new List<string>(new string[] { "Name", "Type" });
				var types = new List<DataType>(new DataType[] { "String", "String" });

				passwords.Columns = new List<Dralenex.Select.Query.ConfigurationPasswords.ColumnProperties>(ExecuteChildren<Dralenex.Select.Query.ConfigurationPasswords.ColumnProperties>(template, context));

				// With no Column children, the default columns "Name" and "Type" are created so
				// the builder still has columns to select.
				if (passwords.Columns.Count == 0)
				{
					foreach (string columnName in columnNames)
						passwords.Columns.Add(new Dralenex.Select.Query.ConfigurationPasswords.ColumnProperties() { Name = columnName });
				}

				var buffer = new DataBufferBuilder(columnNames, types, passwords.Columns.ConvertAll<Dralenex.Select.Query.ColumnProperties>((v) => { return v; }), passwords.DefaultSelect, passwords.AutoSelect, passwords.AutoFilter, passwords.AutoSort, passwords.RowFilter, passwords.Group, passwords.TransposeColumns, passwords.UserAccessCriteriaType, context);

				buffer.BeginLoadData(passwords.SampleOnly, passwords.SampleSize);

				if (!passwords.SchemaOnly)
				{
					foreach (var key in context.Configuration.Passwords.Keys)
					{
						// "Password" is removed from the runtime class name, so a class named
						// BasicPassword yields "Basic". A false result from LoadData ends the loop
						// early.
						if (!buffer.LoadData(key, context.Configuration.Passwords[key].GetType().Name.Replace("Password", "")))
							break;
					}
				}

				buffer.EndLoadData(out passwords.Results, out passwords.ResultsIndex);

				return passwords;
			}
		}
	}
}

namespace Dralenex.Select.Query.ConfigurationPasswords
{
	[Template("Select.Query.Configuration.Passwords/Column", InterpreterType = typeof(DataTemplateInterpreter))]
	public sealed class ColumnProperties : Dralenex.Select.Query.ColumnProperties
	{
	}
}
