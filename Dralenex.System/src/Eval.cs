/*
 * Evaluates one script expression taken from an HTTP request and writes its result to the response
 * as plain text. ProcessRequest reads HttpContext, QueryString and User, so the host has to set
 * all three before calling it. The first query-string entry is the expression, and every later
 * entry is stored as a named Script in a context dictionary. The interpreter then resolves
 * identifiers through the two indexers.
 */
using Dralenex.System;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace Dralenex.System
{
    public class Eval : IHttpResponse, IRequiresQueryString, IRequiresUser, IScriptContext
    {
        private Configuration _Configuration = null;

        private HttpContext _HttpContext;
        private NameValueCollection _QueryString;
        private User _User;
        private Dictionary<string, object> _Context;

        /// <summary>
        /// Returns the Script bound under that query-string key, or null for an unknown name.
        /// _Context is created only in ProcessRequest, so this lookup depends on that call having
        /// run.
        /// </summary>
        public object this[string name]
        {
            get
            {
                if (_Context.ContainsKey(name))
                    return _Context[name];

                return null;
            }
        }

        /// <summary>
        /// The name User, in any case, is evaluated from the current user's Id rather than looked
        /// up in the query string. Every other reserved identifier falls back to the name lookup
        /// above.
        /// </summary>
        public object this[ReservedIdentifier reservedIdentifier]
        {
            get
            {
                if (reservedIdentifier.Name.Equals("User", StringComparison.OrdinalIgnoreCase))
                    return reservedIdentifier.Evaluate(_User.Id, "User", this);

                return this[reservedIdentifier.Identifier];
            }
        }

        public Configuration Configuration
        {
            get { return this._Configuration; }
            set { this._Configuration = value; }
        }

        public string GetVersion()
        {
            return null;
        }

        #region IHttpResponse Members

        public HttpContext HttpContext { set { _HttpContext = value; } }

        public HttpWriter ProcessRequest()
        {
            HttpBinaryWriter writer = new HttpBinaryWriter(_HttpContext, "text/plain");

            _Context = new Dictionary<string, object>();
            // Index 0 is skipped here because it holds the expression itself. If the second entry
            // is a=1, the context maps a to a Script of "1".
            for (int i = 1; i < _QueryString.Count; i++)
                _Context.Add(_QueryString.Keys[i], new Script(_QueryString[i], _User, true));
            writer.Write(ScriptInterpreter.Evaluate(new Script(_QueryString[0], _User, true), this).AsString());

            return writer;
        }

        #endregion

        #region IRequiresQueryString Members

        public NameValueCollection QueryString
        {
            get { return _QueryString; }
            set { _QueryString = value; }
        }

        #endregion

        #region IRequiresUser Members

        public User User
        {
            get { return _User; }
            set { _User = value; }
        }

        #endregion

    }
}
