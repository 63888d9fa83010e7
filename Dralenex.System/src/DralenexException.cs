/*
 * Keeps a per-thread cell budget and builds an exception type that carries a handle and a table of
 * named context values. A thread gets a DataGovernor through Initialize; after that, each
 * Increment on that thread adds to a running count and throws DataGovernorException once the count
 * passes the configured maximum. Each DralenexException is stored in a static dictionary under a
 * random handle, so a later call to GetException or Restore can find it again; __Initialize must
 * run first, because the dictionary is null until it does. Throw collects context from the failing
 * exception, its script parameters, the instance and the other parameters, then throws a
 * DralenexException that wraps the original exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Dralenex.System {
	/// <summary>
	/// Counts data cells against a limit. The governor is reached through a thread-static slot, but
	/// Initialize(DataGovernor) can install one instance on several threads, so every change to the
	/// count or the limit is made under _Lock.
	/// </summary>
	public class DataGovernor {
		/// <summary>
		/// Reads the limit from the "DataGovernorMaximumCellCount" setting, then from
		/// "DataGovernerMaximumCellCount", and falls back to 10,000,000 when neither is set. A
		/// value that is present but not numeric makes Convert.ToInt32 throw.
		/// </summary>
		private DataGovernor(Configuration configuration, User user) {
			lock (this._Lock) {
				if (configuration.Settings["DataGovernorMaximumCellCount"] != null)
					this._MaximumCellCount = Convert.ToInt32(configuration.Settings["DataGovernorMaximumCellCount"]);
				else if (configuration.Settings["DataGovernerMaximumCellCount"] != null)
					this._MaximumCellCount = Convert.ToInt32(configuration.Settings["DataGovernerMaximumCellCount"]);
				else
					this._MaximumCellCount = 10000000;
			}
		}

		/// <summary>
		/// Each thread has its own slot, so a governor installed on one thread is null on every
		/// other thread until Initialize is called there.
		/// </summary>
		[ThreadStatic]
		private static volatile DataGovernor __Current;
		private int _MaximumCellCount;
		/// <summary>
		/// Running total across all Increment calls. It is never lowered, so once it passes the
		/// limit, each later Increment throws as well.
		/// </summary>
		private int _CellCount;
		private Object _Lock = new Object();

		public static DataGovernor Current {
			get {
				return DataGovernor.__Current;
			}
		}

		/// <summary>
		/// Raises the limit to Int32.MaxValue without resetting the count, so from then on
		/// Increment effectively never throws. It does nothing when the thread has no governor.
		/// </summary>
		public static void Disable() {
			var current = DataGovernor.__Current;
			if (current != null) {
				lock (current._Lock)
					current._MaximumCellCount = Int32.MaxValue;
			}
		}

		/// <summary>
		/// The count is raised before the check, so the cells that push it over the limit are still
		/// added. With a limit of 100, adding 60 and then 50 gives 110, which is greater than 100,
		/// so the exception is thrown; a total of exactly 100 passes.
		/// </summary>
		public static void Increment(int cellCount) {
			var current = DataGovernor.__Current;
			if (current != null) {
				lock (current._Lock) {
					current._CellCount += cellCount;
					if (current._CellCount > current._MaximumCellCount)
						throw new DataGovernorException();
				}
			}
		}

		/// <summary>
		/// Replaces any governor already on the calling thread, and the new one starts with a count
		/// of zero.
		/// </summary>
		public static void Initialize(Configuration configuration, User user) {
			DataGovernor.__Current = new DataGovernor(configuration, user);
		}

		public static void Initialize(DataGovernor dataGovernor) {
			DataGovernor.__Current = dataGovernor;
		}

		/// <summary>
		/// After this, Increment and Disable do nothing on this thread until Initialize is called
		/// again.
		/// </summary>
		public static void Reset() {
			DataGovernor.__Current = null;
		}
	}

	/// <summary>
	/// Exception that carries a Reason and a NameValueCollection named Context in Data, plus a
	/// handle for finding the instance again later.
	/// </summary>
	[Serializable]
	public sealed class DralenexException : Exception {
		public DralenexException(String message, params IDralenexExceptionContext[] contexts)
			: this(null, message, null, contexts) {
		}

		public DralenexException(String reason, String message, params IDralenexExceptionContext[] contexts)
			: this(reason, message, null, contexts) {
		}

		/// <summary>
		/// The instance is added to the registry before its Data is filled in, so a GetException on
		/// another thread can briefly see it without Reason or Context. When the inner exception is
		/// a DralenexException, the reason argument is ignored.
		/// </summary>
		public DralenexException(String reason, String message, Exception innerException, params IDralenexExceptionContext[] contexts)
			: base(message, innerException) {
			// Twelve random bytes encode to 16 Base64 characters with no padding. Swapping '/' and
			// '+' lets the handle travel in a query string without escaping.
			this._Handle = this._CreateHandle();
			this._CreatedOn = DateTime.Now;
			lock (DralenexException.__ExceptionsLock)
				DralenexException.__Exceptions.Add(this._Handle, this);
			// Wrapping another DralenexException reuses its reason and the same context collection,
			// so added context shows up in both.
			if (innerException is DralenexException) {
				this.Data["Reason"] = innerException.Data["Reason"];
				this.Data["Context"] = innerException.Data["Context"];
			}
			else {
				this.Data["Reason"] = reason;
				this.Data["Context"] = new NameValueCollection();
			}
			// Null contexts are skipped. Earlier contexts take precedence over later ones, because
			// AddContext keeps the first value for each name.
			foreach (var context in contexts) {
				if (context != null)
					this.AddContext(context);
			}
		}

		public const string HandleKey = "__Exception";
		/// <summary>
		/// Handle-to-exception map shared by all threads and guarded by __ExceptionsLock. Nothing
		/// in this class ever removes an entry.
		/// </summary>
		private static Dictionary<String, DralenexException> __Exceptions;
		private static Object __ExceptionsLock = new Object();
		private String _Handle;
		private DateTime _CreatedOn;

		/// <summary>
		/// Names are compared case-insensitively, and a name already present is left unchanged.
		/// When the collection is shared with a wrapped exception, the inner exception's entries
		/// win over anything added here.
		/// </summary>
		public void AddContext(IDralenexExceptionContext context) {
			var addedContext = context.GetExceptionContext();
			var exceptionContext = (NameValueCollection)this.Data["Context"];
			foreach (var name in addedContext.AllKeys) {
				if (Array.FindIndex(exceptionContext.AllKeys, key => key.Equals(name, StringComparison.OrdinalIgnoreCase)) == -1)
					exceptionContext.Add(name, addedContext[name]);
			}
		}

		private String _CreateHandle() {
			var rng = new RNGCryptoServiceProvider();
			var bytes = new byte[12];
			rng.GetBytes(bytes);
			return Convert.ToBase64String(bytes).Replace('/', '_').Replace('+', '-').Trim(new Char[] { '=' });
		}

		/// <summary>
		/// Returns null for a null or empty handle and for any handle that is not in the registry.
		/// </summary>
		public static DralenexException GetException(String handle) {
			lock (DralenexException.__ExceptionsLock) {
				if (!String.IsNullOrEmpty(handle) && DralenexException.__Exceptions.ContainsKey(handle))
					return DralenexException.__Exceptions[handle];
				return null;
			}
		}

		public String Handle {
			get {
				return this._Handle;
			}
		}

		[InvokeDuringInitialization]
		private static void __Initialize() {
			DralenexException.__Exceptions = new Dictionary<String, DralenexException>();
		}

		/// <summary>
		/// A handle in the query string takes precedence over one posted in the form.
		/// </summary>
		public static DralenexException Restore(NameValueCollection queryString, NameValueCollection form) {
			var handle = queryString[DralenexException.HandleKey];
			if (String.IsNullOrEmpty(handle))
				handle = form[DralenexException.HandleKey];
			return DralenexException.GetException(handle);
		}

		/// <summary>
		/// Context is added in this order: exception type, XML line number, script identifier
		/// values, the instance, then each named parameter. Because earlier names win in
		/// AddContext, that order also sets precedence. parameterNames must be at least as long as
		/// parameterValues, and entries with a null name are ignored.
		/// </summary>
		public static void Throw(Exception exception, String reason, String action, Object instance, String[] parameterNames, Object[] parameterValues) {
			var contexts = new List<IDralenexExceptionContext>();

			// Add exception context.
			Exception innerException;
			// When the exception carries an underlying system exception in
			// Data["SystemException"], that exception's type and message are reported instead of
			// the outer exception's type.
			if (exception.Data["SystemException"] != null) {
				innerException = (Exception)exception.Data["SystemException"];
				contexts.Add(new DralenexExceptionContext("Exception", innerException.GetType().FullName + " (" + innerException.Message + ")"));
			}
			else
				contexts.Add(new DralenexExceptionContext("Exception", exception.GetType().FullName));

			// Add XML line number context.
			if (exception is XmlException)
				contexts.Add(new DralenexExceptionContext("Line Number", ((XmlException)exception).LineNumber.ToString("#,##0")));
			else if (exception is XmlSchemaValidationException)
				contexts.Add(new DralenexExceptionContext("Line Number", ((XmlSchemaValidationException)exception).LineNumber.ToString("#,##0")));

			// Add script context.
			IScriptContext scriptContext = null;
			// The scan runs from the last parameter to the first, so an IScriptContext is picked
			// up before any Script that comes earlier in the list. A Script placed after the
			// context in the list is reached while scriptContext is still null and adds nothing.
			if (parameterValues != null) {
				for (var i = parameterValues.Length - 1; i >= 0; i--) {
					if (parameterNames[i] != null) {
						var parameter = parameterValues[i];
						if (parameter != null) {
							if (parameter is Script)
								Throw_AddScriptContext(contexts, (Script)parameter, scriptContext, new List<Script>());
							else if (parameter is IScriptContext)
								scriptContext = (IScriptContext)parameter;
						}
					}
				}
			}

			// Add instance context.
			if (instance is IDralenexExceptionContext)
				contexts.Add((IDralenexExceptionContext)instance);

			// Add parameter context.
			if (parameterValues != null) {
				for (var i = parameterValues.Length - 1; i >= 0; i--) {
					if (parameterNames[i] != null)
						Throw_AddContext(contexts, parameterNames[i], parameterValues[i]);
				}
			}

			// Throw.
			throw new DralenexException(reason, "An error occurred while " + action + ".", exception, contexts.ToArray());
		}

		/// <summary>
		/// Visits scripts depth-first. The shared scripts list makes sure each script is expanded
		/// once, so a script that refers back to itself ends the recursion. The context entries of
		/// a nested script are added before the entry for the identifier that refers to it.
		/// </summary>
		private static void Throw_AddScriptContext(List<IDralenexExceptionContext> contexts, Script script, IScriptContext scriptContext, List<Script> scripts) {
			if (scripts.Contains(script)) // Exit out in case there is circular script references.
				return;
			scripts.Add(script);
			// Only compiled scripts are expanded, because their identifiers are read from the
			// script and resolved through the script context.
			if (scriptContext != null && script.Compiled) {
				var identifiers = new List<String>(script.Identifiers);
				for (var i = identifiers.Count - 1; i >= 0; i--) {
					var identifier = identifiers[i];
					try {
						// If the lookup or the quoting throws, the exception message is recorded
						// as that identifier's value, so one bad identifier does not stop the rest
						// from being collected.
						var value = scriptContext[identifier];
						if (value is Script) {
							Throw_AddScriptContext(contexts, (Script)value, scriptContext, scripts);
							contexts.Add(new DralenexExceptionContext("{" + identifier + "}", ((Script)value).Quote()));
						}
						else
							contexts.Add(new DralenexExceptionContext("{" + identifier + "}", new ScriptValue(value).Quote(true)));
					}
					catch (Exception ex) {
						contexts.Add(new DralenexExceptionContext("{" + identifier + "}", ex.Message));
					}
				}
			}
		}

		/// <summary>
		/// The checks run in order: strings and value types are recorded as text, scripts by their
		/// quoted form, XML elements as markup, and context objects are added whole. Null values
		/// add nothing.
		/// </summary>
		private static void Throw_AddContext(List<IDralenexExceptionContext> contexts, String name, Object value) {
			if (value == null)
				return;
			if (value is String) {
				contexts.Add(new DralenexExceptionContext(Throw_FormatName(name), Throw_FormatValue((String)value)));
				return;
			}
			if (value.GetType().IsValueType) {
				contexts.Add(new DralenexExceptionContext(Throw_FormatName(name), Throw_FormatValue(value.ToString())));
				return;
			}
			if (value is Script) {
				contexts.Add(new DralenexExceptionContext(Throw_FormatName(name), Throw_FormatScript((Script)value)));
				return;
			}
			if (value is XmlElement) {
				contexts.Add(new DralenexExceptionContext(Throw_FormatName(name), Throw_FormatXmlElement((XmlElement)value)));
				return;
			}
			if (value is IDralenexExceptionContext) {
				contexts.Add((IDralenexExceptionContext)value);
				return;
			}
			// As a last resort, looks for a DralenexExceptionContext constructor taking exactly
			// this runtime type; other values are dropped silently.
			var constructor = typeof(DralenexExceptionContext).GetConstructor(new Type[] { value.GetType() });
			if (constructor != null)
				contexts.Add((IDralenexExceptionContext)constructor.Invoke(new Object[] { value }));
		}

		/// <summary>
		/// Turns a camel-case name into a label. For "userId", the first letter is raised to
		/// "UserId", a lowercase 's' arms the state, and the 'I' after it gets a space, giving
		/// "User Id"; likewise "file2" becomes "File 2". A one-character name is left as it is.
		/// </summary>
		private static String Throw_FormatName(String name) {
			var formattedName = new StringBuilder();
			if (name.Length > 1)
				name = Char.ToUpper(name[0]) + name.Substring(1);

			var state = 0; // State machine. 0: output a character. 1: output a space before an upper case character or digit, then the character.
			foreach (var c in name) {
				switch (state) {
					case 0:
						formattedName.Append(c);
						if (Char.IsLower(c)) // Add space after word, then next upper char will be preceded by a space.
							state = 1;
						break;
					case 1:
						if (Char.IsUpper(c) || Char.IsDigit(c)) {
							formattedName.Append(' ');
							state = 0;
						}
						formattedName.Append(c);
						break;
				}
			}
			return formattedName.ToString();
		}

		private static String Throw_FormatScript(Script script) {
			return script.Quote();
		}

		/// <summary>
		/// Only the first character is raised to upper case, and only when the value is longer than
		/// one character; an empty string comes back unchanged.
		/// </summary>
		private static String Throw_FormatValue(String value) {
			if (value.Length > 1)
				value = Char.ToUpper(value[0]) + value.Substring(1); // Convert "error.aspx" to "Error.aspx".
			return value;
		}

		/// <summary>
		/// Writes the element's name, its attributes and its inner text as a single tag, with no
		/// escaping. An element with no text, including one that has only empty children, is
		/// written self-closing.
		/// </summary>
		private static String Throw_FormatXmlElement(XmlElement element) {
			var value = new StringBuilder();
			value.Append("<" + element.Name);
			foreach (XmlAttribute attribute in element.Attributes) {
				value.Append(" " + attribute.Name);
				value.Append("=\"" + attribute.Value + "\"");
			}
			if (String.IsNullOrEmpty(element.InnerText))
				value.Append("/>");
			else {
				value.Append(">");
				value.Append(element.InnerText);
				value.Append("</" + element.Name + ">");
			}
			return value.ToString();
		}
	}
}
