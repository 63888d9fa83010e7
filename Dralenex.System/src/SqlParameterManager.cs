using System; 
using System.Collections.Generic;
using System.Data;
namespace Dralenex.System
{
	/// <summary>
	/// An exception thrown to indicate that a specified SQL statement parameter was not found.
	/// </summary>
	public class SqlParameterNotFoundException : ApplicationException
	{
		/// <summary>
		/// Initializes an instance of the <see cref="SqlParameterNotFoundException"/> class.
		/// </summary>
		public SqlParameterNotFoundException() : base() {}
	}
	///////////////////////////////////////////////////////////////////////////
	// CLASSES
	///////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// An object that provides a convenient means of providing parameters to an SQL statement. 
	/// </summary>
	/// <remarks>
	/// <para>
	/// Currently, the SQL parameter provider only supports a single parameter set. While this
	/// is sufficient for most situations, you can derive from <see cref="ISqlParameterProvider"/>
	/// as an alternative.
	/// </para>
	/// </remarks>
	/// <example>
	/// <para>
	/// To set a parameter for an SQL statement using the SQL parameter manager, first create
	/// an instance of a class that implements the <see cref="ISqlCommandProvider"/> interface.
	/// By default, the SQL statement will use its own internal SQL parameter manager.
	/// </para>
	/// <code language="cs">
	/// NativeSqlStatement sql = new NativeSqlStatement();
	/// sql.SetParameter("Column1", "Foo");
	/// sql.ParsedSql = "SELECT Column1 FROM Table1 WHERE Column1 = {Column1}";
	/// </code>
	/// <para>
	/// However, you can also provide an alternative SQL parameter manager for an SQL statement
	/// by using its constructor. For example, you can use the SQL parameter manager provided by
	/// an <see cref="Transaction"/> object to allocate parameter values that are common across
	/// multiple SQL statements.
	/// </para>
	/// <code language="cs">
	/// // Create a new instance of the SqlDataSource class.
	/// SqlDataSource ds = new SqlDataSource();
	/// ds.ConnectionInfo.SetConnectionString(SqlClientFactory.Instance, "Data Source=localhost; Initial Catalog=Pubs; Integrated Security=True");
	///	
	/// // Create an instance of the Transaction class that will expose a SQL parameter manager.
	/// Transaction crossDataSourceTransaction = new Transaction();
	/// 
	/// NativeSqlStatement authorSql = new NativeSqlStatement("SELECT au_fname, au_lname FROM Authors WHERE au_id = {au_ID}", (ISqlParameterManager)crossDataSourceTransaction.SqlParameterManager);
	/// NativeSqlStatement titleSql = new NativeSqlStatement("SELECT title FROM Titles WHERE type = {Type}", (ISqlParameterManager)crossDataSourceTransaction.SqlParameterManager);
	/// </code>
	/// </example>
	/// <seealso cref="ISqlParameterProvider"/>
	public class SqlParameterManager : ISqlParameterManager, ISqlParameterProvider
	{
		private Dictionary<string, object> _Parameters;
		
		/// <summary>
		/// Initializes an instance of the <see cref="SqlParameterManager"/> class.
		/// </summary>
		public SqlParameterManager()
		{
			// Names compare case-insensitively, so "ID" and "id" are the same parameter and the
			// later value wins.
			_Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		}
		
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// Gets a value that indicates the type of a specified SQL parameter.
		/// </summary>
		/// <param name="name">
		/// A string value that specifies the name of the SQL parameter.
		/// </param>
		/// <returns>
		/// An enumerated value that specifies the type of the parameter.
		/// If the parameter is <c>null</c>, <c>null</c> is returned.
		/// </returns>
		/// <seealso cref="SqlParameterManager.GetParameterValue"/>
		/// <seealso cref="DbParameter.DbType"/>
		public DbType? GetParameterType(string name)
		{
			// The type is inferred from the current value in set 0. An unknown name throws here as
			// it does in GetParameterValue.
			return SqlStatement.ConvertTypeToDbType(GetParameterValue(name, 0));
		}
		/// <summary>
		/// Gets the value of a specified SQL parameter.
		/// </summary>
		/// <param name="name">
		/// A string value that specifies the name of the SQL parameter.
		/// </param>
		/// <param name="parameterSetIndex">
		/// A 32-bit, zero-based integer value that specifies the set of SQL parameters to
		/// provide to the SQL statement.
		/// <para>
		/// Currently, this parameter is unused.
		/// </para>
		/// </param>
		/// <returns>
		/// An <see cref="Object"/> that represents the value of the SQL parameter.
		/// </returns>
		public object GetParameterValue(string name, int parameterSetIndex)
		{
			// Only set 0 exists, and any other index throws NotSupportedException.
			if (parameterSetIndex != 0) {
				throw new NotSupportedException();
			}
			// An unknown name throws SqlParameterNotFoundException. A name set to null is found
			// and returns null.
			if (!_Parameters.ContainsKey(name)) {
				throw new SqlParameterNotFoundException();
			}
			return _Parameters[name];
		}
		
		/// <summary>
		/// Gets the number of parameter sets understood by the instance.
		/// <para>
		/// Currently, only a single parameter set is supported.
		/// </para>
		/// </summary>
		public int ParameterSetCount {get {return 1;}}
		
		/// <summary>
		/// Sets the value of an anonymous SQL parameter.
		/// </summary>
		/// <param name="value">
		/// An <see cref="Object"/> that represents the value of the SQL parameter to the SQL
		/// statement.
		/// </param>
		/// <returns>
		/// A string value that represents the placeholder parenthesized name for the anonymous
		/// SQL parameter created in the SQL parameter manager instance.
		/// </returns>
		/// <remarks>
		/// This feature is currently unsupported for SQL parameters previously defined in the
		/// Dralenex SQL parameter manager.
		/// </remarks>
		public string SetParameter(object value)
		{
			string name;
			
			// The search starts at the current count and moves up to the first free "P" name. With
			// P0 and P2 set, the count is 2, so P2 is tried and then P3 is taken.
			int index = _Parameters.Count;
			while (true) {
				name = "P" + index;
				if (!_Parameters.ContainsKey(name)) {
					break;
				}
				index++;
			}
			// This goes through the set-indexed overload, so the value lands in set 0 like a named
			// parameter.
			SetParameter(name, value, 0);
			return name;
		}
		/// <summary>
		/// Sets the value of a named SQL parameter.
		/// </summary>
		/// <param name="name">
		/// A string value that specifies the name of the SQL parameter.
		/// </param>
		/// <param name="value">
		/// An <see cref="Object"/> that represents the value of the SQL parameter to the SQL
		/// statement.
		/// </param>
		public void SetParameter(string name, object value)
		{
			// Always set 0, the only set this manager holds.
			SetParameter(name, value, 0);
		}
		
		/// <summary>
		/// Sets the value of a named SQL parameter.
		/// </summary>
		/// <param name="name">
		/// A string value that specifies the name of the SQL parameter.
		/// </param>
		/// <param name="value">
		/// An <see cref="Object"/> that represents the value of the SQL parameter to the SQL
		/// statement.
		/// </param>
		/// <param name="parameterSetIndex">
		/// A 32-bit, zero-based integer value that specifies the set of SQL parameters to
		/// provide to the SQL statement.
		/// <para>
		/// Currently, this parameter is unused.
		/// </para>
		/// </param>
		public void SetParameter(string name, object value, int parameterSetIndex)
		{
			if (parameterSetIndex != 0) {
				throw new NotSupportedException();
			}
			// Assigning through the indexer adds or replaces, so setting a name twice keeps the
			// last value.
			_Parameters[name] = value;
		}
	}
}
