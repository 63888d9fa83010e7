/*
 * Binds a Script to the values of the identifiers it uses, read once from a caller's context, so
 * it can be run many times with different parameter values. The constructor snapshots each
 * identifier and reserved identifier, wrapping raw values as ScriptValue and nested Scripts as
 * child closures bound to the same context. Preparation rewrites a copy of the instructions:
 * parameter names become indexed parameter ops, bound values and settings are inlined, and
 * ScriptCompiler.Optimize folds the list, which may collapse to a constant or a single parameter.
 * Execution tries those two shortcuts before falling back to ScriptInterpreter.Evaluate, and
 * PrepareAndExecute prepares only on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using PostSharp.Aspects;

namespace Dralenex.System
{
	using _Script;

	/****************************************************************************************************************************************************************************************************************
	/// <summary>
	/// Instantiate a ScriptClosure object to create a simple closure with no script context.
	/// </summary>
	****************************************************************************************************************************************************************************************************************/
	public class ScriptClosure : IScriptContext, IDralenexExceptionContext, global::System.ICloneable
	{
		/// <summary>
		/// Source of the pristine instruction list; _Instructions is copied from it and recopied
		/// when preparing or optimizing again.
		/// </summary>
		private Script _Script;
		/// <summary>
		/// Working copy rewritten in place as op and operand pairs; an inlined pair becomes the
		/// value followed by null.
		/// </summary>
		private List<object> _Instructions;
		private Configuration _Configuration;
		private User _User;
		/// <summary>
		/// Identifier bindings keyed without case; after construction each value is a ScriptValue
		/// or a ScriptClosure.
		/// </summary>
		private Dictionary<string, object> _Context;
		private Dictionary<string, object> _ReservedContext;
		/// <summary>
		/// Target type that results are converted to; set by Prepare.
		/// </summary>
		private ScriptType _ScriptType;
		/// <summary>
		/// Set when optimization leaves one instruction; execution and cross compilation then
		/// return it without evaluating.
		/// </summary>
		private ScriptValue _ScriptValue;
		/// <summary>
		/// Index of the parameter the whole script reduces to, so execution reads that parameter
		/// directly.
		/// </summary>
		private int? _Parameter;
		private bool _Prepared;
		private bool _Optimized;
		/// <summary>
		/// Ready result used by the obsolete Execute&lt;TReturn&gt; path and by the value
		/// constructor.
		/// </summary>
		private object _Value;

		/// <summary>
		/// Used only by Clone, which fills the fields itself.
		/// </summary>
		private ScriptClosure()
		{;}

		public ScriptClosure(Script script, IScriptContext context)
		{
			this._Script = script;
			// Copied so rewriting instructions never alters the shared Script.
			this._Instructions = new List<object>(this._Script.Instructions);
			this._Context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			this._ReservedContext = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			// With a null context, Configuration and User stay null and both dictionaries stay
			// empty, so every lookup yields null.
			if (context != null)
			{
				this._Configuration = context.Configuration;
				this._User = context.User;
				//
				object o;
				foreach (string identifier in this._Script.Identifiers)
				{
					// Values that are not a ScriptValue, Script or ScriptClosure, null included,
					// are wrapped in a new ScriptValue.
					o = context[identifier];
					if (o is ScriptValue)
						this._Context[identifier] = o;
					else if (o is Script)
						this._Context[identifier] = new ScriptClosure((Script)o, context);
					else if (o is ScriptClosure)
						this._Context[identifier] = o;
					else
						this._Context[identifier] = new ScriptValue(o);
				}
				foreach (string reservedIdentifier in this._Script.ReservedIdentifiers)
				{
					// Reserved names are looked up through the ReservedIdentifier indexer of the
					// source context and kept apart from ordinary names.
					o = context[new ReservedIdentifier(reservedIdentifier)];
					if (o is ScriptValue)
						this._ReservedContext[reservedIdentifier] = o;
					else if (o is Script)
						this._ReservedContext[reservedIdentifier] = new ScriptClosure((Script)o, context);
					else if (o is ScriptClosure)
						this._ReservedContext[reservedIdentifier] = o;
					else
						this._ReservedContext[reservedIdentifier] = new ScriptValue(o);
				}
			}
			// A script without identifiers is folded at once with no parameter names; _Optimized
			// becomes true while _Prepared stays false, so PrepareAndExecute still prepares later.
			if (!this.ContainsIdentifiers)
				this._Optimize(null);
		}

		public ScriptClosure(object o)
		{
			// Marked optimized so the obsolete Execute<TReturn> returns this value at once;
			// _Script and _Instructions stay null here.
			this._Value = o;
			this._Optimized = true;
		}

		/************************************************************************************************************************************************************************************************************
		/// <summary>
		/// Returns the compilation of this script by the given cross compiler.
		/// </summary>
		************************************************************************************************************************************************************************************************************/
		public string CrossCompile(ICrossCompiler crossCompiler)
		{
			// A folded constant goes straight to the cross compiler; otherwise the whole working
			// range 0 to Count-1 is compiled with this closure resolving identifiers.
			if (this._ScriptValue != null)
				return crossCompiler.Value(this._ScriptValue);
			else
				return ScriptInterpreter.CrossCompile(this._Instructions, 0, this._Instructions.Count - 1, this, crossCompiler);
		}

		public ScriptValue Evaluate()
		{
			// Runs the Script's original instructions with no parameter values, ignoring any
			// preparation done on the working copy.
			return ScriptInterpreter.Evaluate(this._Script.Instructions, 0, this._Script.Instructions.Count - 1, this, null);
		}

		[DralenexException]
		public T _Execute<T>(IScriptClosureParameterValues parameterValues)
		{
			ScriptValue result;
			//
			if (this._ScriptValue != null)
				result = this._ScriptValue;
			else if (this._Parameter != null)
				result = new ScriptValue(parameterValues[(int)this._Parameter]).ToType(this._ScriptType);
			else
				result = ScriptInterpreter.Evaluate(this._Instructions, 0, this._Instructions.Count - 1, this, parameterValues).ToType(this._ScriptType);
			// For T of object the raw AsObject result is returned, even when null; otherwise a
			// null result gives default(T), e.g. 0 for int, instead of being converted.
			if (typeof(T) == typeof(object))
				return (T)result.AsObject();
			else if (result.IsNull)
				return default(T);
			else
				return (T)result.AsType(typeof(T));
		}

		public NameValueCollection GetExceptionContext()
		{
			// The quoted script text is attached under the key "Closure" when an exception is
			// reported from this closure.
			return new NameValueCollection() { { "Closure", this._Script.Quote() } };
		}

		/// <summary>
		/// Turns each identifier op whose name matches a parameter name, ignoring case, into the
		/// matching parameter op with the name's zero-based position as operand. Example: with
		/// names [a, b], the pair Identifier, "B" becomes Parameter, 1. A closure that is already
		/// prepared starts again from the Script's instructions, so names are matched rather than
		/// earlier indexes.
		/// </summary>
		private void _SubstituteParameters(IEnumerable<string> parameterNames)
		{
			if (this._Prepared)
				this._Instructions = new List<object>(this._Script.Instructions);
			for (int n = 0; n < this._Instructions.Count; n++)
				if (this._Instructions[n] is Op && ((Op)this._Instructions[n] == Op.Identifier || (Op)this._Instructions[n] == Op.QuotedIdentifier || (Op)this._Instructions[n] == Op.DoubleQuotedIdentifier))
				{
					string name = (string)this._Instructions[n + 1];
					bool matches = false;
					int index = 0;
					// A null name list matches nothing, leaving every identifier in place.
					if (parameterNames != null)
						foreach (string parameterName in parameterNames)
						{
							if (parameterName.Equals(name, StringComparison.OrdinalIgnoreCase))
							{
								matches = true;
								break;
							}
							index++;
						}
					if (matches)
					{
						// Each identifier flavour maps to the parameter flavour with the same
						// quoting.
						this._Instructions[n] = (Op)((Op)this._Instructions[n] == Op.Identifier ? Op.Parameter : (Op)this._Instructions[n] == Op.QuotedIdentifier ? Op.QuotedParameter : Op.DoubleQuotedParameter);
						this._Instructions[n + 1] = (int)index;
					}
				}
		}

		public void Prepare(IEnumerable<string> parameterNames, IEnumerable<ScriptType> parameterTypes)
		{
			// Child closures are prepared first, so a child that folds to one instruction can be
			// inlined by _Prepare below.
			foreach (object context2 in this._Context.Values)
				if (context2 is ScriptClosure)
					((ScriptClosure)context2).Prepare(parameterNames, parameterTypes);
			//
			this._SubstituteParameters(parameterNames);
			// The return type is inferred from the rewritten instructions and the parameter types;
			// parameterTypes must not be null, since it is copied into a List.
			this._ScriptType = ScriptInterpreter.InferType(this._Instructions, 0, this._Instructions.Count - 1, this, new List<ScriptType>(parameterTypes));
			this._Prepare();
		}

		public void Prepare(IEnumerable<string> parameterNames, ScriptType returnType)
		{
			foreach (object context2 in this._Context.Values)
				if (context2 is ScriptClosure)
					((ScriptClosure)context2).Prepare(parameterNames, ScriptType.List);
			//
			this._SubstituteParameters(parameterNames);
			this._ScriptType = returnType;
			this._Prepare();
		}

		private void _Prepare()
		{
			object context;
			ScriptClosure context2;
			//
			if (this._Instructions[this._Instructions.Count - 1] == ScriptType.List)
				this._Instructions[this._Instructions.Count - 1] = this._ScriptType;
			// Parameters were substituted first, so only names bound in the context reach this
			// loop. A plain identifier bound to a ScriptValue is inlined: Identifier, "x" with x =
			// 5 becomes 5, null. One bound to a child closure is inlined only when that child
			// folded to a single instruction. Quoted identifiers are left as they are.
			for (int n = 0; n < this._Instructions.Count; n++)
				if (this._Instructions[n] is Op && ((Op)this._Instructions[n] == Op.Identifier || (Op)this._Instructions[n] == Op.QuotedIdentifier || (Op)this._Instructions[n] == Op.DoubleQuotedIdentifier))
				{
					string identifier = (string)this._Instructions[n + 1];
					if ((Op)this._Instructions[n] == Op.Identifier)
					{
						context = this[identifier];
						if (context is ScriptClosure)
						{
							context2 = (ScriptClosure)context;
							if (context2._Instructions.Count == 1)
							{
								this._Instructions[n] = context2._Instructions[0];
								this._Instructions[n + 1] = null;
							}
						}
						else if (context is ScriptValue)
						{
							this._Instructions[n] = context;
							this._Instructions[n + 1] = null;
						}
					}
					// Skips the operand slot of the pair just handled.
					n++;
				}
				else if (this._Instructions[n] is Op && (Op)this._Instructions[n] == Op.ReservedIdentifier)
				{
					// Reserved names resolve through this closure's reserved bindings first, then
					// its ordinary ones.
					context = this[(ReservedIdentifier)this._Instructions[n + 1]];
					if (context is ScriptValue)
					{
						this._Instructions[n] = context;
						this._Instructions[n + 1] = null;
					}
					n++;
				}
				else if (this._Instructions[n] is Op && (Op)this._Instructions[n] == Op.Setting)
				{
					// Settings are read from the configuration now, not at run time; this needs
					// the Configuration that only a non-null context supplies.
					this._Instructions[n] = new ScriptValue(this.Configuration.Settings[(string)this._Instructions[n + 1]]);
					this._Instructions[n + 1] = null;
					n++;
				}
			// Folding runs after every substitution so inlined values, context values and settings
			// can combine.
			ScriptCompiler.Optimize(this._Instructions, true, true, this._Configuration);
			// One remaining instruction is the constant result, converted to the script type once
			// here.
			if (this._Instructions.Count == 1)
				this._ScriptValue = ((ScriptValue)this._Instructions[0]).ToType(this._ScriptType);
			else if (this._Instructions.Count == 5 && this._Instructions[0] is Op && (Op)this._Instructions[0] == Op.ListBegin && this._Instructions[1] is Op && (Op)this._Instructions[1] == Op.Parameter && this._Instructions[3] is Op && (Op)this._Instructions[3] == Op.ListEnd)
				this._Parameter = (int)this._Instructions[2];
			this._Prepared = true;
		}

		public T PrepareAndExecute<T>()
		{
			// No names and no values, so the script cannot use parameters.
			return this.PrepareAndExecute<T>(new List<string>(), new ScriptClosureParameterValues(new object[0]));
		}

		public T PrepareAndExecute<T>(IScriptClosureParameters parameters)
		{
			return this.PrepareAndExecute<T>(parameters.Names, parameters);
		}

		public T PrepareAndExecute<T>(IEnumerable<string> names, IScriptClosureParameterValues parameterValues)
		{
			// Preparation happens only on the first call; later calls with other names or another
			// T reuse it. Type mapping: string to String, int and decimal to Number, bool to
			// Boolean, DateTime to Date, anything else List.
			if (!this._Prepared)
			{
				ScriptType scriptType = ScriptType.List;
				if (typeof(T) == typeof(string))
					scriptType = ScriptType.String;
				else if (typeof(T) == typeof(int))
					scriptType = ScriptType.Number;
				else if (typeof(T) == typeof(decimal))
					scriptType = ScriptType.Number;
				else if (typeof(T) == typeof(bool))
					scriptType = ScriptType.Boolean;
				else if (typeof(T) == typeof(DateTime))
					scriptType = ScriptType.Date;
				this.Prepare(names, scriptType);
			}
			return this._Execute<T>(parameterValues);
		}

		public T PrepareAndExecute<T>(IEnumerable<string> names, IEnumerable<ScriptType> types, IScriptClosureParameterValues parameterValues)
		{
			// As above, the names and types from the first call fix the preparation.
			if (!this._Prepared)
				this.Prepare(names, types);
			return this._Execute<T>(parameterValues);
		}

		public T PrepareAndExecute<T>(IEnumerable<string> names, ScriptType scriptType, IScriptClosureParameterValues parameterValues)
		{
			if (!this._Prepared)
				this.Prepare(names, scriptType);
			return this._Execute<T>(parameterValues);
		}

		public bool Prepared
		{
			get
			{
				return this._Prepared;
			}
		}

		/************************************************************************************************************************************************************************************************************
		/// <summary>
		/// Used by Script interpreters to retrieve variable values.
		/// </summary>
		************************************************************************************************************************************************************************************************************/
		public object this[string name]
		{
			// A name with no binding gives null.
			get
			{
				object o;
				//
				this._Context.TryGetValue(name, out o);
				return o;
			}
		}

		/************************************************************************************************************************************************************************************************************
		/// <summary>
		/// Used by Script interpreters to retrieve variable values.
		/// </summary>
		************************************************************************************************************************************************************************************************************/
		public object this[ReservedIdentifier reservedIdentifier]
		{
			get
			{
				object o;
				//
				this._ReservedContext.TryGetValue(reservedIdentifier.Identifier, out o);
				if (o != null)
					return o;
				else
					return this[reservedIdentifier.Identifier];
			}
		}

		/// <summary>
		/// Copies the script, configuration and bindings, cloning child closures in depth and
		/// sharing every other value. User and all preparation state stay at defaults, and the
		/// instructions are recopied from the Script, so the clone must be prepared again.
		/// </summary>
		public object Clone()
		{
			ScriptClosure scriptClosure;
			//
			scriptClosure = new ScriptClosure();
			scriptClosure._Script = this._Script;
			scriptClosure._Configuration = this._Configuration;
			scriptClosure._Instructions = new List<object>(this._Script.Instructions);
			scriptClosure._Context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			object context;
			foreach (string name in this._Context.Keys)
			{
				context = this._Context[name];
				if (context is ScriptClosure)
					scriptClosure._Context[name] = ((ScriptClosure)context).Clone();
				else
					scriptClosure._Context[name] = context;
			}
			scriptClosure._ReservedContext = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			object reservedContext;
			foreach (string name in this._ReservedContext.Keys)
			{
				reservedContext = this._ReservedContext[name];
				if (reservedContext is ScriptClosure)
					scriptClosure._ReservedContext[name] = ((ScriptClosure)reservedContext).Clone();
				else
					scriptClosure._ReservedContext[name] = reservedContext;
			}
			return scriptClosure;
		}

		[Obsolete]
		public void Compile(ScriptType returnType, IEnumerable<string> parameterNames)
		{
			// The only case where a script instructions collection might have one instruction, is a constant value.
			if (this._Script.Instructions.Count == 1)
				this._Instructions[0] = ((ScriptValue)this._Instructions[0]).ToType(returnType);
			else if (this._Instructions[this._Instructions.Count - 1] == ScriptType.List)
				this._Instructions[this._Instructions.Count - 1] = returnType;
			// Parameter names are substituted during optimization, and child closures are
			// optimized too.
			this._Optimize(parameterNames);
		}

		[Obsolete]
		public bool Compiled
		{
			get
			{
				return this._Optimized;
			}
		}

		public Configuration Configuration
		{
			get
			{
				return this._Configuration;
			}
		}

		public ScriptValue ConstantValue
		{
			get
			{
				return this._ScriptValue;
			}
		}

		public bool ContainsIdentifiers
		{
			get
			{
				return this._Script.ContainsIdentifiers;
			}
		}

		public bool ContainsLocalIdentifiers
		{
			get
			{
				return this._Script.ContainsLocalIdentifiers;
			}
		}

		/************************************************************************************************************************************************************************************************************
		/// <summary>
		/// Executes a script closure to return its value.
		/// </summary>
		************************************************************************************************************************************************************************************************************/
		[Obsolete]
		public object Execute(object[] parameters)
		{
			// Evaluates the working instructions with the raw array wrapped as parameters and
			// returns the untyped result.
			return ScriptInterpreter.Evaluate(this._Instructions, 0, this._Instructions.Count - 1, this, new ScriptClosureParameters(parameters)).AsObject();
		}

		/************************************************************************************************************************************************************************************************************
		/// <summary>
		/// Executes a script closure to return its value.
		/// </summary>
		************************************************************************************************************************************************************************************************************/
		internal ScriptValue Execute(IScriptClosureParameterValues parameterValues)
		{
			// Same shortcuts as _Execute, but nothing is converted to the script type; a lone
			// parameter is returned only wrapped.
			if (this._ScriptValue != null)
				return this._ScriptValue;
			else if (this._Parameter != null)
				return new ScriptValue(parameterValues[(int)this._Parameter]);
			else
				return ScriptInterpreter.Evaluate(this._Instructions, 0, this._Instructions.Count - 1, this, parameterValues);
		}

		[Obsolete]
		public TReturn Execute<TReturn>(IScriptClosureParameters parameters)
		{
			// The first call fixes the trailing type from TReturn, optimizes with the parameter
			// names and caches a constant result as TReturn. Later calls return that cached value;
			// a constant that converts to null is not cached, so evaluation repeats.
			if (!this._Optimized)
			{
				if (this._Instructions[this._Instructions.Count - 1] == ScriptType.List)
				{
					if (typeof(TReturn) == typeof(string))
						this._Instructions[this._Instructions.Count - 1] = ScriptType.String;
					else if (typeof(TReturn) == typeof(int))
						this._Instructions[this._Instructions.Count - 1] = ScriptType.Number;
					else if (typeof(TReturn) == typeof(decimal))
						this._Instructions[this._Instructions.Count - 1] = ScriptType.Number;
					else if (typeof(TReturn) == typeof(bool))
						this._Instructions[this._Instructions.Count - 1] = ScriptType.Boolean;
					else if (typeof(TReturn) == typeof(DateTime))
						this._Instructions[this._Instructions.Count - 1] = ScriptType.Date;
				}
				this._Optimize(parameters.Names);
				if (this._ScriptValue != null)
					this._Value = this._ScriptValue.AsType(typeof(TReturn));
			}
			if (this._Value != null)
				return (TReturn)this._Value;
			else
				return (TReturn)ScriptInterpreter.Evaluate(this._Instructions, 0, this._Instructions.Count - 1, this, parameters).AsType(typeof(TReturn));
		}

		/// <summary>
		/// Yields names depth first, each followed by the names of a child closure bound to it; a
		/// name used in several closures appears more than once.
		/// </summary>
		public IEnumerable<string> Identifiers
		{
			get
			{
				foreach (string identifier in this._Context.Keys)
				{
					yield return identifier;
					object o = this._Context[identifier];
					if (o is ScriptClosure)
						foreach (string i in ((ScriptClosure)o).Identifiers)
							yield return i;
				}
			}
		}

		/// <summary>
		/// Hands out the working list itself, so changes made by a caller affect execution.
		/// </summary>
		internal List<object> Instructions
		{
			get
			{
				return this._Instructions;
			}
		}

		/************************************************************************************************************************************************************************************************************
		/// <summary>
		/// Substitute closure values into this method's script.  If this closure contains any script identifiers, then we cannot use cached script instructions.
		/// </summary>
		************************************************************************************************************************************************************************************************************/
		private void _Optimize(IEnumerable<string> parameterNames)
		{
			object context;
			ScriptClosure scriptClosure;
			//
			// We need to call this code so that any child closures will get optimized too.
			foreach (object o in this._Context.Values)
				if (o is ScriptClosure)
					((ScriptClosure)o)._Optimize(parameterNames);
			//
			// Substitute script identifiers with their corresponding values.
			if (this._Optimized)
				this._Instructions = new List<object>(this._Script.Instructions);
			// Parameter substitution and inlining are merged into one pass here. A plain
			// identifier that is neither a parameter nor bound raises KeyNotFoundException,
			// because _Context is indexed directly.
			for (int n = 0; n < this._Instructions.Count; n++)
				if (this._Instructions[n] is Op && ((Op)this._Instructions[n] == Op.Identifier || (Op)this._Instructions[n] == Op.QuotedIdentifier || (Op)this._Instructions[n] == Op.DoubleQuotedIdentifier))
				{
					string name = (string)this._Instructions[n + 1];
					bool matches = false;
					int index = 0;
					if (parameterNames != null)
						foreach (string parameterName in parameterNames)
						{
							if (parameterName.Equals(name, StringComparison.OrdinalIgnoreCase))
							{
								matches = true;
								break;
							}
							index++;
						}
					if (matches)
					{
						this._Instructions[n] = (Op)((Op)this._Instructions[n] == Op.Identifier ? Op.Parameter : (Op)this._Instructions[n] == Op.QuotedIdentifier ? Op.QuotedParameter : Op.DoubleQuotedParameter);
						this._Instructions[n + 1] = (int)index;
					}
					else if ((Op)this._Instructions[n] == Op.Identifier)
					{
						context = this._Context[name];
						if (context is ScriptClosure)
						{
							scriptClosure = (ScriptClosure)context;
							if (scriptClosure._Instructions.Count == 1)
							{
								this._Instructions[n] = scriptClosure._Instructions[0];
								this._Instructions[n + 1] = null;
							}
						}
						else if (context is ScriptValue)
						{
							this._Instructions[n] = context;
							this._Instructions[n + 1] = null;
						}
					}
					n++;
				}
				else if (this._Instructions[n] is Op && (Op)this._Instructions[n] == Op.ReservedIdentifier)
				{
					context = this[(ReservedIdentifier)this._Instructions[n + 1]];
					if (context is ScriptValue)
					{
						this._Instructions[n] = context;
						this._Instructions[n + 1] = null;
					}
					n++;
				}
				else if (this._Instructions[n] is Op && (Op)this._Instructions[n] == Op.Setting)
				{
					this._Instructions[n] = new ScriptValue(this.Configuration.Settings[(string)this._Instructions[n + 1]]);
					this._Instructions[n + 1] = null;
					n++;
				}
			ScriptCompiler.Optimize(this._Instructions, true, true, this._Configuration);
			// Unlike _Prepare, the constant is kept without conversion to a script type.
			if (this._Instructions.Count == 1)
				this._ScriptValue = (ScriptValue)this._Instructions[0];
			else if (this._Instructions.Count == 5 && this._Instructions[0] is Op && (Op)this._Instructions[0] == Op.ListBegin && this._Instructions[1] is Op && (Op)this._Instructions[1] == Op.Parameter && this._Instructions[3] is Op && (Op)this._Instructions[3] == Op.ListEnd)
				this._Parameter = (int)this._Instructions[2];
			this._Optimized = true;
		}

		public string Quote(bool doubleQuote)
		{
			return this._Script.Quote(doubleQuote);
		}

		public Script Script
		{
			get
			{
				return this._Script;
			}
		}

		/************************************************************************************************************************************************************************************************************
		/// <summary>
		/// Gets the script closure's script type.
		/// </summary>
		************************************************************************************************************************************************************************************************************/
		public ScriptType ScriptType
		{
			get
			{
				return this._ScriptType;
			}
		}

		/// <summary>
		/// Adds an entry of the name, a space and the quoted value for each binding whose name is
		/// not already present. The first writer wins among equal names, and child closures add
		/// their own bindings too. Null values are skipped.
		/// </summary>
		public void SerializeContext(Dictionary<string, string> context)
		{
			object context2;
			string context3;
			ScriptValue scriptValue;
			foreach (string name in this._Context.Keys)
			{
				if (!context.ContainsKey(name))
				{
					context2 = this._Context[name];
					context3 = name + " ";
					if (context2 is ScriptClosure)
					{
						// Serialize complex objects between script closures.
						context3 += ((ScriptClosure)context2).Quote(true);
						((ScriptClosure)context2).SerializeContext(context);
					}
					else
					{
						scriptValue = new ScriptValue(context2);
						if (scriptValue.IsNull)
							continue;
						context3 += scriptValue.Quote(true);
					}
					context.Add(name, context3);
				}
			}
		}

		/// <summary>
		/// Builds "@=" with the encoded quoted script, then "&amp;name=value" for each non-null
		/// top-level binding. Child closures are written as quoted script text and other values
		/// through AsString; the bindings of child closures are not included.
		/// </summary>
		public string ToQueryString()
		{
			StringBuilder queryString;
			//
			queryString = new StringBuilder();
			queryString.Append("@=");
			queryString.Append(HttpUtility.QueryStringEncode(this._Script.Quote(true)));
			foreach (KeyValuePair<string, object> context in this._Context)
				if (context.Value != null)
				{
					queryString.Append("&");
					queryString.Append(HttpUtility.QueryStringEncode(context.Key));
					queryString.Append("=");
					if (context.Value is ScriptClosure)
						queryString.Append(HttpUtility.QueryStringEncode(((ScriptClosure)context.Value).Quote(true)));
					else
						queryString.Append(HttpUtility.QueryStringEncode(new ScriptValue(context.Value).AsString()));
				}
			return queryString.ToString();
		}

		public override string ToString()
		{
			return this._Script.Quote(false);
		}

		public User User
		{
			get
			{
				return this._User;
			}
		}
	}
}
