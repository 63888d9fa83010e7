/*
 * Provides Oracle-specific behaviour for a data source: it binds named parameters onto a
 * DbCommand, emitting colon-prefixed placeholders, and lists table and view names by querying
 * ALL_TABLES and ALL_VIEWS with LIKE patterns. The listing methods are iterators, so the
 * connection opens only when enumeration starts and closes when it ends or the enumerator is
 * disposed. Both build their SQL by calling BindParameter on the same command they execute.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Dralenex.System
   {
   public sealed class OracleDataSource : DataSource
      {
      public OracleDataSource
         (
         Configuration configuration,
         string name,
         string connectionString,
         string dataProviderName,
         string transactionIsolationLevel,
         string access
         )
         : base(configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access)
         {
         Sql = new AnsiNativeSql(this);
         }
      #region Overridden
      /// <summary>
      /// Adds a parameter only when ContainsParameter reports none by that name, so a repeated name
      /// keeps its first binding. The returned ":name" is the placeholder text spliced into the
      /// SQL. parameterSetIndex is not used here.
      /// </summary>
      internal override string BindParameter(int parameterSetIndex, object parametersContext, string name, DbType? type, object value)
         {
         if (parametersContext is DbCommand)
            {
            DbCommand command = (DbCommand)parametersContext;
            if (!ContainsParameter(command, name))
               {
               DbParameter parameter = command.CreateParameter();
               parameter.ParameterName = name;
               if (type != null)
                  {
                  parameter.DbType = (DbType)type;
                  }
               // A null value is stored as DBNull.Value, which ADO.NET providers require in order
               // to send SQL NULL.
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
            return ":" + name;
            }
         else
            {
            // Any context that is not a DbCommand, including null, is rejected.
            throw new NotSupportedException();
            }
         }
      public override string DefaultDataProviderName
         {
         get
            {
            return "System.Data.OracleClient";
            }
         }
      public override IEnumerable<string> GetTableNames(string schemaNamePattern, string tableNamePattern)
         {
         // Because this is an iterator, none of this runs until the first MoveNext. The finally
         // block disconnects after the last row, or when a foreach exits early and disposes the
         // enumerator.
         DataContext context = CreateContext();
         context.Connect();
         try
            {
            DbCommand command = context.Connection.CreateCommand();
            // A null pattern becomes "%", which matches everything. Backslash is the LIKE escape,
            // so a literal underscore is written as "\_". For example, schema null and table
            // "EMP%" lists every visible table whose name starts with EMP, across all owners.
            command.CommandText
               = "SELECT TABLE_NAME FROM ALL_TABLES WHERE OWNER LIKE "
               + BindParameter(0, command, "SchemaName", null, schemaNamePattern ?? "%")
               + " ESCAPE '\\' AND TABLE_NAME LIKE "
               + BindParameter(0, command, "TableNamePattern", null, tableNamePattern ?? "%")
               + "  ESCAPE '\\'";
            DbDataReader reader = command.ExecuteReader();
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
      public override IEnumerable<string> GetViewNames(string schemaNamePattern, string viewNamePattern)
         {
         DataContext context = CreateContext();
         context.Connect();
         try
            {
            DbCommand command = context.Connection.CreateCommand();
            // Mirrors GetTableNames, but reads ALL_VIEWS and its VIEW_NAME column.
            command.CommandText
               = "SELECT VIEW_NAME FROM ALL_VIEWS WHERE OWNER LIKE "
               + BindParameter(0, command, "SchemaName", null, schemaNamePattern ?? "%")
               + " ESCAPE '\\' AND VIEW_NAME LIKE "
               + BindParameter(0, command, "ViewNamePattern", null, viewNamePattern ?? "%")
               + "  ESCAPE '\\'";
            DbDataReader reader = command.ExecuteReader();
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
