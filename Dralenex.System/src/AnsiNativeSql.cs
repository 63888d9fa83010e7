using System;
namespace Dralenex.System
{
	/// <summary>
	/// An object that represents the ANSI SQL statement dialect. 
	/// </summary>
	/// <remarks>
	/// <para>
	/// Although it is specific to neither a specific database provider syntax nor even specific
	/// grammar, the <see cref="AnsiNativeSql"/> class allows standard v92 SQL syntax and generic
	/// clr execution on command and column objects and other methods not functional for database
	/// applications, and which all core dialects can derive from.
	/// </para>
	/// <para>
	/// Using the <see cref="AnsiNativeSql"/> class as a template structure for your own
	/// native SQL dialect allows the derived grammar to be used across different database
	/// providers, by overriding only the methods that are not valid for a feature requested
	/// by an app-side invocation of a global application method that is not supported by the
	/// native driver for a specified database. Anything that is compatible can be included
	/// in the derived class for the database platform to which it applies, with such an
	/// addition to its grammar also applicable to other database platforms.
	/// </para>
	/// </remarks>
	public class AnsiNativeSql : INativeSql
	{
		/// <summary>
		/// The data source this dialect was built for. It is set once by the constructor and
		/// exposed read-only through DataSource.
		/// </summary>
		private DataSource _DataSource;

		/// <summary>
		/// Initializes an instance of the <see cref="AnsiNativeSql"/> class.
		/// </summary>
		/// <param name="ds">
		/// The data source on which to create the new instance.
		/// </param>
		public AnsiNativeSql(DataSource ds)
		{
			// There is no null check, so a null data source is stored as given and only shows up
			// when DataSource is read.
			this._DataSource = ds;
		}
		
		/// <summary>
		/// Parses a DDL SQL statement to create a new table with the structure and optionally the
		/// content copied from an existing table.
		/// </summary>
		/// <param name="sql">
		/// The SQL statement object on which to invoke the method to cause it to derive a SQL
		/// command test from.
		/// </param>
		/// <param name="existingSchemaName">
		/// A string value that specifies the schema of the existing table.
		/// </param>
		/// <param name="existingTableName">
		/// A string value that specifies the name of the existing table.
		/// </param>
		/// <param name="newSchemaName">
		/// A string value that specifies the schema of the existing table.
		/// </param>
		/// <param name="newTableName">
		/// A string value that specifies the name of the new table to create.
		/// </param>
		/// <seealso cref="NativeSqlStatement"/>
		public virtual void CopyTable(NativeSqlStatement sql, string existingSchemaName, string existingTableName, string newSchemaName, string newTableName)
		{
			// The base dialect offers no table copy. Any dialect that does not override this
			// method throws NotSupportedException to every caller, whatever the arguments.
			throw new NotSupportedException();
		}
		//////////////////////////////////////////////////////////////////////
		// PROPERTIES
		//////////////////////////////////////////////////////////////////////
		
		public DataSource DataSource {get {return this._DataSource;}}
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// Emits the SQL statement separator to the <see cref="NativeSqlStatement"/> instance.
		/// </summary>
		/// <param name="sql">
		/// The SQL statement object on which to invoke the method to cause it to emit a statement
		/// separator.
		/// </param>
		/// <seealso cref="NativeSqlStatement"/>
		public virtual void Separator(NativeSqlStatement sql)
		{
			// Do nothing, since the ANSI SQL standard doesn't support statement separation.
			// Fork off to database-specific platform methods.
		}
	}
}
