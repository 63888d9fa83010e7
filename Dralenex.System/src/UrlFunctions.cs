/*
 * Provides the script functions in the Url group, which read and change urls. Most convert their
 * argument with AsUrl, return null for a null url, and read or set one part of the Url: resource
 * path, name, extension or query string. Build assembles a Url from parallel lists of names and
 * values. GetQueryString, SetParameter and MergeQueryStrings work on the raw text through
 * System.Uri and HttpUtility instead of the Url type. Execute and GetDescription reach into
 * templates and configured handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Web.UI;

namespace Dralenex.System {
	[ScriptFunctions ("Url")]
	public static class UrlFunctions {

		[ReturnType ("Url")]
		[ScriptFunctionDocumentation ("Given a relative url, adds the application root path to the beginning of the url.")]
		public static ScriptValue AddRootPath (ScriptValue url) {
			return new Url (Root.AppendPath (url.AsString ()));
		}

		[ReturnType ("Url")]
		[ScriptFunctionDocumentation ("")]
		public static ScriptValue Build (ScriptValue baseUrl, ScriptValue parameterNames, params ScriptValue[] parameterValues) {
			// The query string stays null when parameterNames is null, so the Url gets none; an
			// empty name list gives an empty collection instead.
			NameValueCollection queryString = null;
			if (!parameterNames.IsNull) {
				queryString = new NameValueCollection ();
				List<ScriptValue> names = parameterNames.AsList ();
				for (int i = 0; i < names.Count; i++) {
					// Names and values pair up by index. Names beyond the supplied values are
					// skipped, and extra values are ignored. A null value stores its name with a
					// null value, and a list value is stored as its quoted script text. With names
					// 'a', 'b' and values 1, null, the query holds a=1 and b with null.
					if (i < parameterValues.Length) {
						if (!parameterValues[i].IsNull) {
							if (parameterValues[i].IsList)
								queryString[names[i].AsString ()] = parameterValues[i].Quote ();
							else
								queryString[names[i].AsString ()] = parameterValues[i].AsString ();
						}
						else
							queryString[names[i].AsString ()] = null;
					}
				}
			}
			return new Url (baseUrl.AsUrl (), queryString);
		}

		[ReturnType ("Url")]
		[ScriptFunctionDocumentation ("Given a url and an extension, returns a url with the resource extension changed to the given extension.")]
		public static ScriptValue ChangeExtension (ScriptValue url, ScriptValue extension) {
			if (url.IsNull)
				return ScriptValue.Null;
			// The change is made on the object AsUrl returns, and that same object is the result.
			Url u = url.AsUrl ();
			u.ResourceExtension = extension.AsString ();
			return u;
		}

		[ReturnType ("Url")]
		[ScriptFunctionDocumentation ("Given a url and a name, returns a url with the resource name changed to the given name.")]
		public static ScriptValue ChangeName (ScriptValue url, ScriptValue name) {
			if (url.IsNull)
				return ScriptValue.Null;
			Url u = url.AsUrl ();
			u.ResourceName = name.AsString ();
			return u;
		}

		[ReturnType ("Url")]
		[ScriptFunctionDocumentation ("Given a url and a path, returns a url with the resource path changed to the given path.")]
		public static ScriptValue ChangePath (ScriptValue url, ScriptValue path) {
			if (url.IsNull)
				return ScriptValue.Null;
			Url u = url.AsUrl ();
			u.ResourcePath = path.AsString ();
			return u;
		}

		[ReturnType ("Url")]
		[ScriptFunctionDocumentation ("Given a url, a path and a name, returns a url with the resource path changed to the given path and the resource name changed to the given name.")]
		public static ScriptValue ChangePathAndName (ScriptValue url, ScriptValue path, ScriptValue name) {
			if (url.IsNull)
				return ScriptValue.Null;
			Url u = url.AsUrl ();
			u.ResourcePath = path.AsString ();
			u.ResourceName = name.AsString ();
			return u;
		}

		[ReturnType ("Url")]
		[ScriptFunctionDocumentation ("Given a url, a parameter name, and parameter value, returns a url with the value of the parameter set to the given value. If the parameter does not exist, the parameter is added to the query string. If the parameter value is not provided or is null, the parameter is removed from the query string.")]
		public static ScriptValue ChangeQueryString (ScriptValue url, ScriptValue parameterName, ScriptValue parameterValue) {
			if (url.IsNull)
				return ScriptValue.Null;
			Url u = url.AsUrl ();
			u.QueryString[parameterName.AsString ()] = parameterValue.AsString ();
			return u;
		}

		[Nondeterministic]
		[ScriptFunctionDocumentation ("Given a url, executes the url and returns the result. If the url is handled by a template, then the user must have rights to execute the template. Url.Execute should only be used when a template access check is required. In all other cases use the [] syntax.")]
		public static ScriptValue Execute (ScriptFunctionContext context, ScriptValue parameters) {
			// The new template context carries only the caller's configuration and user. The third
			// argument to ExecuteUrl is passed as true, and the root template's
			// ScriptFunctionResult is the value returned.
			Url url = parameters.AsUrl ();
			TemplateContext tc = new TemplateContext () {
				Configuration = context.Configuration,
				User = context.User
			};
			RootTemplateProperties properties = TemplateInterpreter.ExecuteUrl<RootTemplateProperties> (url, tc, true);
			return properties.ScriptFunctionResult;
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given an application url, returns the description of the url. If the url corresponds to a template, the description is returned from the Template tag, otherwise the description is returned from the Configuration.xml file.")]
		public static ScriptValue GetDescription (Configuration configuration, ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			// The url text is the key into configuration.HttpHandlers; a missing handler or a
			// missing description gives null.
			HttpHandler handler = configuration.HttpHandlers[url.AsString ()];
			if (handler == null)
				return ScriptValue.Null;
			string description = handler.Description;
			return description == null ? ScriptValue.Null : description;
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url, returns the extension.")]
		public static ScriptValue GetExtension (ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			// Path.GetExtension keeps the leading dot: /a/report.aspx gives .aspx, and a name with
			// no dot gives an empty string.
			return global::System.IO.Path.GetExtension (url.AsUrl ().ResourcePathAndName);
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url, returns the host.")]
		public static ScriptValue GetHost (ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			return url.AsUrl ().Host;
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Returns the IFrame type.")]
		public static ScriptValue GetIFrame (ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			// The url is only checked for null; the result comes from HttpRequestStatic.IFrame,
			// not from the url.
			return new ScriptValue (HttpRequestStatic.IFrame);
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url, returns the name.")]
		public static ScriptValue GetName (ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			return url.AsUrl ().ResourceName;
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url and a parameter name, returns the value of the parameter from the query string.")]
		public static ScriptValue GetParameter (ScriptValue url, ScriptValue parameterName) {
			if (url.IsNull)
				return ScriptValue.Null;
			return url.AsUrl ().QueryString[parameterName.AsString ()];
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url, returns the path.")]
		public static ScriptValue GetPath (ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			return url.AsUrl ().ResourcePath;
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url, returns the path and name.")]
		public static ScriptValue GetPathAndName (ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			return url.AsUrl ().ResourcePathAndName;
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url, returns the querystring.")]
		public static ScriptValue GetQueryString (ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			// The localhost prefix makes a root-relative url parse as an absolute Uri. Query keeps
			// the leading ?, so /a?x=1 gives ?x=1, and a url with no query gives an empty string.
			global::System.Uri uri = new global::System.Uri ("http://localhost" + url.AsString ());
			return uri.Query;
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url, returns the names of the parameters in the query string.")]
		public static ScriptValue GetQueryStringNames (ScriptValue url) {
			if (url.IsNull)
				return ScriptValue.Null;
			return new List<string> (url.AsUrl ().QueryString.AllKeys);
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url and a parameter name, returns the value of the parameter from the query string.")]
		public static ScriptValue GetQueryStringValue (ScriptValue url, ScriptValue parameterName) {
			if (url.IsNull)
				return ScriptValue.Null;
			return url.AsUrl ().QueryString[parameterName.AsString ()];
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("")]
		public static ScriptValue MergeQueryStrings (ScriptValue queryString1, ScriptValue queryString2) {
			List<string> names = new List<string> ();
			List<string> values = new List<string> ();
			if (!queryString1.IsNull) {
				NameValueCollection queryString1Args = HttpUtility.ParseQueryString (queryString1.AsString ());
				// Keys keep the order of the first query string. A key from the second is added
				// only when it is missing, so on a clash the first value wins: a=1&b=2 merged with
				// b=3&c=4 gives ?a=1&b=2&c=4. A key repeated within one string reads back as its
				// values joined by commas.
				foreach (string key in queryString1Args.Keys) {
					names.Add (key);
					values.Add (queryString1Args[key]);
				}
			}
			if (!queryString2.IsNull) {
				NameValueCollection queryString2Args = HttpUtility.ParseQueryString (queryString2.AsString ());
				foreach (string key in queryString2Args.Keys) {
					if (!names.Contains (key)) {
						names.Add (key);
						values.Add (queryString2Args[key]);
					}
				}
			}
			StringBuilder uri = new StringBuilder ();
			for (int i = 0; i < names.Count; i++) {
				if (uri.Length > 0)
					uri.Append ("&");
				uri.Append (HttpUtility.QueryStringEncode (names[i]));
				uri.Append ("=");
				uri.Append (HttpUtility.QueryStringEncode (values[i]));
			}
			// Names and values are encoded one by one. When neither input has a key, the result is
			// an empty string, not a lone ?.
			return uri.Length > 0 ? "?" + uri.ToString () : "";
		}

		[ReturnType ("Url")]
		[ScriptFunctionDocumentation ("")]
		public static ScriptValue NormalizeQueryString (ScriptValue url) {
			Url u = url.AsUrl ();
			NameValueCollection queryString = new NameValueCollection ();
			List<string> keys = new List<string> ();
			// Keys are copied out, sorted with the default string comparer and re-added in that
			// order, so ?b=2&a=1 and ?a=1&b=2 produce the same key order.
			foreach (string key in u.QueryString.Keys)
				keys.Add (key);
			keys.Sort ();
			foreach (string key in keys)
				queryString.Add (key, u.QueryString[key]);
			// The new Url is built from the input's resource path and name plus the sorted query
			// string.
			return new Url (u.ResourcePathAndName, queryString);
		}

		[ReturnType ("String")]
		[ScriptFunctionDocumentation ("Given a url, a parameter name, and parameter value, returns a url with the value of the parameter set to the given value. If the parameter does not exist, the parameter is added to the query string. If the parameter value is not provided or is null, the parameter is removed from the query string.")]
		public static ScriptValue SetParameter (ScriptValue url, ScriptValue parameterName, ScriptValue parameterValue) {
			// Works on the url text rather than the Url type. The localhost prefix lets a
			// root-relative url parse, and only the path and the rebuilt query are written back.
			global::System.Uri uri = new global::System.Uri ("http://localhost" + url.AsString ());
			NameValueCollection args = HttpUtility.ParseQueryString (uri.Query);
			// A null value removes the name instead of setting it. /p?a=1 with b set to 2 gives
			// /p?a=1&b=2, and /p?a=1 with a set to null gives /p.
			if (!parameterValue.IsNull)
				args[parameterName.AsString ()] = parameterValue.AsString ();
			else
				args.Remove (parameterName.AsString ());
			StringBuilder returnValue = new StringBuilder ();
			returnValue.Append (uri.AbsolutePath);
			if (args.Count > 0) {
				returnValue.Append ("?");
				for (int i = 0; i < args.Count; i++) {
					if (i > 0)
						returnValue.Append ("&");
					returnValue.Append (HttpUtility.QueryStringEncode (args.GetKey (i)));
					returnValue.Append ("=");
					returnValue.Append (HttpUtility.QueryStringEncode (args[i]));
				}
			}
			return returnValue.ToString ();
		}

		[ReturnType ("List")]
		[ScriptFunctionDocumentation ("Given a url, returns a list of the path components of the url.")]
		[ScriptFunctionExample ("")]
		public static ScriptValue Split (ScriptValue url, ScriptValue removeSlashes) {
			if (url.IsNull)
				return ScriptValue.Null;
			// A null from AsUrl falls back to an empty Url. Splitting on / leaves an empty first
			// piece before the leading slash, which is removed: /a/b gives a and b, then /a and /b
			// unless removeSlashes is true. A null removeSlashes keeps the slashes.
			List<string> parts = new List<string> ((url.AsUrl () ?? (Url)"").ResourcePathAndName.Split (new string[] { "/" }, StringSplitOptions.None));
			parts.RemoveAt (0);
			if (!(removeSlashes.AsBool () ?? false)) {
				for (int i = 0; i < parts.Count; i++)
					parts[i] = "/" + parts[i];
			}
			return parts;
		}
	}
}
