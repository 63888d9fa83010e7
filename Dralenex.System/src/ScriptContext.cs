/*
 * Supplies script variables from a case-insensitive table built once from parallel key and value
 * sequences. It also carries a configuration and a user, both null when the keys-and-values
 * constructor is used.
 */
using System.Collections.Generic;

namespace Dralenex.System
{
	public class ScriptContext : IScriptContext
	{
		private Configuration _Configuration;
		private User _User;

		private Dictionary<string, object> _Values;

		public ScriptContext(Configuration configuration, User user)
			: this(configuration, user, null, null)
		{
		}

		public ScriptContext(IEnumerable<string> keys, IEnumerable<object> values)
			: this(null, null, keys: keys, values: values)
		{
		}

		public ScriptContext(Configuration configuration, User user, IEnumerable<string> keys, IEnumerable<object> values)
		{
			this._Configuration = configuration;
			this._User = user;

			this._Values = new Dictionary<string, object>(global::System.StringComparer.OrdinalIgnoreCase);
			if (keys != null && values != null)
			{
				IEnumerator<string> keys_enumerator = keys.GetEnumerator();
				IEnumerator<object> values_enumerator = values.GetEnumerator();

				// Pairs stop at the shorter sequence, so keys a, b, c with values 1, 2 store a=1
				// and b=2. A repeated key, in any letter case, throws.
				while (keys_enumerator.MoveNext() && values_enumerator.MoveNext())
					this._Values.Add(keys_enumerator.Current, values_enumerator.Current);
			}
		}

		public object this[string name]
		{
			get
			{
				object value = null;
				// Unknown names give null rather than throwing.
				this._Values.TryGetValue(name, out value);

				return value;
			}
		}
		
		public object this[ReservedIdentifier reservedIdentifier]
		{
			get
			{
				return this[reservedIdentifier.Identifier];
			}
		}

		public Configuration Configuration
		{
			get
			{
				return this._Configuration;
			}
		}

		public User User
		{
			get
			{
				return _User;
			}
		}
	}
}
