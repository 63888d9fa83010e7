/*
 * Provides SQL Server catalog queries on top of DataSource: row counts for a table and name lists
 * for tables and views. Each query method opens a context connection, builds a command whose SQL
 * text embeds the placeholders returned by BindParameter, reads the result and disconnects in a
 * finally block. The constructor sets Sql to the SQL Server native SQL helper, so SQL built
 * through Sql uses that helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Dralenex.System;

namespace Dralenex.System
{
  public sealed class SQLServerDebugDataSource : DataSource
  {
    public SQLServerDebugDataSource(Configuration configuration, string name, string connectionString, string dataProviderName,
                    string transactionIsolationLevel, string access)
      : base(configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access)
    {
      Sql = new SQLServerDataSource.SQLServerNativeSql(this);
    }

    #region Override
    internal override string BindParameter(int parameterSetIndex, object parametersContext, string name, DbType? type, object value)
    {
      if (parametersContext is DbCommand)
      {
        DbCommand command = (DbCommand)parametersContext;
        if (!ContainsParameter(command, name))
        {
          DbParameter parameter = command.CreateParameter();
          parameter.ParameterName = name;
          if (type.HasValue)
          {
            parameter.DbType = type.Value;
          }
          if (value != null)
          {
            parameter.Value = value;
          }
          else
          {
            parameter.Value = DBNull.Value;
          }
          command.Parameters.Add(parameter);
        }
        return "@" + name;
      }
      throw new NotSupportedException();
    }

    public override string DefaultDataProviderName => "System.Data.SqlClient";

    public override string DefaultSchema => "dbo";

    [DralenexException]
    public override int GetTableCount(string schemaName, string tableName)
    {
      var context = CreateContext();
      context.Connect();
      try
      {
        var command = context.Connection.CreateCommand();
        // The major version is the text before the first dot, so "11.0.2100" gives 11 and queries
        // sysindexes, while "13.0.5026" gives 13 and sums sys.partitions. Index ids 0 and 1 are
        // the heap or clustered index, so each row is counted once.
        if (Convert.ToInt32(GetServerVersion().Split('.')[0]) < 12)
        {
          // With a null schema, only the delimited table name is passed, and OBJECT_ID resolves it
          // against the connection's default schema.
          command.CommandText = "SELECT rows FROM sysindexes WHERE id = OBJECT_ID(" +
                  BindParameter(0, command, "Object",
                    null, (schemaName != null ? DelimitIdentifier(schemaName) + "." : "") + DelimitIdentifier(tableName)) +
                  ") AND indid <= 1";
        }
        else
        {
          command.CommandText = "SELECT SUM(rows) FROM sys.partitions WHERE object_id = OBJECT_ID(" +
                  BindParameter(0, command, "Object",
                    null, (schemaName != null ? DelimitIdentifier(schemaName) + "." : "") + DelimitIdentifier(tableName)) +
                  ") AND index_id <= 1";
        }
        var reader = command.ExecuteReader();
        reader.Read();
        return Convert.ToInt32(reader.GetValue(0));
      }
      finally
      {
        context.Disconnect();
      }
    }

    [DralenexException]
    public override IEnumerable<string> GetTableNames(string schemaNamePattern, string tableNamePattern)
    {
      var context = CreateContext();
      context.Connect();
      try
      {
        var command = context.Connection.CreateCommand();
        // A null pattern becomes "%", which matches every name. Because of ESCAPE '\', callers
        // must prefix a literal % or _ with a backslash.
        command.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA LIKE " +
                BindParameter(0, command, "SchemaName", null, schemaNamePattern ?? "%") + @" ESCAPE '\' AND TABLE_NAME LIKE " +
                BindParameter(0, command, "TableNamePattern", null, tableNamePattern ?? "%") + @" ESCAPE '\' AND TABLE_TYPE = 'BASE TABLE'";
        var reader = command.ExecuteReader();
        while (reader.Read())
        {
          // Since this method is an iterator, the connection opens only when enumeration starts.
          // It closes when enumeration ends or the enumerator is disposed.
          yield return reader.GetString(0);
        }
      }
      finally
      {
        context.Disconnect();
      }
    }

    [DralenexException]
    public override IEnumerable<string> GetViewNames(string schemaNamePattern, string viewNamePattern)
    {
      var context = CreateContext();
      context.Connect();
      try
      {
        var command = context.Connection.CreateCommand();
        // This query is the same as the one in GetTableNames, but it filters on TABLE_TYPE 'VIEW'.
        command.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA LIKE " +
                BindParameter(0, command, "SchemaName", null, schemaNamePattern ?? "%") + @" ESCAPE '\' AND TABLE_NAME LIKE " +
                BindParameter(0, command, "ViewNamePattern", null, viewNamePattern ?? "%") + @" ESCAPE '\' AND TABLE_TYPE = 'VIEW'";
        var reader = command.ExecuteReader();
        while (reader.Read())
        {
          yield return reader.GetString(0);
        }
      }
      finally
      {
        context.Disconnect();
      }
    }
    #endregion
  }
}
