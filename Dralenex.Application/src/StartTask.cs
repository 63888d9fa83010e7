/*
 * Starts a task page in a separate process. ProcessRequest reads Url and an optional RedirectUrl
 * from the query string. It checks that access control accepts the resource, that a handler exists
 * and the user is authorized, and that the handler is a parsed template whose root yields exactly
 * one task and nothing else. It then launches ss.exe from the assembly's directory with the quoted
 * URL, nul and the request's cookies, and finally redirects or returns null. The host sets
 * Configuration, HttpContext, QueryString and User first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Dralenex.System;

namespace Dralenex.Application
{
    public class StartTask : IHttpResponse, IRequiresQueryString, IRequiresUser
    {
        private Configuration _Configuration;
        private HttpContext _HttpContext;
        private NameValueCollection _QueryString;
        private User _User;

        public Configuration Configuration
        {
            set { _Configuration = value; }
            get { return _Configuration; }
        }

        public string GetVersion()
        {
            return null;
        }

        public HttpContext HttpContext
        {
            set { _HttpContext = value; }
        }

        public virtual Dralenex.System.HttpWriter ProcessRequest()
        {
            string url = null;
            string redirectUrl = null;

            foreach (string key in _QueryString.AllKeys)
            {
                if (key.Equals("Url", StringComparison.OrdinalIgnoreCase))
                    url = _QueryString[key];
                if (key.Equals("RedirectUrl", StringComparison.OrdinalIgnoreCase))
                    redirectUrl = _QueryString[key];
            }

            if (url == null)
                throw new UserException("Check", "'Url' is required.");

            // The dummy host lets Uri split the URL into path and query; for example,
            // /app/run.aspx?x=1 gives AbsolutePath /app/run.aspx and Query ?x=1. The url is
            // therefore expected to start with a slash.
            Uri uri = new Uri("http://localhost" + url);

            // The root-relative name is the key used both for the access-control checks and for
            // the HttpHandlers lookup.
            string resourcePathAndName = Root.GetRelativePath(uri.AbsolutePath);
            if (!_Configuration.AccessControl.ValidateResourcePathAndName(_Configuration, resourcePathAndName))
                throw new UserException("Check", "Url '" + url + "' is not valid.");

            HttpHandler httpHandler = _Configuration.HttpHandlers[resourcePathAndName];
            if (httpHandler == null)
                throw new UserException("Check", "No handler was found for url '" + url + "'.");
            if (!_Configuration.AccessControl.IsAuthorized(_Configuration, httpHandler, _User))
                throw new UserException("Check", "You are not authorized to access url '" + url + "'.");
            if (!(httpHandler is TemplateHttpHandler))
                throw new UserException("Check", "Url '" + url + "' does not perform a task.");

            // The context imitates a fresh request to the target page: empty form, the URL's own
            // query string and the current user, so the template evaluates as it would there.
            TemplateContext context = new TemplateContext();
            context.Configuration = _Configuration;
            context.Form = new NameValueCollection();
            context.HttpHandler = httpHandler;
            context.QueryString = Dralenex.System.HttpUtility.ParseQueryString(uri.Query);
            context.ResourcePathAndName = uri.AbsolutePath;
            context.User = _User;

            // A template that failed to parse cannot be inspected, so it is refused with the same
            // message as a non-task page.
            if (((TemplateHttpHandler)httpHandler).ParseException == null)
            {
                using (TemplateContextScope scope = context.BeginScope())
                {
                    context.Initialize((TemplateHttpHandler)httpHandler, scope);
                    ValidateTaskInterpreter validateTaskInterpreter = new ValidateTaskInterpreter();
                    // The template is only walked by ValidateTaskInterpreter here, which counts
                    // root children by type.
                    ValidateTaskProperties validateTaskProperties = (ValidateTaskProperties)validateTaskInterpreter.Execute(((TemplateHttpHandler)httpHandler).Template, context);
                    // For example, a single Task child gives TaskCount 1 and NonTaskCount 0 and
                    // passes. A Task plus any other element, or two Tasks, is refused.
                    if (!(validateTaskProperties.TaskCount == 1 && validateTaskProperties.NonTaskCount == 0))
                        throw new UserException("Check", "Url '" + url + "' does not perform a task.");
                }
            }
            else
                throw new UserException("Check", "Url '" + url + "' does not perform a task.");

            // CodeBase is a file URI, so LocalPath turns it into a file system path before the
            // directory is taken.
            string currentDirectory = new Uri(global::System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            currentDirectory = Path.GetDirectoryName(currentDirectory);

            // Cookies are joined as name=value pairs separated by &, with any & inside a pair
            // written as %26; for example, a=1 and b=x&y become a=1&b=x%26y.
            string cookieList = "";
            for (int i = 0; i < _HttpContext.Request.Cookies.Count; i++)
            {
                if (cookieList != "")
                    cookieList += "&";
                cookieList += (_HttpContext.Request.Cookies[i].Name + "=" + _HttpContext.Request.Cookies[i].Value).Replace("&", "%26");
            }
            // The child process is started and not waited on, so the request returns while the
            // task runs elsewhere.
            global::System.Diagnostics.Process.Start(Path.Combine(currentDirectory, "ss.exe"), QuoteArgument(url) + " nul " + QuoteArgument(cookieList));

            if (redirectUrl != null)
                throw new HttpRedirectException(Root.AppendPath(redirectUrl));
            else
                return null;
        }

        /// <summary>
        /// Wraps a value in double quotes for the Windows command line. Backslashes before a quote
        /// are doubled and the quote escaped, and trailing backslashes are doubled so they cannot
        /// escape the closing quote; for example, x"y becomes "x\"y".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public NameValueCollection QueryString
        {
            set { _QueryString = value; }
        }

        public User User
        {
            set { _User = value; }
        }

        /// <summary>
        /// Result of the dry check: how many task and non-task children the template root produced.
        /// </summary>
        private class ValidateTaskProperties : TemplateProperties
        {
            public int TaskCount = 0;
            public int NonTaskCount = 0;
        }
        
        private class ValidateTaskInterpreter : TemplateInterpreter
        {
            /// <summary>
            /// Prepares the template like a normal interpreter, then evaluates children with the
            /// data interpreter and counts them by type. If Prepare yields no properties, both
            /// counts stay zero, which StartTask rejects. The finally block ends tracing and
            /// disposes the scope even when evaluation throws.
            /// </summary>
            public override TemplateProperties Execute(Template template, ITemplateContext context)
            {
                TemplateProperties properties = null;
                TemplateContextScope scope = null;
                bool traceEnd = false;
                TemplateProperties result;

                try
                {
                    Prepare(template, context, ref properties, ref scope, ref traceEnd);

                    int taskCount = 0;
                    int nonTaskCount = 0;
                    if (properties != null)
                    {
                        IEnumerable<TemplateProperties> filteredChildren = ExecuteChildren<TemplateProperties>(template, context, TemplateInterpreter.DataTemplateInterpreter);
                        foreach (TemplateProperties child in filteredChildren)
                        {
                            if (child is TaskProperties)
                                taskCount++;
                            else
                                nonTaskCount++;
                        }
                    }

                    result = new ValidateTaskProperties() { TaskCount = taskCount, NonTaskCount = nonTaskCount };
                }
                finally
                {
                    if (traceEnd)
                        EndTrace(template);
                    if (scope != null)
                        scope.Dispose();
                }

                return result;
            }
        }
    }
}
