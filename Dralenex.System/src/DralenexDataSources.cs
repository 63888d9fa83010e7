using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Dralenex.System
{
	/// <summary>Data source for MySQL databases.</summary>
	public sealed class MySQLDataSource : DataSource
	{
		public MySQLDataSource (Configuration configuration, string name, string connectionString, string dataProviderName, string transactionIsolationLevel, string access) : base (configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access)
		{
			// The MySQL dialect supplies backtick delimiting and its own table copy and separator.
			Sql = new MySqlNativeSql (this);
		}
		
		internal override string BindParameter (int parameterSetIndex, object parametersContext, string name, DbType? type, object value)
		{
			if (parametersContext is DbCommand) {
				// The "@" prefix is part of the parameter name, and the returned text is what goes
				// into the SQL.
				name = "@" + name;
				DbCommand command = (DbCommand) parametersContext;
				// A name already on the command is not added again, so its first value wins. A
				// second bind under the same name reuses that parameter rather than failing.
				if (!ContainsParameter (command, name)) {
					DbParameter parameter = command.CreateParameter ();
					parameter.ParameterName = name;
					if (type.HasValue)
						parameter.DbType = type.Value;
					// A null value is stored as DBNull.Value, because providers do not treat a
					// null Value as SQL NULL.
					if (value != null) parameter.Value = value; else parameter.Value = DBNull.Value;
					command.Parameters.Add (parameter);
				}
				return name;
			}
			else
				throw new NotSupportedException ();
		}
		
		/// <summary>The default .NET provider name for this data source. See <see cref="DataSource.DataProviderName" />.</summary>
		public override string DefaultDataProviderName { get { return "MySql.Data"; } }

		/// <summary>Returns the name of every table that matches the given schema and table name patterns.</summary>
		[DralenexException]
		public override IEnumerable<string> GetTableNames (string schemaNamePattern, string tableNamePattern)
		{
			DataContext context = CreateContext ();
			context.Connect ();
			try {
				DbCommand command = context.Connection.CreateCommand ();
				// Null patterns become "%", so a missing schema or name matches every row under
				// LIKE. The patterns are bound as parameters, never spliced into the SQL text.
				command.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA LIKE " + BindParameter (0, command, "SchemaName", null, schemaNamePattern ?? "%") + " AND TABLE_NAME LIKE " + BindParameter (0, command, "TableNamePattern", null, tableNamePattern ?? "%") + " AND TABLE_TYPE = 'BASE TABLE'";
				DbDataReader reader = command.ExecuteReader ();
				while (reader.Read ()) yield return (string) reader[0];
				reader.Close ();
			}
			finally {
				context.Disconnect ();
			}
		}
		
		/// <summary>Returns the name of every view that matches the given schema and view name patterns.</summary>
		[DralenexException]
		public override IEnumerable<string> GetViewNames (string schemaNamePattern, string viewNamePattern)
		{
			DataContext context = CreateContext ();
			context.Connect ();
			try {
				DbCommand command = context.Connection.CreateCommand ();
				command.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA LIKE " + BindParameter (0, command, "SchemaName", null, schemaNamePattern ?? "%") + " AND TABLE_NAME LIKE " + BindParameter (0, command, "ViewNamePattern", null, viewNamePattern ?? "%") + " AND TABLE_TYPE = 'VIEW'";
				DbDataReader reader = command.ExecuteReader ();
				while (reader.Read ()) yield return (string) reader[0];
				reader.Close ();
			}
			finally {
				context.Disconnect ();
			}
		}

		#region Nested type: MySqlNativeSql

		/// <summary>The portable SQL system for <see cref="MySQLDataSource" />.</summary>
		public class MySqlNativeSql : AnsiNativeSql
		{
			/// <summary>Initializes a new instance of <see cref="MySqlNativeSql" />.</summary>
			public MySqlNativeSql (DataSource ds) : base (ds) { }
			
			/// <summary>Copies data from one table to a new table.</summary>
			public override void CopyTable (NativeSqlStatement sql, string existingSchemaName, string existingTableName, string newSchemaName, string newTableName)
			{
				DataSource ds = DataSource;
				// A schema name is written, with its trailing dot, only when one is given. Without
				// it the table name stands alone.
				sql.Sql ("CREATE TABLE ", (newSchemaName != null ? "" + ds.DelimitIdentifier (newSchemaName) + "." : ""), ds.DelimitIdentifier (newTableName));
				// The SELECT follows the new table name directly, so the new table takes its
				// columns and rows from the existing table in one statement.
				sql.Sql ("(SELECT * FROM ", (existingSchemaName != null ? "" + ds.DelimitIdentifier (existingSchemaName) + "." : ""), ds.DelimitIdentifier (existingTableName), ")");
			}
			
			/// <summary>Writes a separator between its last invocation and its next invocation. <c>";"</c>.</summary>
			public override void Separator (NativeSqlStatement sql)
			{
				sql.Sql (";");
			}
		}

		#endregion

		#region Other overrides

		/// <summary>Surrounds an identifier with the delimiter character(s). This is used to ensure that queries do not fail when an identifier is conflicts with a reserved word. This is not required for parameter names.</summary>
		/// <remarks>This surrounds the identifier with the '<c>`</c>' character.</remarks>
		public override string DelimitIdentifier (string identifier)
		{
			// Backticks inside the name are doubled, so "a`b" becomes `a``b` and cannot end the
			// quoted identifier early.
			return '`' + identifier.Replace ("`", "``") + '`';
		}

		#endregion
	}
	
	/// <summary>Data source for ODBC-supported databases.</summary>
	public sealed class OdbcDataSource : DataSource
	{
		public OdbcDataSource (Configuration configuration, string name, string connectionString, string dataProviderName, string transactionIsolationLevel, string access) : base (configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access)
		{
			// Plain ANSI SQL is used because the database behind the ODBC driver is not known.
			Sql = new AnsiNativeSql (this);
		}

		internal override string BindParameter (int parameterSetIndex, object parametersContext, string name, DbType? type, object value)
		{
			DbCommand command = (DbCommand) parametersContext;
			DbParameter parameter = command.CreateParameter ();
			if (value != null) parameter.Value = value; else parameter.Value = DBNull.Value;
			command.Parameters.Add (parameter);
			// ODBC placeholders are positional, so the parameter name is ignored and every call
			// adds a new parameter. The order of calls must therefore match the order of "?" marks
			// in the statement, and binding the same name twice adds two parameters.
			return "?";
		}

		/// <summary>The default .NET provider name for this data source. See <see cref="DataSource.DataProviderName" />.</summary>
		public override string DefaultDataProviderName { get { return "System.Data.Odbc"; } }
		
		#region Schema exploration
		
		/// <summary>Returns the name of every table that matches the given schema and table name patterns.</summary>
		[DralenexException]
		public override IEnumerable<string> GetTableNames (string schemaNamePattern, string tableNamePattern)
		{
			DataContext context = CreateContext ();
			context.Connect ();
			try {
				// The restriction array is catalog, schema, name. A null restriction means no
				// filter, so null patterns list everything the driver reports.
				DataTable table = context.Connection.GetSchema ("Tables", new string[] { null, schemaNamePattern, tableNamePattern });
				foreach (DataRow row in table.Rows)
					yield return (string) row["TABLE_NAME"];
			}
			finally {
				context.Disconnect ();
			}
		}
		
		/// <summary>Returns the name of every view that matches the given schema and view name patterns.</summary>
		[DralenexException]
		public override IEnumerable<string> GetViewNames (string schemaNamePattern, string viewNamePattern)
		{
			DataContext context = CreateContext ();
			context.Connect ();
			try {
				DataTable table = context.Connection.GetSchema ("Views", new string[] { null, schemaNamePattern, viewNamePattern });
				foreach (DataRow row in table.Rows)
					yield return (string) row["TABLE_NAME"];
			}
			finally {
				context.Disconnect ();
			}
		}
		
		#endregion
	}
}
