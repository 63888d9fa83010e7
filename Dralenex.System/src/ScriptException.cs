/*
 * Script error that stores its root system exception under Data["SystemException"]. An inner
 * exception that already carries one passes it on, so repeated wrapping keeps the first cause.
 */
using System;
using System.Security;
using System.Security.Permissions;

namespace Dralenex.System
{
	[Serializable]
	public class ScriptException : Exception
	{
		public ScriptException()
		{;}

		public ScriptException(string message)
			: this(message, null)
		{;}

		public ScriptException(string message, Exception systemException)
			: base(message)
		{
			if (systemException != null)
				if (systemException.Data["SystemException"] != null)
					this.Data["SystemException"] = systemException.Data["SystemException"];
				else
					this.Data["SystemException"] = systemException;
		}
	}
}
