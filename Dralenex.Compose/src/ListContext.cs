/*
 * Overlays a set of named list parameter values on top of an existing template context, so
 * templates evaluated for a list can read those values by name. Name lookups and IsValueDefined
 * consult the parameters first and fall back to the wrapped context. All other members, including
 * reserved-identifier lookup, forward straight to the wrapped context. Either constructor can be
 * used; the first supplies a parameter set with no names.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Dralenex.Compose.List;
using Dralenex.Compose;
using Dralenex.System;

namespace Dralenex.Compose
{
    public class ListContext : ITemplateContext, IScriptContext, ICloneable
    {
        /// <summary>
        /// May be null when the two-argument constructor is given null; the indexer and
        /// IsValueDefined check for that and then consult only the wrapped context.
        /// </summary>
        private ListParameters    _Parameters;
        private ITemplateContext  _Context;

        public ListContext (ITemplateContext context)
        {
            _Parameters = new ListParameters();
            _Context    = context;
        }

        public ListContext (ListParameters parameters, ITemplateContext context)
        {
            _Parameters = parameters;
            _Context    = context;
        }

        public Object Clone ()
        {
            // Parameters are shared between the clone and the original; only the wrapped context
            // is cloned.
            return new ListContext (_Parameters, (ITemplateContext) ((ICloneable) _Context).Clone());
        }

        public Object this[String name]
        {
            get 
            {
                if (_Parameters != null)
                {
                    // Row parameters shadow context values of the same name; a name not among them
                    // falls through to the wrapped context.
                    var index = new List<String> (_Parameters.Names).IndexOf (name);
                    // The index found among Names is used to read the value, so the parameter set
                    // must list names and values in the same order. For example, with names "a"
                    // and "b", looking up "b" gives index 1 and returns _Parameters[1]. With
                    // duplicate names, the first match wins.
                    if (index != -1)
                    {
                        return _Parameters[index];
                    }
                }

                return _Context [name];
            }
        }

        public Object this[String name, Boolean @private]
        {
            get 
            { 
                // The private flag is ignored; lookup is the same as by name alone.
                return this[name];
            }
        }

        /// <summary>
        /// Reserved identifiers skip the parameter overlay entirely, so a parameter cannot shadow
        /// them.
        /// </summary>
        public Object this[ReservedIdentifier reservedIdentifier]
        {
            get
            {
                return _Context [reservedIdentifier];
            }
        }

        public ListParameters Parameters
        {
            get { return _Parameters; }
        }

        #region TemplateContextDelegations

        public TemplateContextScope BeginScope ()
        {
            return _Context.BeginScope ();
        }

        public HttpBrowserCapabilities Browser
        {
            get { return _Context.Browser; }
        }

        public Configuration Configuration
        {
            get { return _Context.Configuration; }
        }

        /// <summary>
        /// This is the wrapped context's parent, not the wrapped context itself, so walking up from
        /// a ListContext skips one level.
        /// </summary>
        public ITemplateContext ParentContext
        {
            get { return _Context.ParentContext; }
        }

        public String ResourcePathAndName
        {
            get { return _Context.ResourcePathAndName; }
        }

        public TemplateStack Stack
        {
            get { return _Context.Stack; }
        }

        public Url Url
        {
            get { return _Context.Url; }
        }

        public User User	    
        {
            get { return _Context.User; }
        }

        public HttpContext HttpContext
        {
            get { return _Context.HttpContext; }
        }

        public HttpHandler HttpHandler
        {
            get { return _Context.HttpHandler; }
        }

        public Boolean IsValueDefined (String name)
        {
            // Uses the same order as the name indexer, so a name reported as defined here resolves
            // from the same source. Matching uses the default string equality and is
            // case-sensitive.
            if (_Parameters != null && new List<String> (_Parameters.Names).Contains (name))
            {
                return true;
            }

            return _Context.IsValueDefined (name);
        }
        #endregion
    }

    /// <summary>
    /// The base parameter set has no names and returns null for any index, so a ListContext built
    /// on it defers every lookup.
    /// </summary>
    public class ListParameters : IScriptClosureParameters, IScriptClosureParameterValues
    {
        public virtual IEnumerable<String> Names
        {
            get
            {
                return new List<String>();
            }
        }

        public virtual Object this [Int32 index]
        {
            get
            {
                return null;
            }
        }
    }
}
