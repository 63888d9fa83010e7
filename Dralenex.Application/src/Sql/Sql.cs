using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Dralenex.System;

namespace Dralenex.Application.Sql
{
  #region SqlProperties
  /// <summary>
  /// Opens one connection shared by all child statements, backups and restores through the
  /// scope-local $DataContext.
  /// </summary>
  [Template("Application/Sql")]
  [TemplateChildren(new Type[] { typeof(SqlElementProperties) })]
  public class SqlProperties : ApplicationElementProperties
  {
    [TemplateProperties.Checked.DataSourceExists]
    [RequiredTemplateAttribute]
    public string DataSource;

    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<SqlProperties>
    {
      public override SqlProperties Execute(Template template, SqlProperties sql, ITemplateContext context)
      {
        //Retrieve the specified data source from the configuration
        DataSource dataSource = context.Configuration.DataSources[sql.DataSource];

        //Create a new data context from the data source object
        DataContext dataContext = dataSource.CreateContext();

        //Connect the data context to the underlying connection
        dataContext.Connect();

        //In a disposable scope
        try
        {
          // Disconnect runs in the outer finally, after the scope has ended, so the connection is
          // closed even if a child throws.
          using (TemplateContextScope scope = context.BeginScope())
          {
            //Set the special data context variable to the value of the data context
            scope["$DataContext", localOnly: true] = dataContext;

            //Execute the children of the sql element
            ExecuteChildren<SqlElementProperties>(template, context);
          }
        }
        finally
        {
          //Disconnect the data context
          dataContext.Disconnect();
        }

        return sql;
      }
    }

    #endregion
  }
  #endregion

  #region SqlElementProperties
  public class SqlElementProperties : TemplateProperties
  {
  }
  #endregion

  #region StatementsProperties
  [Template("Application.Sql/Statements")]
  [TemplateChildren(new Type[] { typeof(SqlElementProperties) })]
  public class StatementsProperties : SqlElementProperties
  {
    [TemplateProperties.Checked.NotNull]
    [RequiredTemplateAttribute]
    public List<ScriptValue> Items;

    [TemplateProperties.Checked.NotNull]
    [RequiredTemplateAttribute]
    public Identifier Identifier;

    [OptionalTemplateAttribute]
    public Identifier IndexIdentifier;

    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<StatementsProperties>
    {
      public override StatementsProperties Execute(Template template, StatementsProperties statements, ITemplateContext context)
      {
        int index = 0;
        using (TemplateContextScope scope = context.BeginScope())
        {
          foreach (ScriptValue item in statements.Items)
          {
            // The cast to string tests whether an index name was supplied; without one only the
            // item variable is set.
            if ((string)statements.IndexIdentifier != null) { scope[statements.IndexIdentifier] = index; }
            scope[statements.Identifier] = item.AsObject();
            // Children run once per item in the same scope, so each iteration overwrites the
            // previous item and index values.
            ExecuteChildren<SqlElementProperties>(template, context);
            index++;
          }
        }

        return statements;
      }
    }

    #endregion
  }
  #endregion

  #region TransactionProperties
  [Template("Application.Sql/Transaction")]
  [TemplateChildren(new Type[] { typeof(SqlElementProperties) })]
  public class TransactionProperties : SqlElementProperties
  {
    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<TransactionProperties>
    {
      public override TransactionProperties Execute(Template template, TransactionProperties transaction, ITemplateContext context)
      {
        //Retrieve the data context from the context
        DataContext dataContext = (DataContext)context["$DataContext", localOnly: true];

        //Create a transaction
        dataContext.BeginTransaction();

        //Execute the children, rolling back on error
        try
        {
          ExecuteChildren<SqlElementProperties>(template, context);
          dataContext.CommitTransaction();
        }
        catch
        {
          // Any child failure rolls back all statements run since BeginTransaction before the
          // exception continues upward.
          dataContext.RollbackTransaction();
          throw;
        }

        return transaction;
      }
    }

    #endregion
  }
  #endregion

  #region StatementProperties
  [Template("Application.Sql/Statement")]
  public class StatementProperties : SqlElementProperties
  {
    [TemplateInnerText]
    public string Sql;

    [OptionalTemplateAttribute]
    public int Timeout = 30;

    [OptionalTemplateAttribute]
    public bool Transaction = true;

    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<StatementProperties>
    {
      public override StatementProperties Execute(Template template, StatementProperties statement, ITemplateContext context)
      {
        //Retrieve the data context from the context
        DataContext dataContext = (DataContext)context["$DataContext", localOnly: true];

        // An empty element does nothing, so Timeout is not applied to the shared context in that
        // case.
        if (statement.Sql != null)
        {
          //Create a sql statement for the sql string in the statement element
          SqlStatement sql = new NativeSqlStatement(statement.Sql, new SqlParameterProvider(context));

          //Set the command timeout to the value specified in the statement element
          dataContext.CommandTimeout = statement.Timeout;

          //Execute the statement
          dataContext.Execute(sql, statement.Transaction);
        }

        return statement;
      }

      /// <summary>
      /// Provides values for SQL parameters referenced in SQL strings
      /// </summary>
      private class SqlParameterProvider : ISqlParameterProvider
      {
        /// <summary>
        /// The scope of the parameters
        /// </summary>
        private ITemplateContext _Context;

        /// <summary>
        /// Creates a new input parameter provider from a template context
        /// </summary>
        /// <param name="context">The context exposing the parameters provided by the parameter provider</param>
        public SqlParameterProvider(ITemplateContext context) { _Context = context; }

        /// <summary>
        /// Retrieves the data type for a dynamic SQL parameter
        /// </summary>
        /// <param name="name">The name of the SQL parameter</param>
        /// <returns>The data type for the SQL parameter</returns>
        public DbType? GetParameterType(string name)
        {
          //Convert the parameter value to a type
          return NativeSqlStatement.ConvertTypeToDbType(GetParameterValue(name, 0));
        }

        /// <summary>
        /// Retrieves the data value for a dynamic SQL parameter
        /// </summary>
        /// <param name="name">The name of the SQL parameter</param>
        /// <returns>The data value for the SQL parameter</returns>
        public object GetParameterValue(string name, int parameterSetIndex)
        {
          //Only a single parameter set is supported
          if (parameterSetIndex != 0) { throw new NotSupportedException(); }

          //Retrieve the specified value from the context
          object parameterValue = _Context[name];

          //If the value is a script then evaluate it to obtain the parameter value
          if (parameterValue is Script) { return ScriptInterpreter.Evaluate((Script)parameterValue, _Context).AsObject(); }

          //Otherwise return the value as the parameter value
          return parameterValue;
        }

        /// <summary>
        /// A statement cannot support parameter sets
        /// </summary>
        public int ParameterSetCount { get { return 1; } }
      }
    }

    #endregion
  }
  #endregion

  #region BackupProperties
  [Template("Application.Sql/Backup")]
  public class BackupProperties : SqlElementProperties
  {
    [OptionalTemplateAttribute]
    public string Schema;

    [RequiredTemplateAttribute]
    public string Name;

    [OptionalTemplateAttribute]
    public string BackupName;

    [OptionalTemplateAttribute]
    public bool Drop;

    [OptionalTemplateAttribute]
    public int Timeout = 30;

    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<BackupProperties>
    {
      public override BackupProperties Execute(Template template, BackupProperties backup, ITemplateContext context)
      {
        DataContext dataContext = (DataContext)context["$DataContext", localOnly: true];
        DataSource dataSource = dataContext.DataSource;

        // With no BackupName, table "Orders" is backed up to "Orders_bak"; Restore uses the same
        // rule so the two pair up by default.
        string backupName = backup.BackupName ?? backup.Name + "_bak";

        //Determine whether the table exists or not
        bool tableExists = new List<string>(dataSource.GetTableNames(backup.Schema, backup.Name)).Count > 0;

        //Determine whether the backup table exists or not
        bool backupTableExists = new List<string>(dataSource.GetTableNames(backup.Schema, backupName)).Count > 0;

        //If the table exists and a backup table doesn't
        if (tableExists && !backupTableExists)
        {
          //Create a sql statement to copy the table
          NativeSqlStatement sql = new NativeSqlStatement();
          dataSource.Sql.CopyTable(sql, backup.Schema, backup.Name, backup.Schema, backupName);

          //If requested then drop the table after copying it
          if (backup.Drop)
          {
            // The copy and drop go out as one statement, so the drop happens only as part of the
            // same execution as the copy.
            sql.Separator(dataSource);
            sql.Sql("DROP TABLE ", backup.Schema != null ? dataSource.DelimitIdentifier(backup.Schema) + "." : "", dataSource.DelimitIdentifier(backup.Name));
          }

          //Execute the copy table sql statement
          dataContext.CommandTimeout = backup.Timeout;
          dataContext.Execute(sql);
        }
        else if (tableExists)
        {
          //If the backup already exists and the table should be dropped then do so
          if (backupTableExists && backup.Drop)
          {
            //Create a sql statement to drop the table
            NativeSqlStatement sql = new NativeSqlStatement();
            sql.Sql("DROP TABLE ", backup.Schema != null ? dataSource.DelimitIdentifier(backup.Schema) + "." : "", dataSource.DelimitIdentifier(backup.Name));

            //Execute the drop table sql statement
            dataContext.CommandTimeout = backup.Timeout;
            dataContext.Execute(sql);
          }
        }

        return backup;
      }
    }

    #endregion
  }
  #endregion

  #region RestoreProperties
  [Template("Application.Sql/Restore")]
  [TemplateChildren(new Type[] { typeof(Restore.PreStatementProperties), typeof(Restore.PostStatementProperties), typeof(Restore.RenameProperties) })]
  public class RestoreProperties : SqlElementProperties
  {
    [OptionalTemplateAttribute]
    public string Schema;

    [RequiredTemplateAttribute]
    public string Name;

    [OptionalTemplateAttribute]
    public string BackupName;

    [OptionalTemplateAttribute]
    public int Timeout = 30;

    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<RestoreProperties>
    {
      public override RestoreProperties Execute(Template template, RestoreProperties restore, ITemplateContext context)
      {
        DataContext dataContext = (DataContext)context["$DataContext", localOnly: true];

        DataSource dataSource = dataContext.DataSource;

        string backupName = restore.BackupName ?? restore.Name + "_bak";

        //Determine whether the table exists or not
        bool tableExists = new List<string>(dataSource.GetTableNames(restore.Schema, restore.Name)).Count > 0;

        //Determine whether the backup table exists or not
        bool backupTableExists = new List<string>(dataSource.GetTableNames(restore.Schema, backupName)).Count > 0;

        //If both tables exist then restore the backup table to the current table
        if (tableExists)
        {
          if (backupTableExists)
          {
            //Retrieve table schemas for the current table and the backup table
            DataTable tableSchema = dataSource.GetTableSchema(restore.Schema, restore.Name);
            DataTable backupTableSchema = dataSource.GetTableSchema(restore.Schema, backupName);

            //Create lists of the columns projected for insert and select
            List<string> insertColumns = new List<string>();
            List<string> selectColumns = new List<string>();

            //Execute rename elements to obtain a list of column name translations
            IEnumerable<Restore.RenameProperties> renames = ExecuteChildren<Restore.RenameProperties>(template, context);

            //Iterate over the rows of the table schema
            foreach (DataRow tableSchemaRow in tableSchema.Rows)
            {
              //Obtain the column name
              string columnName = (string)tableSchemaRow["ColumnName"];

              //Create a list of names that the column has in the current table and the backup table
              List<string> potentialColumnNames = new List<string>() { columnName };

              //Iterate over the renames
              foreach (Restore.RenameProperties rename in renames)
              {
                //If there's a relevant rename then 
                if (rename.To.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                  //Add the potential column name to the list and exit the loop
                  potentialColumnNames.Add(rename.From);
                  // Only the first rename targeting a column is used.
                  break;
                }
              }

              //Iterate over the rows of the backup table schema
              foreach (DataRow backupTableSchemaRow in backupTableSchema.Rows)
              {
                //Obtain the column name
                string backupColumnName = (string)backupTableSchemaRow["ColumnName"];

                //If the current column name is potentially represented in the backup table
                //then make the match in the select and insert lists
                if (potentialColumnNames.FindIndex(delegate(string c) { return c.Equals(backupColumnName, StringComparison.OrdinalIgnoreCase); }) != -1)
                {
                  //Add the current table to the insert columns and the backup table to the select columns
                  insertColumns.Add(columnName);
                  // The lists grow in step, so position i in the insert list is filled from
                  // position i in the select list.
                  selectColumns.Add(backupColumnName);

                  //Exit the loop
                  break;
                }
              }
            }

            //Execute prestatements
            ExecuteChildren<Restore.PreStatementProperties>(template, context);

            //Insert the new table
            {
              //Create an insert..into..select statement
              NativeSqlStatement insertInto = new NativeSqlStatement();
              // Rows are appended to the current table; existing rows are not removed here.
              insertInto.Sql("INSERT INTO ", restore.Schema != null ? dataSource.DelimitIdentifier(restore.Schema) + "." : "", dataSource.DelimitIdentifier(restore.Name), " (", dataSource.DelimitIdentifiers(insertColumns), ")");
              insertInto.Sql("SELECT ", dataSource.DelimitIdentifiers(selectColumns));
              insertInto.Sql(" FROM ", restore.Schema != null ? dataSource.DelimitIdentifier(restore.Schema) + "." : "", dataSource.DelimitIdentifier(backupName));
              
              //Append a separator token
              insertInto.Separator(dataSource);

              //Append a drop statement
              insertInto.Sql("DROP TABLE ", restore.Schema != null ? dataSource.DelimitIdentifier(restore.Schema) + "." : "", dataSource.DelimitIdentifier(backupName));

              //Execute the insert..into..select statement
              dataContext.CommandTimeout = restore.Timeout;
              dataContext.Execute(insertInto);
            }

            //Execute poststatements
            ExecuteChildren<Restore.PostStatementProperties>(template, context);
          }
        }

        return restore;
      }
    }

    #endregion
  }
  #endregion
}

namespace Dralenex.Application.Sql.Restore
{
  #region PreStatementProperties
  /// <summary>
  /// Shares the Statement interpreter; only the element name sets when it runs during a restore.
  /// </summary>
  [Template("Application.Sql.Restore/PreStatement", InterpreterType = typeof(StatementProperties.Interpreter))]
  public class PreStatementProperties : StatementProperties
  {
  }
  #endregion

  #region PostStatementProperties
  [Template("Application.Sql.Restore/PostStatement", InterpreterType = typeof(StatementProperties.Interpreter))]
  public class PostStatementProperties : StatementProperties
  {
  }
  #endregion

  #region RenameProperties
  /// <summary>
  /// Holds only From and To; the restore reads them to map old column names to new ones.
  /// </summary>
  [Template("Application.Sql.Restore/Rename", InterpreterType = typeof(DataTemplateInterpreter))]
  public class RenameProperties : TemplateProperties
  {
    [RequiredTemplateAttribute]
    public string From;

    [RequiredTemplateAttribute]
    public string To;
  }
  #endregion
}
