/*
 * Layers a case-insensitive set of local names over another script context. Name lookups check the
 * local set first and fall through to the wrapped context. Reserved identifiers, configuration and
 * user always come from the wrapped one.
 */
using System.Collections.Generic;

namespace Dralenex.System
{
	internal class LambdaScriptContext : IScriptContext
	{
		private Dictionary<string, object> _LambdaContext;
		private IScriptContext _Context;

		public LambdaScriptContext(IScriptContext context)
		{
			this._LambdaContext = new Dictionary<string, object>(global::System.StringComparer.OrdinalIgnoreCase);
			this._Context = context;
		}

		public object this[string name]
		{
			get
			{
				if (this._LambdaContext.ContainsKey(name))
					return this._LambdaContext[name];

				return this._Context[name];
			}
		}
		
		public object this[ReservedIdentifier reservedIdentifier]
		{
			get
			{
				return this._Context[reservedIdentifier];
			}
		}

		public void Add(string name, List<object> instructions)
		{
			// A single instruction is stored unwrapped rather than as a one-element list. Adding a
			// name that is already present throws.
			if (instructions.Count == 1)
				this._LambdaContext.Add(name, instructions[0]);
			else
				this._LambdaContext.Add(name, instructions);
		}

		public Configuration Configuration
		{
			get
			{
				return this._Context.Configuration;
			}
		}

		public User User
		{
			get
			{
				return this._Context.User;
			}
		}
	}
}
