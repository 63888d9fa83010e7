/*
 * Wraps the arguments of one script function call so they can be compared and hashed as a unit.
 * The constructor peels off a leading Configuration or ScriptFunctionContext and keeps the rest as
 * script values. Equals and GetHashCode then use that leading object together with each argument's
 * script type and value, looking one level into list arguments.
 */
using System;
using System.Collections.Generic;
using Dralenex;

namespace Dralenex.System {

	public sealed class MemoizedParameters {

		private Configuration _Configuration;
		private ScriptFunctionContext _Context;

		private List<ScriptValue> _Parameters;

		/// <summary>
		/// Only the first element is checked for a leading object. Every element after it must be a
		/// ScriptValue, or the cast throws InvalidCastException.
		/// </summary>
		public MemoizedParameters (object[] parameters) {
			if (parameters.Length > 0 && parameters[0] is Configuration)
				_Configuration = (Configuration)parameters[0];
			if (parameters.Length > 0 && parameters[0] is ScriptFunctionContext)
				_Context = (ScriptFunctionContext)parameters[0];
			_Parameters = new List<ScriptValue> ();
			for (int i = (parameters.Length > 0 && (parameters[0] is Configuration || parameters[0] is ScriptFunctionContext)) ? 1 : 0; i < parameters.Length; i++)
				_Parameters.Add ((ScriptValue)parameters[i]);
		}

		public override bool Equals (object o) {
			if (o != null && o.GetType () == typeof (MemoizedParameters))
				return Equals ((MemoizedParameters)o);
			else
				return base.Equals (o);
		}

		public bool Equals (MemoizedParameters parameters) {
			// The configuration must be the very same instance, while the context is compared with
			// its own Equals.
			if (_Configuration != null && (object)_Configuration != (object)parameters._Configuration)
				return false;
			if (_Context != null && !_Context.Equals (parameters._Context))
				return false;
			if (_Parameters.Count != parameters._Parameters.Count)
				return false;
			for (int i = 0; i < _Parameters.Count; i++) {
				// Script types are compared by reference. Two null arguments of the same type
				// match, and a null never matches a non-null. List items are compared one level
				// deep by type and Value.Equals.
				if ((object)_Parameters[i].ScriptType != (object)parameters._Parameters[i].ScriptType)
					return false;
				if (_Parameters[i].IsNull && parameters._Parameters[i].IsNull)
					continue;
				if (_Parameters[i].IsNull || parameters._Parameters[i].IsNull)
					return false;
				if (_Parameters[i].IsList) {
					List<ScriptValue> p1 = (List<ScriptValue>)_Parameters[i].Value;
					List<ScriptValue> p2 = (List<ScriptValue>)parameters._Parameters[i].Value;
					if (p1.Count != p2.Count)
						return false;
					for (int j = 0; j < p1.Count; j++) {
						if ((object)p1[j].ScriptType != (object)p2[j].ScriptType)
							return false;
						if (!p1[j].Value.Equals (p2[j].Value))
							return false;
					}
				}
				else {
					if (!_Parameters[i].Value.Equals (parameters._Parameters[i].Value))
						return false;
				}
			}
			return true;
		}

		public override int GetHashCode () {
			// Hashes are combined by multiplying by 37 and adding. One non-list argument with type
			// hash t and value hash v, and no leading object, hashes to (37*17 + t)*37 + v = (629
			// + t)*37 + v.
			int hash_code = 17;
			if (_Configuration != null)
				hash_code = 37 * hash_code + _Configuration.GetHashCode ();
			if (_Context != null)
				hash_code = 37 * hash_code + _Context.GetHashCode ();
			for (int i = 0; i < _Parameters.Count; i++) {
				hash_code = 37 * hash_code + _Parameters[i].ScriptType.GetHashCode ();
				if (!_Parameters[i].IsNull && _Parameters[i].IsList) {
					foreach (ScriptValue v in (List<ScriptValue>)_Parameters[i].Value)
						hash_code = 37 * hash_code + v.Value.GetHashCode ();
				}
				else
					hash_code = 37 * hash_code + _Parameters[i].Value.GetHashCode ();
			}
			return hash_code;
		}

		public List<ScriptValue> Parameters {
			get { return _Parameters; }
		}
	}

}
