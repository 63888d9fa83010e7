/*
 * Builds SQL Server–specific SQL and runs SQL Server metadata queries for the shared data-source
 * layer. BindParameter turns a value into an inline literal, or into a named parameter on a
 * command or on a Batch. Compile walks every parameter set of a statement and renders each one
 * with the current Batch as its parameters context. It packs the rendered statements into commands
 * of bounded size. The metadata methods each open their own context, bind their filter values as
 * command parameters, and disconnect in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PostSharp.Aspects;

namespace Dralenex.System
{
	/// <summary>
	/// Data source for SQLServer databases.
	/// </summary>
	public sealed class SQLServerDataSource : DataSource
	{
		/// <summary>
		/// Nested class.
		/// </summary>
		public class SQLServerNativeSql : AnsiNativeSql
		{
			/// <summary>
			/// Constructor.
			/// </summary>
			public SQLServerNativeSql(DataSource ds) : base(ds)
			{
			}

			/// <summary>
			/// Appends SQL code for copying a table to another.
			/// </summary>
			/// <param name="sql">The SQL statement being built.</param>
			/// <param name="existingSchemaName">The schema of the table to copy.</param>
			/// <param name="existingTableName">The name of the table to copy.</param>
			/// <param name="newSchemaName">The schema of the copy.</param>
			/// <param name="newTableName">The name of the copy.</param>
			public override void CopyTable(NativeSqlStatement sql, string existingSchemaName, string existingTableName, string newSchemaName, string newTableName)
			{
				// The inherited data source supplies identifier delimiting for both table names.
				DataSource ds = DataSource;

				sql.Sql("SELECT *");
				// SELECT INTO creates the target table from the source rows, and a null schema
				// drops the prefix. For example, schema x and table t give the delimited x, a dot,
				// and then the delimited t.
				sql.Sql(" INTO ", newSchemaName != null ? ds.DelimitIdentifier(newSchemaName) + "." : "", ds.DelimitIdentifier(newTableName));
				sql.Sql(" FROM ", existingSchemaName != null ? ds.DelimitIdentifier(existingSchemaName) + "." : "", ds.DelimitIdentifier(existingTableName));
			}
		}

		/// <summary>
		/// Nested structure.
		/// </summary>
		private struct Batch
		{
			/// <summary>
			/// Variable.
			/// </summary>
			public global::System.Data.Common.DbCommand Command;
			/// <summary>
			/// Variable.
			/// </summary>
			public StringBuilder CommandText;
			/// <summary>
			/// Variable.
			/// </summary>
			public int StatementCount;

			/// <summary>
			/// Constructor.
			/// </summary>
			public Batch(DataContext dc)
			{
				// Every command in a batch runs on the context's connection and inherits its
				// timeout.
				Command = dc.Connection.CreateCommand();
				Command.CommandTimeout = dc.CommandTimeout;
				// Enlisting in the context's open transaction keeps batched statements inside that
				// transaction.
				if (dc.InTransaction)
					Command.Transaction = dc.Transaction;
				CommandText = new StringBuilder();
				StatementCount = 0;
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public SQLServerDataSource(Configuration configuration, string name, string connectionString, string dataProviderName, string transactionIsolationLevel, string access) : base(configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access)
			{ Sql = new SQLServerNativeSql(this); }

		/// <summary>
		/// See inherited.
		/// </summary>
		internal override string BindParameter(int parameterSetIndex, object parametersContext, string name, global::System.Data.DbType? type, object value)
		{
			// Null and DBNull become the literal NULL whatever the declared type.
			if (value == null || value == DBNull.Value)
				return "NULL";

			switch (type)
			{
				case global::System.Data.DbType.AnsiString:
				case global::System.Data.DbType.AnsiStringFixedLength:
				case global::System.Data.DbType.String:
				case global::System.Data.DbType.StringFixedLength:
					// Embedded quotes are doubled, so O'Brien becomes 'O''Brien'. A value that is
					// not a string throws on this cast.
					return "'" + ((string)value).Replace("'", "''") + "'";

				case global::System.Data.DbType.Date:
				// Date and Time values are cast to DateTime as well, so the value must be a
				// DateTime.
				case global::System.Data.DbType.DateTime:
				case global::System.Data.DbType.Time:
					// A fixed invariant ISO 8601 pattern with milliseconds keeps the literal
					// independent of the current culture and the session date format.
					return "'" + ((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";

				case global::System.Data.DbType.Byte:
				case global::System.Data.DbType.Currency:
				case global::System.Data.DbType.Decimal:
				case global::System.Data.DbType.Double:
				case global::System.Data.DbType.Int16:
				case global::System.Data.DbType.Int32:
				case global::System.Data.DbType.Int64:
				case global::System.Data.DbType.SByte:
				case global::System.Data.DbType.Single:
				case global::System.Data.DbType.UInt16:
				case global::System.Data.DbType.UInt32:
					// Invariant formatting keeps a dot as the decimal separator, so 1.5m becomes
					// 1.5. Types not listed, such as Boolean, Guid or UInt64, fall through to
					// parameter binding, and so does a null type.
					return Convert.ToString(value, CultureInfo.InvariantCulture);
			}

			if (parametersContext is Batch)
			{
				// Batch is a struct, so this is a copy of the caller's batch. Command and
				// CommandText are shared references, but StatementCount is the value at the moment
				// the batch was boxed.
				Batch batch = (Batch)parametersContext;

				// Each statement after the first gets its own suffix, so names do not clash.
				// Statement 1 binds @Id, and statement 2 binds @Id_2.
				name = "@" + name + (batch.StatementCount > 1 ? "_" + batch.StatementCount.ToString() : "");

				// If the name already exists on the command, the first parameter is kept and this
				// later value is ignored.
				if (!ContainsParameter(batch.Command, name))
				{
					global::System.Data.Common.DbParameter parameter = batch.Command.CreateParameter();
					parameter.ParameterName = name;
					if (type != null)
						parameter.DbType = (global::System.Data.DbType)type.Value;
					parameter.Value = value;
					batch.Command.Parameters.Add(parameter);
				}

				return name;
			}
			else if (parametersContext is global::System.Data.Common.DbCommand)
			{
				global::System.Data.Common.DbCommand command = (global::System.Data.Common.DbCommand)parametersContext;

				name = "@" + name;

				if (!ContainsParameter(command, name))
				{
					global::System.Data.Common.DbParameter parameter = command.CreateParameter();
					parameter.ParameterName = name;
					if (type != null)
						parameter.DbType = (global::System.Data.DbType)type.Value;
					parameter.Value = value;
					command.Parameters.Add(parameter);
				}

				return name;
			}
			else
				throw new NotSupportedException();
		}

		/// <summary>
		/// See inherited.
		/// </summary>
		internal override IEnumerable<global::System.Data.Common.DbCommand> Compile(DataContext dc, SqlStatement sql)
		{
			// This is a lazy iterator, so commands are built only as the caller enumerates them.
			Batch batch = new Batch(dc);
			for (int i = 0; i < sql.ParameterProvider.ParameterSetCount; i++)
			{
				// A full batch is flushed before the next statement is added. The limit is the
				// context's BatchSize, or else MaximumBatchSize; with a limit of 100, 250
				// parameter sets give batches of 100, 100 and 50.
				if (batch.StatementCount == (dc.BatchSize ?? MaximumBatchSize))
				{
					batch.Command.CommandText = batch.CommandText.ToString();
					yield return batch.Command;
					batch = new Batch(dc);
				}

				// Incrementing before rendering means the first statement renders with count 1,
				// which gives unsuffixed parameter names.
				batch.StatementCount++;

				batch.CommandText.Append(sql.ToString(this, i, batch));
				// A newline separates statements within one command text.
				batch.CommandText.Append("\n");
			}

			// With zero parameter sets nothing is yielded.
			if (batch.StatementCount > 0)
			{
				batch.Command.CommandText = batch.CommandText.ToString();
				yield return batch.Command;
			}
		}

		/// <summary>
		/// See inherited.
		/// </summary>
		public override string DefaultDataProviderName
			{ get { return "System.Data.SqlClient"; } }

		/// <summary>
		/// See inherited.
		/// </summary>
		public override string DefaultSchema
			{ get { return "dbo"; } }

		/// <summary>
		/// See inherited.
		/// </summary>
		[DralenexException]
		public override int GetTableCount(string schemaName, string tableName)
		{
			DataContext dc = CreateContext();
			dc.Connect();
			try
			{
				global::System.Data.Common.DbCommand cm = dc.Connection.CreateCommand();

				// SELECT rows FROM sysindexes WHERE id = OBJECT_ID('{OWNER.}TABLE') AND indid <= 1
				// SELECT SUM(rows) FROM sys.partitions WHERE object_id = OBJECT_ID('{OWNER.}TABLE') AND index_id <= 1
				if (Convert.ToInt32(GetServerVersion().Split('.')[0]) < 12)
					cm.CommandText = "SELECT rows FROM sysindexes WHERE id = OBJECT_ID(" +
						BindParameter(0, cm, "Object", null,
							(schemaName != null ? DelimitIdentifier(schemaName) + "." : "") +
							DelimitIdentifier(tableName)
						) +
						") AND indid <= 1"
					;
				else
					cm.CommandText = "SELECT SUM(rows) FROM sys.partitions WHERE object_id = OBJECT_ID(" +
						BindParameter(0, cm, "Object", null,
							(schemaName != null ? DelimitIdentifier(schemaName) + "." : "") +
							DelimitIdentifier(tableName)
						) +
						") AND index_id <= 1"
					;

				global::System.Data.Common.DbDataReader dr = cm.ExecuteReader();
				// Only the first row's first column is read.
				dr.Read();
				return Convert.ToInt32(dr.GetValue(0));
			}
			finally
			{
				// The connection is released even when the query throws.
				dc.Disconnect();
			}
		}

		/// <summary>
		/// See inherited.
		/// </summary>
		[DralenexException]
		public override IEnumerable<string> GetTableNames(string schemaNamePattern, string tableNamePattern)
		{
			// Being an iterator, this method connects only on the first MoveNext. Disconnect runs
			// when enumeration completes or the enumerator is disposed.
			DataContext dc = CreateContext();
			dc.Connect();
			try
			{
				global::System.Data.Common.DbCommand cm = dc.Connection.CreateCommand();
				cm.CommandText =
					"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA LIKE " +
					BindParameter(0, cm, "SchemaName", null, schemaNamePattern ?? "%") +
					" ESCAPE '\\' AND TABLE_NAME LIKE " +
					BindParameter(0, cm, "TableNamePattern", null, tableNamePattern ?? "%") +
					" ESCAPE '\\' AND TABLE_TYPE = 'BASE TABLE'"
				;

				global::System.Data.Common.DbDataReader dr = cm.ExecuteReader();
				while (dr.Read())
					yield return dr.GetString(0);
			}
			finally
			{
				dc.Disconnect();
			}
		}

		/// <summary>
		/// See inherited.
		/// </summary>
		[DralenexException]
		public override IEnumerable<string> GetViewNames(string schemaNamePattern, string viewNamePattern)
		{
			DataContext dc = CreateContext();
			dc.Connect();
			try
			{
				global::System.Data.Common.DbCommand cm = dc.Connection.CreateCommand();
				// This differs from GetTableNames only in filtering on VIEW instead of BASE TABLE.
				cm.CommandText =
					"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA LIKE " +
					BindParameter(0, cm, "SchemaName", null, schemaNamePattern ?? "%") +
					" ESCAPE '\\' AND TABLE_NAME LIKE " +
					BindParameter(0, cm, "ViewNamePattern", null, viewNamePattern ?? "%") +
					" ESCAPE '\\' AND TABLE_TYPE = 'VIEW'"
				;

				global::System.Data.Common.DbDataReader dr = cm.ExecuteReader();
				while (dr.Read())
					yield return dr.GetString(0);
			}
			finally
			{
				dc.Disconnect();
			}
		}

		/// <summary>
		/// See inherited.
		/// </summary>
		public override int MaximumBatchSize
			{ get { return 100; } }
	}
}
