/*
 * Builds a SqlTable query element from its template and fills its Results and ResultsIndex with
 * rows read from a configured data source. Execute first interprets the child column elements and
 * fills in a default schema. It may then answer from a stored query result and return early.
 * Otherwise it reads table or view metadata and lets a DataBufferBuilder supply the SELECT fields,
 * filters, groups and sorts. It then runs the statement inside a transaction and streams the rows
 * into the builder. A name containing any of % _ [ \ is a pattern that can match several tables
 * and views, from which one source is picked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Dralenex;
using Dralenex.System;
using static Dralenex.System.TemplateProperties.Checked;

namespace Dralenex.Select.Query
{
   /// <summary>
   /// Binds the class to the "Select.Query/SqlTable" template, with column elements as its
   /// children.
   /// </summary>
   [TemplateChildren(typeof(SqlTable.ColumnProperties))][Template("Select.Query/SqlTable")]
   public sealed class SqlTableProperties : QueryElementProperties
   {
      #region Fields

      /// <summary>
      /// When null, Execute replaces it with the data source's DefaultSchema; the result is part of
      /// the cache key and prefixes the FROM target.
      /// </summary>
      [OptionalTemplateAttribute]
      public string Schema;

      /// <summary>
      /// Honoured only when Name is not a pattern and at least one column was declared.
      /// </summary>
      [OptionalTemplateAttribute]
      public bool Cacheable;

      /// <summary>
      /// Overwritten on each Execute with the interpreted child elements; if none were declared and
      /// the query is not cached, one entry per source column is added.
      /// </summary>
      public List<SqlTable.ColumnProperties> Columns;

      #endregion

      #region Properties

      /// <summary>
      /// Key into context.Configuration.DataSources.
      /// </summary>
      [RequiredTemplateAttribute]
      [NotNull]
      [DataSourceExists]
      public string DataSource;

      /// <summary>
      /// Either a literal table or view name, or a pattern when it contains any character that
      /// _IsPattern looks for.
      /// </summary>
      [RequiredTemplateAttribute]
      [NotNull]
      public string Name;

      #endregion

      #region Interpreter

      public class Interpreter : TemplateInterpreter<SqlTableProperties>
      {
         /// <summary>
         /// The order of steps matters: columns and schema must be set before validation, the cache
         /// lookup and the schema reads. Both the SQL text and the buffer must exist before the
         /// connection opens.
         /// </summary>
         public override SqlTableProperties Execute(Template template, SqlTableProperties sqlTable, ITemplateContext context)
         {
            // Children are interpreted first so the SourceSql check and the column count used for
            // caching see them.
            sqlTable.Columns = new List<Dralenex.Select.Query.SqlTable.ColumnProperties>(
               ExecuteChildren<Dralenex.Select.Query.SqlTable.ColumnProperties>(template, context));

            //Validation...
            DataSource dataSource = context.Configuration.DataSources[sqlTable.DataSource];
            if (sqlTable.Schema == null)
               sqlTable.Schema = dataSource.DefaultSchema;
            bool isPattern = _IsPattern(sqlTable.Name);
            // A column with SourceSql combined with a pattern name fails here, before any metadata
            // is read or a connection is opened.
            foreach (SqlTable.ColumnProperties column in sqlTable.Columns)
            {
               if (column.SourceSql != null)
               {
                  if (isPattern)
                     throw new DralenexException(
                        "SourceSql cannot be used when the table name is a pattern.",
                        new IDralenexExceptionContext[0]);
               }
            }

            CachedQuery cachedQuery = null;
            bool cache = false;
            // The schema is already defaulted at this point; for example, data source "Main",
            // schema "dbo", name "Orders" gives "SqlTable::Main::dbo::Orders".
            string cacheKey = "SqlTable::" + sqlTable.DataSource + "::" + sqlTable.Schema + "::" + sqlTable.Name;
            if (sqlTable.Cacheable && !isPattern && sqlTable.Columns.Count != 0)
            {
               // cache comes back from this out parameter and starts false, so the cache-filling
               // branch further down can only run for a non-pattern name.
               cachedQuery = sqlTable.GetCachedQuery(cacheKey, out cache);
               // A filled entry is replayed into sqlTable and the method returns without touching
               // the database.
               if (cachedQuery != null && cachedQuery.Cached)
               {
                  cachedQuery.Execute(template, sqlTable, context, sqlTable.Columns.ConvertAll<ColumnProperties>((v) => v));
                  return sqlTable;
               }
            }

            DataContext dataContext = dataSource.CreateContext();
            List<string> sourceColumnNames = new List<string>();
            List<DataType> sourceColumnTypes = new List<DataType>();

            Dictionary<string, DataTable> tableSchemas = new Dictionary<string, DataTable>();
            Dictionary<string, DataTable> viewSchemas = new Dictionary<string, DataTable>();

            // sourceColumnNames and sourceColumnTypes stay parallel by index, and each schema row
            // describes one column.
            if (!isPattern)
            {
               DataTable tableSchema = dataSource.GetTableSchema(sqlTable.Schema, sqlTable.Name);
               tableSchemas.Add(sqlTable.Name, tableSchema);
               foreach (DataRow row in tableSchema.Rows)
               {
                  // List.Contains compares names case-sensitively, so the first occurrence of each
                  // exact name keeps its type.
                  if (!sourceColumnNames.Contains((string) row["ColumnName"]))
                  {
                     sourceColumnNames.Add((string) row["ColumnName"]);
                     sourceColumnTypes.Add((DataType) (Type) row["DataType"]);
                  }
               }
            }
            else
            {
               // All matching tables are read first and then the views, so when a name appears in
               // several of them, the type from the first one read wins.
               foreach (string tableName in dataSource.GetTableNames(sqlTable.Schema, sqlTable.Name))
               {
                  DataTable tableSchema = dataSource.GetTableSchema(sqlTable.Schema, tableName);
                  tableSchemas.Add(tableName, tableSchema);
                  foreach (DataRow row in tableSchema.Rows)
                  {
                     if (!sourceColumnNames.Contains((string) row["ColumnName"]))
                     {
                        sourceColumnNames.Add((string) row["ColumnName"]);
                        sourceColumnTypes.Add((DataType) (Type) row["DataType"]);
                     }
                  }
               }
               foreach (string viewName in dataSource.GetViewNames(sqlTable.Schema, sqlTable.Name))
               {
                  DataTable tableSchema = dataSource.GetTableSchema(sqlTable.Schema, viewName);
                  viewSchemas.Add(viewName, tableSchema);
                  foreach (DataRow row in tableSchema.Rows)
                  {
                     if (!sourceColumnNames.Contains((string) row["ColumnName"]))
                     {
                        sourceColumnNames.Add((string) row["ColumnName"]);
                        sourceColumnTypes.Add((DataType) (Type) row["DataType"]);
                     }
                  }
               }
            }
            // Also covers a literal table with no readable columns, not only a pattern that
            // matched nothing.
            if (sourceColumnNames.Count == 0)
               throw new DralenexException("No tables or views were found matching '" + (
                  sqlTable.Schema != null ? sqlTable.Schema + "." : "") + sqlTable.Name + "'.",
                  new IDralenexExceptionContext[0]);

            Dralenex.Select.Util.DataBufferBuilder dataBuffer;
            string onlyTable = null;

            NativeSqlStatement sql = new NativeSqlStatement();

            if (!cache)
            {
               bool hasSource = false;
               // With no declared columns, every source column becomes an output column named
               // after itself.
               if (sqlTable.Columns.Count == 0)
               {
                  foreach (string sqlName in sourceColumnNames)
                     sqlTable.Columns.Add(new SqlTable.ColumnProperties()
                     {
                        Name = sqlName
                     });
               }
               else
               {
                  // Computed columns are appended to the source lists so the buffer treats them
                  // like real columns; a missing Type defaults to "String".
                  foreach (SqlTable.ColumnProperties column in sqlTable.Columns)
                  {
                     if (column.SourceSql != null)
                     {
                        sourceColumnNames.Add(column.SourceName ?? column.Name);
                        sourceColumnTypes.Add((DataType) (column.Type ?? "String"));
                        hasSource = true;
                     }
                  }
               }

               dataBuffer = new Dralenex.Select.Util.DataBufferBuilder(sourceColumnNames, sourceColumnTypes,
                  sqlTable.Columns.ConvertAll<ColumnProperties>((v) => v), sqlTable.DefaultSelect, sqlTable.AutoSelect, sqlTable.AutoFilter, sqlTable.AutoSort,
                  sqlTable.RowFilter, sqlTable.Group, sqlTable.TransposeColumns, sqlTable.UserAccessCriteriaType, context);

               // The trimmed list holds only the source columns the buffer still needs, and it
               // drives the choice of table below.
               sourceColumnNames = new List<string>(dataBuffer.TrimSourceColumns());

               // Picks the table with the fewest columns that still has every needed column,
               // compared case-insensitively. For example, if A has 5 columns and B has 3 and both
               // qualify, B is used. Views are checked only when no table qualifies.
               if (isPattern && tableSchemas.Count + viewSchemas.Count > 0)
               {
                  int onlyTableColumnCount = int.MaxValue;
                  foreach (string tableName in tableSchemas.Keys)
                  {
                     DataTable tableSchema = tableSchemas[tableName];
                     bool hasAllColumns = true;
                     foreach (string columnName in sourceColumnNames)
                     {
                        bool found = false;
                        foreach (DataRow row in tableSchema.Rows)
                        {
                           if (columnName.Equals((string) row["ColumnName"], StringComparison.OrdinalIgnoreCase))
                           {
                              found = true;
                              break;
                           }
                        }
                        if (!found)
                        {
                           hasAllColumns = false;
                           break;
                        }
                     }
                     if (hasAllColumns && tableSchema.Rows.Count < onlyTableColumnCount)
                     {
                        onlyTable = tableName;
                        onlyTableColumnCount = tableSchema.Rows.Count;
                     }
                  }
                  if (onlyTable == null)
                  {
                     foreach (string viewName in viewSchemas.Keys)
                     {
                        DataTable viewSchema = viewSchemas[viewName];
                        bool hasAllColumns = true;
                        foreach (string columnName in sourceColumnNames)
                        {
                           bool found = false;
                           foreach (DataRow row in viewSchema.Rows)
                           {
                              if (columnName.Equals((string) row["ColumnName"], StringComparison.OrdinalIgnoreCase))
                              {
                                 found = true;
                                 break;
                              }
                           }
                           if (!found)
                           {
                              hasAllColumns = false;
                              break;
                           }
                        }
                        if (hasAllColumns && viewSchema.Rows.Count < onlyTableColumnCount)
                        {
                           onlyTable = viewName;
                           onlyTableColumnCount = viewSchema.Rows.Count;
                        }
                     }
                  }
               }
               // Falls back to the raw name, which for a pattern is the pattern text itself.
               if (onlyTable == null)
                  onlyTable = sqlTable.Name;

               List<string> sqlPassThroughFields = new List<string>();
               List<string> sqlPassThroughFilters = new List<string>();
               List<string> sqlPassThroughGroups = new List<string>();
               List<string> sqlPassThroughHavings = new List<string>();
               List<string> sqlPassThroughSorts = new List<string>();

               dataBuffer.SqlPassThrough(dataSource, sql.ParameterManager, sqlPassThroughFields, sqlPassThroughFilters,
                  sqlPassThroughGroups, sqlPassThroughHavings, sqlPassThroughSorts);

               // An empty field list becomes NULL so the statement still has a select list.
               sql.Sql("SELECT ", sqlPassThroughFields.Count > 0 ? sqlPassThroughFields : new List<string>() { "NULL"} );
               // Wraps the source in SELECT * plus each SourceSql expression, aliased and exposed
               // as "_", so outer fields and filters can refer to computed columns by name.
               if (hasSource)
               {
                  sql.Sql(" FROM (SELECT *");
                  foreach (Dralenex.Select.Query.SqlTable.ColumnProperties column in sqlTable.Columns)
                  {
                     if (column.SourceSql != null)
                        sql.Sql(SqlStatement.ContinueLine, ", (", column.SourceSql, ") AS ", dataSource.DelimitIdentifier(
                           column.SourceName ?? column.Name));
                  }
                  sql.Sql("        FROM ", sqlTable.Schema != null ? dataSource.DelimitIdentifier(sqlTable.Schema) + "." : "", dataSource.DelimitIdentifier(
                     onlyTable));
                  sql.Sql(SqlStatement.ContinueLine, ") _");
               }
               else
               {
                  sql.Sql(" FROM ", sqlTable.Schema != null ? dataSource.DelimitIdentifier(sqlTable.Schema) + "." : "", dataSource.DelimitIdentifier(
                     onlyTable));
               }
               // 0 = 1 yields column metadata but no rows, and filters, grouping, having and
               // sorting are left out.
               if (sqlTable.SchemaOnly)
               {
                  sql.Sql(" WHERE 0 = 1");
               }
               else
               {
                  // Several filters are parenthesised and ANDed, for example ["a > 1", "b = 2"]
                  // gives WHERE (a > 1) AND (b = 2); HAVING below is built the same way.
                  if (sqlPassThroughFilters.Count == 1)
                     sql.Sql(" WHERE ", sqlPassThroughFilters[0]);
                  else if (sqlPassThroughFilters.Count > 1)
                     sql.Sql(" WHERE (", string.Join(") AND (", sqlPassThroughFilters.ToArray()), ")");
                  if (sqlPassThroughGroups.Count > 0)
                     sql.Sql(" GROUP BY ", sqlPassThroughGroups);
                  if (sqlPassThroughHavings.Count == 1)
                     sql.Sql(" HAVING ", sqlPassThroughHavings[0]);
                  else if (sqlPassThroughHavings.Count > 1)
                     sql.Sql(" HAVING (", string.Join(") AND (", sqlPassThroughHavings.ToArray()), ")");
                  if (sqlPassThroughSorts.Count > 0)
                     sql.Sql(" ORDER BY ", sqlPassThroughSorts);
               }
            }
            else
            {
               // When the result is to be cached, every source column is selected explicitly
               // without pass-through filtering. The buffer gets one plain column per name, so the
               // stored data is not shaped by this element's own settings.
               bool hasSource = false;
               foreach (SqlTable.ColumnProperties column in sqlTable.Columns)
               {
                  if (column.SourceSql != null)
                  {
                     sourceColumnNames.Add(column.SourceName ?? column.Name);
                     sourceColumnTypes.Add((DataType) (column.Type ?? "String"));
                     hasSource = true;
                  }
               }
               dataBuffer = new Dralenex.Select.Util.DataBufferBuilder(sourceColumnNames, sourceColumnTypes, sourceColumnNames.ConvertAll<ColumnProperties>(
                  (string n) => new ColumnProperties() { Name = n }), true, false, false, false, null, false, false, null, context);

               sql.Sql("SELECT ", dataSource.DelimitIdentifiers(sourceColumnNames));
               if (hasSource)
               {
                  sql.Sql(" FROM (SELECT *");
                  foreach (Dralenex.Select.Query.SqlTable.ColumnProperties column in sqlTable.Columns)
                  {
                     if (column.SourceSql != null)
                        sql.Sql(SqlStatement.ContinueLine, ", (", column.SourceSql, ") AS ", dataSource.DelimitIdentifier(
                           column.SourceName ?? column.Name));
                  }
                  // Name is used directly because this branch is only reached for non-pattern
                  // names.
                  sql.Sql("        FROM ", sqlTable.Schema != null ? dataSource.DelimitIdentifier(sqlTable.Schema) + "." : "", dataSource.DelimitIdentifier(
                     sqlTable.Name));
                  sql.Sql(SqlStatement.ContinueLine, ") _");
               }
               else
               {
                  sql.Sql(" FROM ", sqlTable.Schema != null ? dataSource.DelimitIdentifier(sqlTable.Schema) + "." : "", dataSource.DelimitIdentifier(
                     sqlTable.Name));
               }
            }

            // The reader is closed before commit. Any failure rolls back and rethrows, and the
            // connection is always released.
            dataContext.Connect();
            try
            {
               dataContext.BeginTransaction();
               try
               {
                  DbCommand command;
                  DbDataReader dataReader;
                  dataContext.Execute(sql, out command, out dataReader);
                  bool abort = false;
                  try
                  {
                     // Sampling is turned off when caching so the stored result holds every row.
                     dataBuffer.BeginLoadData(sqlTable.SampleOnly && !cache, sqlTable.SampleSize);
                     while (dataReader.Read())
                     {
                        // A false return from LoadData stops reading early; the finally block then
                        // cancels the command so the server stops sending rows.
                        if (!dataBuffer.LoadData(dataSource.NormalizeRow(dataReader, sqlTable.Trim)))
                        {
                           abort = true;
                           break;
                        }
                     }
                     // Writes the finished rows and index directly into the element's fields.
                     dataBuffer.EndLoadData(out sqlTable.Results, out sqlTable.ResultsIndex);
                  }
                  catch
                  {
                     // On an exception the command is cancelled before the reader is closed in the
                     // finally block.
                     command.Cancel();
                     throw;
                  }
                  finally
                  {
                     if (abort)
                        command.Cancel();
                     dataReader.Close();
                  }
                  dataContext.CommitTransaction();
               }
               catch
               {
                  dataContext.RollbackTransaction();
                  throw;
               }
            }
            finally
            {
               dataContext.Disconnect();
            }

            // Stored only after a successful load and commit, with the element's real column
            // definitions.
            if (cache)
               sqlTable.CacheQuery(cacheKey, sqlTable, template, context, sqlTable.Columns.ConvertAll<ColumnProperties>(
               (v) => v));

            return sqlTable;
         }

         /// <summary>
         /// These are SQL LIKE wildcard and escape characters; any name containing one, even a
         /// plain underscore as in "order_items", is treated as a pattern.
         /// </summary>
         private bool _IsPattern(string value)
         {
            return value.IndexOfAny(new char[] { '%', '_', '[', '\\' }) != -1;
         }
      }
      #endregion
   }
}

namespace Dralenex.Select.Query.SqlTable
{
   /// <summary>
   /// Adds a raw SQL expression to the shared column definition; the element is read by
   /// DataTemplateInterpreter.
   /// </summary>
   [Template("Select.Query.SqlTable/Column", InterpreterType = typeof(Dralenex.System.DataTemplateInterpreter))]
   public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
   {
      #region Fields

      /// <summary>
      /// Inserted verbatim into the inner SELECT and aliased to SourceName or, when that is null,
      /// Name; it cannot be used when the table name is a pattern.
      /// </summary>
      [OptionalTemplateAttribute]
      public string SourceSql;
      #endregion
   }
}
