/*
 * Wraps one configured database connection. The constructor resolves the data provider, the
 * transaction isolation level, the access attributes and three forms of the connection string,
 * with the password value resolved through Configuration.Passwords. Callers then get fresh
 * DataContext objects that run SqlStatement instances; every Execute overload creates its own
 * context and delegates to it. Compile turns a statement into commands on a context's connection.
 * The Normalize members map database values onto string, decimal and DateTime so rows look alike
 * across providers. Several virtual members throw NotSupportedException or return fixed defaults
 * here, so a subclass must supply them before they can be used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;

namespace Dralenex.System
{
  /// <summary>
  /// Supplies diagnostic name/value pairs to exception handling through GetExceptionContext.
  /// </summary>
  public class DataSource : IDralenexExceptionContext
  {
    private Configuration _Configuration;
    private string _Name;
    /// <summary>
    /// Connection string with the password value replaced by its resolved plain form; identical to
    /// the raw string when no password key is found.
    /// </summary>
    private string _ConnectionString;
    /// <summary>
    /// Connection string with the password key removed, used where the string may be shown, such as
    /// exception context.
    /// </summary>
    private string _SecureConnectionString;
    /// <summary>
    /// The connection string exactly as passed to the constructor.
    /// </summary>
    private string _RawConnectionString;
    private DataProvider _DataProvider;
    private IsolationLevel _TransactionIsolationLevel;
    private ImmutableList<string> _AccessAttributes;
    /// <summary>
    /// Null unless a subclass assigns it through the protected setter.
    /// </summary>
    private INativeSql _Sql;

    public DataSource(Configuration configuration, string name, string connectionString, string dataProviderName, string transactionIsolationLevel, string access)
    {
      this._Configuration = configuration;
      this._Name = name;
      // An empty provider name falls back to DefaultDataProviderName, which throws
      // NotSupportedException in this class, so the base type needs an explicit provider name.
      this._DataProvider = configuration.DataProviders[string.IsNullOrEmpty(dataProviderName) ? this.DefaultDataProviderName : dataProviderName];
      // Names match case-insensitively; empty, missing or unrecognised values all become
      // Serializable, e.g. "readcommitted" gives ReadCommitted and "Chaos" gives Serializable.
      if (!string.IsNullOrEmpty(transactionIsolationLevel))
      {
        if (transactionIsolationLevel.Equals("ReadCommitted", StringComparison.OrdinalIgnoreCase))
          this._TransactionIsolationLevel = IsolationLevel.ReadCommitted;
        else if (transactionIsolationLevel.Equals("ReadUncommitted", StringComparison.OrdinalIgnoreCase))
          this._TransactionIsolationLevel = IsolationLevel.ReadUncommitted;
        else if (transactionIsolationLevel.Equals("RepeatableRead", StringComparison.OrdinalIgnoreCase))
          this._TransactionIsolationLevel = IsolationLevel.RepeatableRead;
        else if (transactionIsolationLevel.Equals("Serializable", StringComparison.OrdinalIgnoreCase))
          this._TransactionIsolationLevel = IsolationLevel.Serializable;
        else if (transactionIsolationLevel.Equals("Snapshot", StringComparison.OrdinalIgnoreCase))
          this._TransactionIsolationLevel = IsolationLevel.Snapshot;
        else
          this._TransactionIsolationLevel = IsolationLevel.Serializable;
      }
      else
        this._TransactionIsolationLevel = IsolationLevel.Serializable;
      // The cast throws InvalidCastException if ParseAccess returns anything other than an
      // ImmutableList<string>.
      this._AccessAttributes = (ImmutableList<string>)HttpHandler.ParseAccess(access);
      // All three strings start equal, so they stay consistent when the constructor returns early
      // below.
      this._SecureConnectionString = this._ConnectionString = this._RawConnectionString = connectionString;
      // Parsing with the provider's own builder makes key names follow that provider's syntax.
      DbConnectionStringBuilder connectionStringBuilder = this._DataProvider.CreateConnectionStringBuilder();
      connectionStringBuilder.ConnectionString = connectionString;
      string key = null;
      // Takes the first key named Password or Pwd in any case.
      foreach (string keyName in connectionStringBuilder.Keys)
      {
        if (keyName.Equals("Password", StringComparison.OrdinalIgnoreCase) || keyName.Equals("Pwd", StringComparison.OrdinalIgnoreCase))
        {
          key = keyName;
          break;
        }
      }
      // Without a password key the three connection strings remain identical.
      if (key == null)
        return;
      // The stored value is first tried as a key into Configuration.Passwords; if that yields a
      // Password, its decrypted text replaces it, otherwise the literal value is used as is. E.g.
      // "Pwd=db1" with a MaskedPassword registered under "db1" connects with the decoded text.
      string plainPassword = (string)connectionStringBuilder[key];
      Password password = this.Configuration.Passwords[plainPassword];
      if (password != null)
        plainPassword = password.Decrypt();
      // The plain-password string must be built before the key is cleared; setting a builder key
      // to null removes it, so the second ToString omits the password entirely. Both strings come
      // from the builder, so their formatting may differ from the raw string.
      connectionStringBuilder[key] = plainPassword;
      this._ConnectionString = connectionStringBuilder.ToString();
      connectionStringBuilder[key] = null;
      this._SecureConnectionString = connectionStringBuilder.ToString();
    }

    public ImmutableList<string> AccessAttributes
    {
      get
      {
        return this._AccessAttributes;
      }
    }

    /// <summary>
    /// Throws here; parameter binding is left to subclasses.
    /// </summary>
    internal virtual string BindParameter(int parameterSetIndex, object parametersContext, string name, DbType? type, object value)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Lazily yields one command per parameter set, so commands are created only as the caller
    /// enumerates; a count of 3 gives three commands and 0 gives none. Each command joins the
    /// context's transaction when one is active, and sql.ToString receives the command so it can
    /// add that set's parameters while building the text.
    /// </summary>
    internal virtual IEnumerable<DbCommand> Compile(DataContext dc, SqlStatement sql)
    {
      for (int index = 0; index < sql.ParameterProvider.ParameterSetCount; ++index)
      {
        DbCommand command = dc.Connection.CreateCommand();
        command.CommandTimeout = dc.CommandTimeout;
        if (dc.InTransaction)
          command.Transaction = dc.Transaction;
        command.CommandText = sql.ToString(this, index, command);
        yield return command;
      }
    }

    public Configuration Configuration
    {
      get
      {
        return this._Configuration;
      }
    }

    public string ConnectionString
    {
      get
      {
        return this._ConnectionString;
      }
    }

    /// <summary>
    /// Case-insensitive match against parameters already on the command.
    /// </summary>
    protected bool ContainsParameter(DbCommand command, string name)
    {
      foreach (DbParameter parameter in (IEnumerable)command.Parameters)
      {
        if (parameter.ParameterName.Equals(name, StringComparison.OrdinalIgnoreCase))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Each call returns a new context; nothing is shared between calls.
    /// </summary>
    public DataContext CreateContext()
    {
      return new DataContext(this);
    }

    /// <summary>
    /// Returns the provider's new connection without assigning a connection string in this method.
    /// </summary>
    internal DbConnection CreateConnection()
    {
      return this._DataProvider.CreateConnection();
    }

    public virtual string DefaultDataProviderName
    {
      get
      {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Null means no default schema.
    /// </summary>
    public virtual string DefaultSchema
    {
      get
      {
        return null;
      }
    }

    /// <summary>
    /// Wraps in double quotes and doubles embedded quotes, e.g. my"tab becomes "my""tab".
    /// </summary>
    public virtual string DelimitIdentifier(string identifier)
    {
      return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Builds the list eagerly in input order, through the virtual DelimitIdentifier so subclass
    /// quoting applies.
    /// </summary>
    public IEnumerable<string> DelimitIdentifiers(IEnumerable<string> identifiers)
    {
      List<string> stringList = new List<string>();
      foreach (string identifier in identifiers)
        stringList.Add(this.DelimitIdentifier(identifier));
      return stringList;
    }

    /// <summary>
    /// Each Execute overload runs on its own new context, so consecutive calls share no context.
    /// </summary>
    public void Execute(SqlStatement sql)
    {
      this.CreateContext().Execute(sql);
    }

    public void Execute(SqlStatement sql, out DbDataReader dataReader)
    {
      this.CreateContext().Execute(sql, out dataReader);
    }

    public void Execute(SqlStatement sql, out DataTable dataTable)
    {
      this.CreateContext().Execute(sql, out dataTable);
    }

    public void Execute(SqlStatement sql, out DataRow dataRow)
    {
      this.CreateContext().Execute(sql, out dataRow);
    }

    public void Execute(SqlStatement sql, out DataBuffer dataBuffer)
    {
      this.CreateContext().Execute(sql, out dataBuffer);
    }

    public void Execute(SqlStatement sql, out DataBuffer dataBuffer, bool trim)
    {
      this.CreateContext().Execute(sql, out dataBuffer, trim);
    }

    public void Execute(SqlStatement sql, ref object o)
    {
      this.CreateContext().Execute(sql, ref o);
    }

    public void Execute(SqlStatement sql, ref object[] o)
    {
      this.CreateContext().Execute(sql, ref o);
    }

    public void Execute(SqlStatement sql, ref int n)
    {
      this.CreateContext().Execute(sql, ref n);
    }

    public void Execute(SqlStatement sql, ref string s)
    {
      this.CreateContext().Execute(sql, ref s);
    }

    public void Execute(SqlStatement sql, ref DateTime d)
    {
      this.CreateContext().Execute(sql, ref d);
    }

    public NameValueCollection GetExceptionContext()
    {
      // Uses the secure string so the password never appears in exception details.
      return new NameValueCollection() { { "Data Source Name", this._Name }, { "Connection String", this.SecureConnectionString }, { "Data Provider", this._DataProvider.Name } };
    }

    public string GetServerVersion()
    {
      // Disconnect runs in finally, so the connection is closed even if reading ServerVersion
      // throws.
      DataContext context = this.CreateContext();
      context.Connect();
      try
      {
        return context.Connection.ServerVersion;
      }
      finally
      {
        context.Disconnect();
      }
    }

    public virtual IEnumerable<string> GetTableNames(string schemaNamePattern, string tableNamePattern)
    {
      throw new NotSupportedException();
    }

    [DralenexException]
    public virtual int GetTableCount(string schemaName, string tableName)
    {
      DataContext context = this.CreateContext();
      context.Connect();
      int count;
      try
      {
        DbCommand command = context.Connection.CreateCommand();
        // The schema prefix is added only when schemaName is non-null, e.g. "dbo" and "T" give
        // SELECT COUNT(*) FROM "dbo"."T". The first column of the first row is read as an Int32.
        command.CommandText = "SELECT COUNT(*) FROM " + (schemaName != null ? this.DelimitIdentifier(schemaName) + "." : "") + this.DelimitIdentifier(tableName);
        DbDataReader dbDataReader = command.ExecuteReader();
        dbDataReader.Read();
        count = dbDataReader.GetInt32(0);
      }
      finally
      {
        context.Disconnect();
      }
      return count;
    }

    [DralenexException]
    public virtual DataTable GetTableSchema(string schemaName, string tableName)
    {
      DataContext context = this.CreateContext();
      context.Connect();
      DataTable schemaTable;
      try
      {
        DbCommand command = context.Connection.CreateCommand();
        command.CommandText = "SELECT * FROM " + (schemaName != null ? this.DelimitIdentifier(schemaName) + "." : "") + this.DelimitIdentifier(tableName);
        // SchemaOnly returns column metadata without fetching rows.
        DbDataReader dbDataReader = command.ExecuteReader(CommandBehavior.SchemaOnly);
        schemaTable = dbDataReader.GetSchemaTable();
      }
      finally
      {
        context.Disconnect();
      }
      return schemaTable;
    }

    public virtual IEnumerable<string> GetViewNames(string schemaNamePattern, string viewNamePattern)
    {
      throw new NotSupportedException();
    }

    public virtual int MaximumBatchSize
    {
      get
      {
        // One statement per batch unless a subclass raises it.
        return 1;
      }
    }

    public string Name
    {
      get
      {
        return this._Name;
      }
    }

    /// <summary>
    /// Normalizes the list in place, element by element.
    /// </summary>
    public static void NormalizeRow(List<object> row, bool trim)
    {
      for (int index = 0; index < row.Count; ++index)
        row[index] = DataSource.NormalizeValue(row[index], trim);
    }

    /// <summary>
    /// Normalizes the array in place, element by element.
    /// </summary>
    public static void NormalizeRow(object[] row, bool trim)
    {
      for (int index = 0; index < row.Length; ++index)
        row[index] = DataSource.NormalizeValue(row[index], trim);
    }

    /// <summary>
    /// Database nulls are left as null in the new array, so DBNull never reaches the caller.
    /// Integer types become decimal and TimeSpan becomes DateTime.MinValue plus the span, e.g.
    /// 01:30 gives 0001-01-01 01:30. Other types, including byte, uint and ulong, pass through
    /// unchanged.
    /// </summary>
    public virtual object[] NormalizeRow(DbDataReader dataReader, bool trim)
    {
      object[] row = new object[dataReader.FieldCount];
      for (int index = 0; index < row.Length; ++index)
      {
        if (!dataReader.IsDBNull(index))
        {
          Type fieldType = dataReader.GetFieldType(index);
          if (fieldType == typeof (string))
            row[index] = DataSource.NormalizeStringValue(dataReader.GetString(index), trim);
          else if (fieldType == typeof (Decimal))
            row[index] = dataReader.GetDecimal(index);
          else if (fieldType == typeof (DateTime))
            row[index] = dataReader.GetDateTime(index);
          else if (fieldType == typeof (int) || fieldType == typeof (long) || (fieldType == typeof (short) || fieldType == typeof (ushort)) || fieldType == typeof (sbyte))
            row[index] = Convert.ToDecimal(dataReader.GetValue(index));
          else if (fieldType == typeof (TimeSpan))
            row[index] = DateTime.MinValue.Add((TimeSpan) dataReader.GetValue(index));
          else
            row[index] = dataReader.GetValue(index);
        }
      }
      return row;
    }

    /// <summary>
    /// Reports the type NormalizeRow and NormalizeValue produce for a given source type, using the
    /// same mapping.
    /// </summary>
    public virtual Type NormalizeType(Type type)
    {
      if (type == typeof (string) || type == typeof (Decimal) || type == typeof (DateTime))
        return type;
      if (type == typeof (int) || type == typeof (long) || (type == typeof (short) || type == typeof (ushort)) || type == typeof (sbyte))
        return typeof (Decimal);
      if (type == typeof (TimeSpan))
        return typeof (DateTime);
      return type;
    }

    /// <summary>
    /// Empty results become null: "  " with trim gives null, without trim stays "  ", and "" gives
    /// null either way.
    /// </summary>
    public static string NormalizeStringValue(string value, bool trim)
    {
      if (value != null)
      {
        if (trim)
          value = value.Trim();
        if (value == "")
          value = null;
      }
      return value;
    }

    /// <summary>
    /// Applies the reader mapping to already-boxed values; null, decimal and DateTime are returned
    /// unchanged.
    /// </summary>
    public static object NormalizeValue(object value, bool trim)
    {
      if (value != null)
      {
        Type type = value.GetType();
        if (type != typeof (Decimal) && type != typeof (DateTime))
        {
          if (type == typeof (string))
            value = DataSource.NormalizeStringValue((string) value, trim);
          else if (type == typeof (int) || type == typeof (long) || (type == typeof (short) || type == typeof (ushort)) || type == typeof (sbyte))
            value = Convert.ToDecimal(value);
          else if (type == typeof (TimeSpan))
            value = DateTime.MinValue.Add((TimeSpan) value);
        }
      }
      return value;
    }

    public string RawConnectionString
    {
      get
      {
        return this._RawConnectionString;
      }
    }

    public string SecureConnectionString
    {
      get
      {
        return this._SecureConnectionString;
      }
    }

    public INativeSql Sql
    {
      get
      {
        return this._Sql;
      }
      protected set
      {
        this._Sql = value;
      }
    }

    public IsolationLevel TransactionIsolationLevel
    {
      get
      {
        return this._TransactionIsolationLevel;
      }
    }
  }
}
