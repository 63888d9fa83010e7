/*
 * Collects name and value pairs that describe the state around a failure. A context is built
 * either from one pair or from a database command's text and parameters, and the live collection
 * is handed back.
 */
using System.Collections.Specialized;
using System.Data.Common;

namespace Dralenex.System
{
	public class DralenexExceptionContext : IDralenexExceptionContext
	{
		private NameValueCollection _Context;
		
		public DralenexExceptionContext(string name, string value)
		{
			this._Context = new NameValueCollection();
			this._Context.Add(name, value);
		}
		
		public DralenexExceptionContext(DbCommand dbCommand)
		{
			this._Context = new NameValueCollection();
			this._Context.Add("Data Command", dbCommand.CommandText);
			// Each parameter is keyed as "Data Command: " plus its name, so a command with @id = 5
			// adds the key "Data Command: @id" with the value "5".
			foreach (DbParameter dbParameter in dbCommand.Parameters)
			{
				// A parameter whose Value is null is recorded with a null value.
				this._Context.Add("Data Command: " + dbParameter.ParameterName, dbParameter.Value == null ? null : dbParameter.Value.ToString());
			}
		}
		
		public static implicit operator DralenexExceptionContext(DbCommand dbCommand)
		{
			return new DralenexExceptionContext(dbCommand);
		}
		
		public NameValueCollection GetExceptionContext()
		{
			return this._Context;
		}
	}
}
