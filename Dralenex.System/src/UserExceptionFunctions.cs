/*
 * Lets scripts read the handle, message, type and url of a user exception found by a handle. Each
 * function looks the exception up by the handle's text and returns null when the lookup finds
 * nothing.
 */
using System;
using System.Web;
using System.Web.Security;
using Dralenex;

namespace Dralenex.System {
	[ScriptFunctions ("Exception")]
	public static class UserExceptionFunctions {

		[Nonpublic]
		[ReturnType ("String")]
		public static ScriptValue GetHandle (ScriptValue handle) {
			UserException exception = UserException.GetException (handle.AsString ());
			if (exception == null)
				return ScriptValue.Null;
			return exception.Handle;
		}

		[Nonpublic]
		[ReturnType ("String")]
		public static ScriptValue GetMessage (ScriptValue handle) {
			UserException exception = UserException.GetException (handle.AsString ());
			if (exception == null)
				return ScriptValue.Null;
			return exception.Message;
		}

		[Nonpublic]
		[ReturnType ("String")]
		public static ScriptValue GetType (ScriptValue handle) {
			UserException exception = UserException.GetException (handle.AsString ());
			if (exception == null)
				return ScriptValue.Null;
			return exception.Type;
		}

		[Nonpublic]
		[ReturnType ("String")]
		public static ScriptValue GetUrl (ScriptValue handle) {
			UserException exception = UserException.GetException (handle.AsString ());
			if (exception == null)
				return ScriptValue.Null;
			return exception.Url;
		}
	}

}
