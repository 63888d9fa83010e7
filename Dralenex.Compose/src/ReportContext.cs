/*
 * Wraps a template context so that scripts see report parameters first and the wrapped context
 * second. A name lookup searches the ReportParameters names and, on a match, reads the value at
 * the same position. Reserved identifiers, browser, configuration, URL, user and HTTP members,
 * BeginScope and the remaining context members are forwarded to the wrapped context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dralenex;
using Dralenex.System;

namespace Dralenex.Compose
{
    public class ReportContext : ITemplateContext, IScriptContext, ICloneable
    {
        ReportParameters _Parameters;
        ITemplateContext _Context;

        /// <summary>
        /// Starts with a base ReportParameters, which has no names, so every lookup falls through
        /// to the wrapped context.
        /// </summary>
        public ReportContext(ITemplateContext context)
            : this(new ReportParameters(), context)
        {
        }

        public ReportContext(ReportParameters parameters, ITemplateContext context)
        {
            _Parameters = parameters;
            _Context = context;
        }

        /// <summary>
        /// The clone shares the same parameters object but gets its own copy of the wrapped
        /// context, which must implement ICloneable for the cast to succeed.
        /// </summary>
        public object Clone()
        {
            return new ReportContext(_Parameters, (ITemplateContext)((ICloneable)_Context).Clone());
        }

        public object this[string name]
        {
            get
            {
                if (_Parameters != null)
                {
                    // IndexOf returns the first match, so when a name appears twice in a chained
                    // parameter list, the earlier layer wins. A name that is not found gives -1
                    // and goes to the wrapped context.
                    int index = _Parameters.Names.ToList().IndexOf(name);

                    if (index != -1)
                    {
                        return _Parameters[index];
                    }
                }

                return _Context[name];
            }
        }

        /// <summary>
        /// The private flag has no effect; the lookup behaves like the single-name indexer.
        /// </summary>
        public object this[string name, bool @private]
        {
            get
            {
                return this[name];
            }
        }

        /// <summary>
        /// Reserved identifiers skip the report parameters entirely.
        /// </summary>
        public object this[ReservedIdentifier reservedIdentifier]
        {
            get
            {
                return _Context[reservedIdentifier];
            }
        }

        public ReportParameters Parameters
        {
            get { return _Parameters; }
        }

        public TemplateContextScope BeginScope()
        {
            return _Context.BeginScope();
        }

        public HttpBrowserCapabilities Browser
        {
            get { return _Context.Browser; }
        }

        public Configuration Configuration
        {
            get { return _Context.Configuration; }
        }

        public ITemplateContext ParentContext
        {
            get { return _Context.ParentContext; }
        }

        public string ResourcePathAndName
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

        /// <summary>
        /// Follows the same order as the indexer: a report parameter name counts as defined before
        /// the wrapped context is asked.
        /// </summary>
        public bool IsValueDefined(string name)
        {
            if (_Parameters != null && _Parameters.Names.Contains(name))
            {
                return true;
            }

            return _Context.IsValueDefined(name);
        }
    }
}
