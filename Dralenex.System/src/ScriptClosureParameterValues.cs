/*
 * Wraps positional closure arguments for read-only access by index. An object[] converts
 * implicitly, and a single array passed to the params constructor is used as the backing array
 * itself.
 */
using Dralenex.System;

namespace Dralenex.System
{
	public class ScriptClosureParameterValues : IScriptClosureParameterValues
	{
		private object[] _Parameters;
		
		public ScriptClosureParameterValues(params object[] parameters)
		{
			this._Parameters = parameters;
		}
		
		public static implicit operator ScriptClosureParameterValues(object[] o)
		{
			return new ScriptClosureParameterValues(o);
		}
		
		public object this[int index]
		{
			get
			{
				return this._Parameters[index];
			}
		}
	}
}
