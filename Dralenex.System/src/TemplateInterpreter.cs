/*
 * Executes templates and resolves URLs into template results. A localhost URL is mapped to a
 * configured HttpHandler and run either as a parsed template or through a synthetic HTTP request.
 * Its RootTemplateProperties are cached in a request-scoped LocalCache and, for server-cacheable
 * handlers, in a static global cache guarded by __GlobalCacheLock. Other hosts are fetched over
 * HTTP or through a pending/completed file spool. Template execution goes through Prepare, which
 * evaluates trace, script, When, Access and check templates in a fixed order before creating
 * properties. Child templates and URL lists run either sequentially or on worker delegates that
 * drain a shared locked queue and rethrow the first collected exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web;
using System.Threading;

namespace Dralenex.System
{
    public partial class TemplateInterpreter : ITemplateInterpreter
    {
        #region Private Classes

        /// <summary>
        /// Runs the children of one template whose type matches TProperties on _ThreadCount
        /// workers, each child against a clone of the context. Results are collected in completion
        /// order, not child order. Unlike the sequential ExecuteChildren overloads, the template
        /// itself is not pushed on context.Stack here.
        /// </summary>
        private class ParallelExecuteChildren<TProperties> where TProperties : TemplateProperties
        {
            /// <summary>
            /// Guards _ChildTemplateQueue, _Results and _Exceptions, which all workers share.
            /// </summary>
            private object _Lock = new object();

            private int _ThreadCount;
            private Queue<Template> _ChildTemplateQueue;
            private ITemplateContext _Context;
            private List<TProperties> _Results;
            private List<Exception> _Exceptions;
            /// <summary>
            /// When null, each child is run by its own Template.Interpreter.
            /// </summary>
            private ITemplateInterpreter _Interpreter;

            public ParallelExecuteChildren(Template template, ITemplateContext context, ITemplateInterpreter interpreter, int threadCount)
            {
                _ThreadCount = threadCount;
                _ChildTemplateQueue = new Queue<Template>();
                _Results = new List<TProperties>();
                _Exceptions = new List<Exception>();
                _Context = context;
                _Interpreter = interpreter;

                // Only matching children are queued. ExecuteChildren empties the queue, so a
                // second call on the same instance runs no children and returns the same list.
                foreach (Template t in template.ChildTemplates)
                    if (t.Is(typeof(TProperties)))
                        _ChildTemplateQueue.Enqueue(t);
            }

            private void _EndExecuteUrl(IAsyncResult result)
            {
            }

            /// <summary>
            /// Starts _ThreadCount delegates with BeginInvoke, which runs them on the thread pool,
            /// then blocks on each EndInvoke until every worker has left its loop. Child failures
            /// are collected rather than thrown on the workers, so the remaining children still
            /// run. Only the first collected exception is rethrown here; the rest are discarded.
            /// With a thread count of 0 no worker starts and an empty list is returned.
            /// </summary>
            public List<TProperties> ExecuteChildren()
            {
                var executers = new ChildExecuter[_ThreadCount];
                var resultsArray = new IAsyncResult[_ThreadCount];

                for (int i = 0; i < _ThreadCount; i++)
                {
                    executers[i] = new ChildExecuter(_ExecuteChildren);
                    resultsArray[i] = executers[i].BeginInvoke(null, null);
                }

                for (int i = 0; i < _ThreadCount; i++)
                    executers[i].EndInvoke(resultsArray[i]);

                lock (_Lock)
                    if (_Exceptions.Count > 0)
                        throw _Exceptions[0];
                    else
                        return _Results;
            }

            /// <summary>
            /// Worker loop: takes one child at a time under the lock and exits when the queue is
            /// empty, so how many children each worker handles depends on timing.
            /// </summary>
            private void _ExecuteChildren()
            {
                Template t;
                TemplateProperties p;
                ITemplateContext context;

                while (true)
                {
                    lock (_Lock)
                        if (_ChildTemplateQueue.Count == 0)
                            break;
                        else
                            t = _ChildTemplateQueue.Dequeue();

                    try
                    {
                        // Each child gets the result of cloning the shared context rather than the
                        // shared context itself.
                        context = (ITemplateContext)_Context.Clone();

                        if (_Interpreter == null)
                            p = t.Interpreter.Execute(t, context);
                        else
                            p = _Interpreter.Execute(t, context);

                        // A null result is dropped. A result that is a collection of properties is
                        // flattened into its items, each cast to TProperties.
                        if (p != null)
                            if (p.GetType().IsSubclassOf(typeof(IEnumerable<TemplateProperties>)))
                                foreach (TemplateProperties childP in (IEnumerable<TemplateProperties>)p)
                                    _Results.Add((TProperties)childP);
                            else
                                lock (_Lock)
                                    _Results.Add((TProperties)p);
                    }
                    catch (Exception e)
                    {
                        // The failure is recorded and the worker goes on to the next queued child.
                        lock (_Lock)
                            _Exceptions.Add(e);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a set of URLs concurrently through ExecuteUrl. The constructor first satisfies
        /// what it can from the global cache and queues only the rest. Results are keyed by URL
        /// string, so a URL listed twice is executed once.
        /// </summary>
        private class ParallelExecuteUrls
        {
            /// <summary>
            /// Worker count shared by all instances; __Initialize sets it to 2.
            /// </summary>
            private static int __ThreadCount;
            private object _Lock = new object();

            private Queue<string> _UrlsQueue;
            private ITemplateContext _Context;
            private Dictionary<string, TemplateProperties> _Results;
            private List<Exception> _Exceptions;
            private DataGovernor _DataGovernor;
            private HttpRequestStatic _HttpRequestStatic;

            public ParallelExecuteUrls(IEnumerable<string> urls, ITemplateContext context)
            {
                _UrlsQueue = new Queue<string>();
                _Results = new Dictionary<string, TemplateProperties>();
                _Exceptions = new List<Exception>();
                _Context = context;
                // Captured on the caller's thread, because each worker must reinstall the caller's
                // DataGovernor and request store before calling ExecuteUrl.
                _DataGovernor = DataGovernor.Current;
                _HttpRequestStatic = HttpRequestStatic.Current;

                RootTemplateProperties properties;
                CachedUrl cachedUrl;

                foreach (string url in urls)
                {
                    // The key pairs the configuration with the URL, so the same URL under two
                    // configurations makes two entries. Only the global cache is consulted here;
                    // the local cache is checked later inside ExecuteUrl.
                    cachedUrl = new CachedUrl(context.Configuration, (Url)url);

                    lock (TemplateInterpreter.__GlobalCacheLock)
                        TemplateInterpreter.__GlobalCache.TryGetValue(cachedUrl, out properties);

                    if (properties != null)
                    {
                        Log.Url("Processing request from global cache", (Url)url);
                        // A URL that is already answered or already queued is not added again, so
                        // workers never add a duplicate key to _Results.
                        if (!_Results.ContainsKey(url))
                            _Results.Add(url, properties);
                    }
                    else if (!_UrlsQueue.Contains(url))
                        _UrlsQueue.Enqueue(url);
                }
            }

            private void _EndExecuteUrl(IAsyncResult result)
            {
            }

            /// <summary>
            /// Follows the same pattern as ParallelExecuteChildren.ExecuteChildren. __ThreadCount
            /// workers drain the queue, and the first recorded exception is thrown only after all
            /// of them finish. Otherwise the dictionary returns cached and freshly executed results
            /// together.
            /// </summary>
            public Dictionary<string, TemplateProperties> ExecuteUrls()
            {
                var executers = new UrlExecuter[__ThreadCount];
                var resultsArray = new IAsyncResult[__ThreadCount];

                for (int i = 0; i < __ThreadCount; i++)
                {
                    executers[i] = new UrlExecuter(_ExecuteUrls);
                    resultsArray[i] = executers[i].BeginInvoke(null, null);
                }

                for (int i = 0; i < __ThreadCount; i++)
                    executers[i].EndInvoke(resultsArray[i]);

                lock (_Lock)
                    if (_Exceptions.Count > 0)
                        throw _Exceptions[0];
                    else
                        return _Results;
            }

            private void _ExecuteUrls()
            {
                string url;
                TemplateProperties properties;

                while (true)
                {
                    lock (_Lock)
                        if (_UrlsQueue.Count == 0)
                            break;
                        else
                            url = _UrlsQueue.Dequeue();

                    try
                    {
                        // Installs the caller's DataGovernor and HttpRequestStatic on this pool
                        // thread, so ExecuteUrl's request-scoped lookups, including its
                        // LocalCache, resolve to the caller's state.
                        DataGovernor.Initialize(_DataGovernor);
                        HttpRequestStatic.Current = _HttpRequestStatic;

                        try
                        {
                            properties = ExecuteUrl((Url)url, _Context);

                            lock (_Lock)
                                _Results.Add(url, properties);
                        }
                        finally
                        {
                            // Cleared in finally so the pool thread does not keep the caller's
                            // request state after this URL, even when ExecuteUrl throws.
                            HttpRequestStatic.Current = null;
                            DataGovernor.Reset();
                        }
                    }
                    catch (Exception e)
                    {
                        lock (_Lock)
                            _Exceptions.Add(e);
                    }
                }
            }

            [InvokeDuringInitialization()]
            private static void __Initialize()
            {
                __ThreadCount = 2;
            }
        }

        /// <summary>
        /// Dictionary key for cached template results: a configuration plus a URL, with the hash
        /// computed once at construction. The key is also registered with LongLivedObjectManager,
        /// and its Purge method evicts the entry from the global cache.
        /// </summary>
        private class CachedUrl : ILongLivedObject
        {
            private Configuration _Configuration;
            private Url _Url;
            private int _HashCode;

            public CachedUrl(Configuration configuration, Url url)
            {
                _Configuration = configuration;
                _Url = url;

                // Hash combine: with configuration hash c and URL hash u, the result is 37 * (37 *
                // 17 + c) + u, that is 23273 + 37c + u.
                _HashCode = 17;

                _HashCode = 37 * _HashCode + _Configuration.GetHashCode();
                _HashCode = 37 * _HashCode + _Url.GetHashCode();
            }

            public override bool Equals(object o)
            {
                // Only exact CachedUrl instances take the typed comparison. Any other object falls
                // back to object's reference equality, which is false for a different instance.
                if (o != null && o.GetType() == typeof(CachedUrl))
                    return Equals((CachedUrl)o);
                else
                    return base.Equals(o);
            }

            public bool Equals(CachedUrl cachedUrl)
            {
                // Configurations are compared with the != operator and URLs with Equals, the same
                // two inputs that feed the hash.
                if (_Configuration != cachedUrl._Configuration)
                    return false;

                if (!_Url.Equals(cachedUrl._Url))
                    return false;

                return true;
            }

            public override int GetHashCode()
            {
                return _HashCode;
            }

            public string GetName()
            {
                return "Template Results for " + _Url;
            }

            /// <summary>
            /// Evicts this key from the global cache through __PurgeCachedUrl, which also
            /// unregisters it from LongLivedObjectManager.
            /// </summary>
            public void Purge()
            {
                TemplateInterpreter.__PurgeCachedUrl(this);
            }
        }

        private class InterpreterWorkerRequest : HttpWorkerRequest
        {
            private Uri _Uri;
            private string _UserAgent;

            public InterpreterWorkerRequest(string url, string userAgent)
            {
                // The handler sees a localhost URI whose path is Root.AppendPath applied to the
                // given URL; host, port, path and query are all read from this URI.
                _Uri = new Uri("http://localhost" + Root.AppendPath(url));
                _UserAgent = userAgent;
            }

            public override void EndOfRequest()
            {
            }

            public override void FlushResponse(bool finalFlush)
            {
            }

            public override string GetHttpVerbName()
            {
                return "GET";
            }

            public override string GetHttpVersion()
            {
                return "HTTP/1.1";
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Only the User-Agent header is supplied. When no user agent was passed, for
                // example because the calling context has no HttpContext, a fixed browser string
                // is returned. Every other known header defers to the base class.
                if (index == HttpWorkerRequest.HeaderUserAgent)
                    return _UserAgent ?? "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1)";

                return base.GetKnownRequestHeader(index);
            }

            public override string GetLocalAddress()
            {
                return _Uri.Host;
            }

            public override int GetLocalPort()
            {
                return _Uri.Port;
            }

            public override string GetQueryString()
            {
                // The query is returned without its leading '?': for "/list?page=2", Uri.Query is
                // "?page=2" and the result is "page=2". A URL with no query gives "".
                return _Uri.Query != "" ? _Uri.Query.Substring(1) : "";
            }

            public override string GetRawUrl()
            {
                return _Uri.PathAndQuery;
            }

            public override string GetRemoteAddress()
            {
                // The remote address is reported as the same localhost host as the local address.
                return GetLocalAddress();
            }

            public override int GetRemotePort()
            {
                return 0;
            }

            public override string GetUriPath()
            {
                return _Uri.AbsolutePath;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
            }

            /// <summary>
            /// Sending a body from a file handle, a file name or a memory buffer throws. A handler
            /// run through this request that writes its response by one of these routes therefore
            /// fails.
            /// </summary>
            public override void SendResponseFromFile(IntPtr handle, long offset, long length)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
            }
        }

        /// <summary>
        /// Request-scoped cache of URL results, obtained through HttpRequestStatic.GetOrCreate.
        /// Lock guards Cache because parallel URL workers reinstall the caller's HttpRequestStatic
        /// and so share this instance.
        /// </summary>
        private class LocalCache
        {
            public readonly Dictionary<CachedUrl, RootTemplateProperties> Cache = new Dictionary<CachedUrl, RootTemplateProperties>();
            public readonly object Lock = new object();
        }

        #endregion

        #region Constructors

        public TemplateInterpreter()
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Flattens raw child results into one typed list. Null slots are skipped, a result that is
        /// itself a collection of properties contributes each of its items, and anything else is
        /// added as is. Example: [A, null, collection{B, C}] gives [A, B, C]. Each item is cast to
        /// TProperties, so a mismatched type throws InvalidCastException.
        /// </summary>
        private List<TProperties> ExecuteChildren_ConvertResults<TProperties>(IEnumerable<TemplateProperties> results) where TProperties : TemplateProperties
        {
            var childPropertiesList = new List<TProperties>();

            foreach (var resultItem in results)
                if (resultItem != null)
                {
                    if (resultItem is IEnumerable<TemplateProperties>)
                        foreach (TemplateProperties childP in (IEnumerable<TemplateProperties>)resultItem)
                            childPropertiesList.Add((TProperties)childP);
                    else
                        childPropertiesList.Add((TProperties)resultItem);
                }

            return childPropertiesList;
        }

        private TemplateProperties ExecuteChildren_Execute(Template template, ITemplateInterpreter interpreter, ITemplateContext context)
        {
            return interpreter.Execute(template, context);
        }

        /// <summary>
        /// Static state created by __Initialize. ChildExecuter and UrlExecuter are the worker
        /// delegate types started with BeginInvoke.
        /// </summary>
        private static DataTemplateInterpreter __DataTemplateInterpreter;
        private static Dictionary<CachedUrl, RootTemplateProperties> __GlobalCache;
        private static object __GlobalCacheLock = new object();
        private delegate void ChildExecuter();
        private delegate void UrlExecuter();

        /// <summary>
        /// Writes a URL's HTTP output to the file at filePathAndName, regenerating it only when the
        /// file is missing or stale. A urlExpiration of -1 means the file never goes stale by age.
        /// Otherwise the file is stale when its last write time is more than urlExpiration minutes
        /// old: with 30, a file written 45 minutes ago is regenerated and one written 10 minutes
        /// ago is kept.
        /// </summary>
        [DralenexException]
        public static void ExecuteUrl(Url url, ITemplateContext context, string filePathAndName, int urlExpiration, params string[] conversions)
        {
            var cachedUrl = new CachedUrl(context.Configuration, url);

            // The work happens once per URL per local cache; an existing key returns at once,
            // before any file check.
            var localCache = HttpRequestStatic.GetOrCreate<LocalCache>();

            lock (localCache.Lock)
                if (localCache.Cache.ContainsKey(cachedUrl))
                {
                    Log.Url("Processing request from local cache", url);
                    return;
                }

            try
            {
                if (!File.Exists(filePathAndName) || (urlExpiration != -1 && File.GetLastWriteTime(filePathAndName) < DateTime.Now.AddMinutes(urlExpiration * -1)))
                {
                    // Runs the full URL pipeline, caches included. The result must be a
                    // RootTemplateProperties or the cast throws.
                    var httpWriter = ((RootTemplateProperties)ExecuteUrl(url, context)).Http;

                    // If the file doesn't exist, write it and set it to the HTTP results
                    // If was an update, and other process beat us to it, we can read their file, just updated the last write 
                    // Otherwise, create the new file

                    if (File.Exists(filePathAndName) && File.GetCreationTime(filePathAndName) >= httpWriter.LastModified)
                        File.SetLastWriteTime(filePathAndName, DateTime.Now);
                    else
                    {
                        using (var file = File.Open(filePathAndName, FileMode.Create))
                            httpWriter.WriteTo(file);

                        // The file's creation time records the LastModified of the content it
                        // holds, and the comparison above reads it on the next refresh.
                        File.SetCreationTime(filePathAndName, httpWriter.LastModified);
                    }
                }
            }
            finally
            {
                // Recorded in finally, so even a failed attempt is not retried within this local
                // cache. The stored value is null: it only marks the URL as handled here, and the
                // main ExecuteUrl treats a null value as a cache miss.
                lock (localCache.Lock)
                    if (!localCache.Cache.ContainsKey(cachedUrl))
                        localCache.Cache.Add(cachedUrl, null);
            }
        }

        /// <summary>
        /// Runs without an access check, so both caches are used.
        /// </summary>
        public static TemplateProperties ExecuteUrl(Url url, ITemplateContext context)
        {
            return ExecuteUrl(url, context, false);
        }

        /// <summary>
        /// Resolves a URL to template properties. Non-localhost URLs are fetched remotely and never
        /// cached here. Localhost URLs are first looked up in the local cache and then the global
        /// cache, then dispatched to the configured handler with redirects followed, and finally
        /// stored back in the caches. With checkAccess true, the caches are neither read nor
        /// written and each handler is authorized against the context user.
        /// </summary>
        [DralenexException]
        public static TemplateProperties ExecuteUrl(Url url, ITemplateContext context, bool checkAccess)
        {
            // Fetch

            if (url == null)
                throw new ApplicationException("Url is required.");

            RootTemplateProperties properties = null;

            if (url.Host != "localhost")
            {
                // Under an access check, remote URLs are refused outright.
                if (checkAccess)
                    throw context.Configuration.AccessControl.UnauthorizedException(context.Configuration, context.HttpContext, context.User);

                Log.Url("Processing web request", url);

                properties = new RootTemplateProperties();
                // The body is not read here. A WriteDelegate attached below produces the bytes
                // when the writer is written, so the returned properties carry a deferred
                // response.
                properties.CreateHttpBinaryWriter(context, "application/octet-stream");

                // Spool mode is used only when DralenexFetchEnabled is "Y" (in any case) and
                // DralenexFetchPath is set. The URL-encoded URL names a file under both the
                // pending and the completed subfolders.
                if (context.Configuration.Settings["DralenexFetchEnabled"] != null && context.Configuration.Settings["DralenexFetchEnabled"].Equals("Y", StringComparison.OrdinalIgnoreCase) && context.Configuration.Settings["DralenexFetchPath"] != null)
                {
                    var pendingFilePathAndName = Path.Combine(Path.Combine(context.Configuration.Settings["DralenexFetchPath"], "pending"), HttpUtility.UrlEncode((string)url));
                    var completedFilePathAndName = Path.Combine(Path.Combine(context.Configuration.Settings["DralenexFetchPath"], "completed"), HttpUtility.UrlEncode((string)url));

                    try
                    {
                        // Creating the pending file registers the URL; WriteFetchResponse later
                        // waits for this file to disappear. CreateNew throws IOException when the
                        // file already exists, which is treated as already registered.
                        using (var file = File.Open(pendingFilePathAndName, FileMode.CreateNew))
                        { }
                    }
                    catch (IOException)
                    { }    // Already exists

                    // LastModified is unknown until the completed file is read. It starts at
                    // DateTime.MaxValue, and WriteFetchResponse replaces it with the completed
                    // file's creation time.
                    properties.Http.LastModified = DateTime.MaxValue;
                    ((HttpBinaryWriter)properties.Http).WriteDelegate = delegate() { WriteFetchResponse((HttpBinaryWriter)properties.Http, pendingFilePathAndName, completedFilePathAndName); };
                }
                else
                {
                    // Direct mode sends the request and receives the response headers here, but
                    // the body stream is read only when the WriteDelegate runs.
                    var request = (HttpWebRequest)WebRequest.Create((string)url);

                    // When the URL names an OAuth2 password, the decrypted password from the
                    // configuration is sent as an "OAuth" Authorization header.
                    if (url.OAuth2Password != null)
                        request.Headers.Add("Authorization", "OAuth " + ((OAuth2Password)context.Configuration.Passwords[url.OAuth2Password]).Decrypt());

                    var webResponse = (HttpWebResponse)request.GetResponse();

                    properties.Http.LastModified = webResponse.LastModified;
                    ((HttpBinaryWriter)properties.Http).WriteDelegate = delegate() { WriteWebResponse((HttpBinaryWriter)properties.Http, webResponse); };
                }

                return properties;
            }

            // Only localhost URLs reach this point.
            var cachedUrl = new CachedUrl(context.Configuration, url);
            var localCache = HttpRequestStatic.GetOrCreate<LocalCache>();

            if (!checkAccess)
            {
                lock (localCache.Lock)
                    localCache.Cache.TryGetValue(cachedUrl, out properties);

                // A null value counts as a miss, including the marker stored by the file-writing
                // overload.
                if (properties != null)
                {
                    Log.Url("Processing request from local cache", url);
                    return properties;
                }

                // When HttpRequestStatic.RefreshCache is set, the global entry is removed instead
                // of read. The URL is then executed again and re-cached below.
                lock (__GlobalCacheLock)
                    if (HttpRequestStatic.RefreshCache)
                        __GlobalCache.Remove(cachedUrl);
                    else
                        __GlobalCache.TryGetValue(cachedUrl, out properties);

                if (properties != null)
                {
                    Log.Url("Processing request from global cache", url);
                    return properties;
                }
            }

            Log.EnterMethod(url.ToString());
            Log.Url("Processing request", url);

            try
            {
                HttpHandler handler;

                // The outer loop repeats the handler lookup after a redirect to a new URL. The
                // inner loop retries the same URL after a redirect that only swaps the handler or
                // the response method.
                while (true)
                {
                    var resourcePathAndName = url.ResourcePathAndName;
                    var responseMethodName = "ProcessRequest";

                    // A ';' suffix selects a response method other than ProcessRequest, and only
                    // the last ';' splits. For "/reports/list.tpl;Export" (24 characters) the
                    // method is "Export" (6), and the resource is the first 24 - 6 - 1 = 17
                    // characters, "/reports/list.tpl".
                    if (resourcePathAndName.LastIndexOf(';') != -1)
                    {
                        responseMethodName = resourcePathAndName.Substring(resourcePathAndName.LastIndexOf(';') + 1);
                        resourcePathAndName = resourcePathAndName.Substring(0, resourcePathAndName.Length - responseMethodName.Length - 1);
                    }

                    handler = context.Configuration.HttpHandlers[resourcePathAndName];

                    if (handler == null)
                        throw new ApplicationException("No handler was found for '" + url + "'.");

                    bool redirected = false;

                    while (true)
                    {
                        try
                        {
                            // Authorization is checked on every inner iteration, so a handler
                            // swapped in by a redirect is checked too.
                            if (checkAccess && !context.Configuration.AccessControl.IsAuthorized(context.Configuration, handler, context.User))
                                throw context.Configuration.AccessControl.UnauthorizedException(context.Configuration, context.HttpContext, context.User);

                            if (handler is TemplateHttpHandler)
                            {
                                var templateHandler = (TemplateHttpHandler)handler;
                                var templateContext = new TemplateContext(url, templateHandler, context);

                                // ParseTemplate is called on each execution. A recorded
                                // ParseException is rethrown here instead of running the template.
                                templateHandler.ParseTemplate();

                                if (templateHandler.ParseException != null)
                                    throw templateHandler.ParseException;

                                // The template runs inside a scope of a new TemplateContext built
                                // from the URL, the handler and the caller's context. Initialize
                                // fills that scope before execution, and the scope is disposed
                                // when execution ends.
                                using (var scope = templateContext.BeginScope())
                                {
                                    templateContext.Initialize(templateHandler, scope);

                                    Log.EnterMethod((templateHandler.Description ?? templateHandler.FileName) + " Template");

                                    try
                                    {
                                        properties = (RootTemplateProperties)templateHandler.Template.Interpreter.Execute(templateHandler.Template, templateContext);
                                    }
                                    finally
                                    {
                                        Log.LeaveMethod((templateHandler.Description ?? templateHandler.FileName) + " Template");
                                    }
                                }
                            }
                            else
                            {
                                // Non-template handlers run in a synthetic HttpContext that
                                // carries the caller's user agent when the caller has an
                                // HttpContext.
                                var httpContext = new HttpContext(new InterpreterWorkerRequest((string)url, context.HttpContext != null ? context.HttpContext.Request.UserAgent : null));

                                properties = new RootTemplateProperties();

                                // NOTE: HttpHandler instances are not thread safe so a new response must be created for each 

                                var response = handler.CreateResponse(context.Configuration, httpContext, resourcePathAndName, context.User);

                                // ProcessRequest is called directly. Any other method name is
                                // invoked by reflection only if the handler reports having it;
                                // otherwise Http is not assigned.
                                if (responseMethodName == "ProcessRequest")
                                    properties.Http = response.ProcessRequest();
                                else if (handler.HasResponseMethod(responseMethodName) == true)
                                    try
                                    {
                                        properties.Http = (HttpWriter)handler.GetResponseMethod(responseMethodName).Invoke(response, null);
                                    }
                                    catch (Exception e)
                                    {
                                        // Reflection wraps thrown exceptions in
                                        // TargetInvocationException. Unwrapping every layer lets
                                        // an HttpRedirectException from the method reach the catch
                                        // below, and gives callers the original exception.
                                        while (e is TargetInvocationException)
                                            e = e.InnerException;

                                        throw e;
                                    }
                            }

                            break;
                        }
                        catch (HttpRedirectException e)
                        {
                            // A redirect with a URL restarts the outer loop with the URL made
                            // relative by Root.GetRelativePath. A redirect without a URL swaps in
                            // the given handler and/or method name and retries the inner loop.
                            if (e.Url != null)
                            {
                                url = (Url)Root.GetRelativePath(e.Url);
                                redirected = true;
                                break;
                            }
                            else
                            {
                                if (e.Handler != null)
                                    handler = e.Handler;

                                if (e.ResponseMethodName != null)
                                    responseMethodName = e.ResponseMethodName;
                            }
                        }
                    }

                    if (!redirected)
                        break;
                }

                // Cache the results of the template for future requests

                if (!checkAccess)
                {
                    // Global cache entries are registered with LongLivedObjectManager. The size is
                    // Small when there is no Http writer or its ContentLength is at most 1024
                    // bytes, and Large otherwise: 800 bytes is Small, 5000 is Large. The first
                    // result stored for a key wins.
                    if (handler.ServerCacheable)
                    {
                        lock (__GlobalCacheLock)
                            if (!__GlobalCache.ContainsKey(cachedUrl))
                                __GlobalCache.Add((CachedUrl)LongLivedObjectManager.Add(cachedUrl, properties.Http == null || properties.Http.ContentLength <= 1024 ? ObjectSize.Small : ObjectSize.Large), properties);
                    }
                    else
                        if (context.HttpHandler != null)
                            context.HttpHandler.DisableServerCaching();

                    // The local cache is filled whether or not the handler is server cacheable.
                    lock (localCache.Lock)
                        if (!localCache.Cache.ContainsKey(cachedUrl))
                            localCache.Cache.Add(cachedUrl, properties);
                }

                return properties;
            }
            finally
            {
                Log.LeaveMethod(url.ResourcePathAndName);
            }
        }
        
        /// <summary>
        /// Spool reader used as the WriteDelegate. It polls every 100 ms until the pending file is
        /// gone, then retries opening the completed file every 100 ms until the open succeeds. It
        /// then copies the file to the writer in 64 KB chunks.
        /// </summary>
        public static void WriteFetchResponse(HttpBinaryWriter http, string pendingFilePathAndName, string completedFilePathAndName)
        {
            while (File.Exists(pendingFilePathAndName))
                Thread.Sleep(100);

            FileStream file;
            while (true)
                try
                {
                    file = File.OpenRead(completedFilePathAndName);
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }

            using (file)
            {
                byte[] buffer = new byte[65536];
        		int read = 0;

        		while ((read = file.Read(buffer, 0, buffer.Length)) != 0)
                    http.Write(buffer, read);

                // The completed file's creation time becomes the response's LastModified,
                // replacing the DateTime.MaxValue set when the URL was registered.
                http.LastModified = File.GetCreationTime(completedFilePathAndName);
            }
        }

        /// <summary>
        /// Direct-fetch WriteDelegate: copies the response body to the writer in 64 KB chunks, then
        /// closes the response.
        /// </summary>
        public static void WriteWebResponse(HttpBinaryWriter http, HttpWebResponse webResponse)
        {
            Stream stream = webResponse.GetResponseStream();

            byte[] buffer = new byte[65536];
    		int read = 0;

    		while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                http.Write(buffer, read);

            webResponse.Close();
        }
        
        /// <summary>
        /// Typed wrappers: the result is cast to TProperties, so a result of another type throws
        /// InvalidCastException, while null passes through.
        /// </summary>
        public static TProperties ExecuteUrl<TProperties>(Url url, ITemplateContext context) where TProperties : TemplateProperties
        {
            return (TProperties)ExecuteUrl(url, context, false);
        }

        public static TProperties ExecuteUrl<TProperties>(Url url, ITemplateContext context, bool checkAccess) where TProperties : TemplateProperties
        {
            return (TProperties)ExecuteUrl(url, context, checkAccess);
        }

        public static TProperties ExecuteUrl<TProperties>(string url, ITemplateContext context) where TProperties : TemplateProperties
        {
            return (TProperties)ExecuteUrl((Url)url, context, false);
        }

        public static TProperties ExecuteUrl<TProperties>(string url, ITemplateContext context, bool checkAccess) where TProperties : TemplateProperties
        {
            return (TProperties)ExecuteUrl((Url)url, context, checkAccess);
        }

        /// <summary>
        /// Script built-in that runs the URL with a new context holding only the caller's
        /// configuration and user, without an access check, and returns the result's
        /// ScriptFunctionResult. Because that context has no HttpContext, non-template handlers see
        /// the default user agent.
        /// </summary>
        [BuiltIn(BuiltInFunction.ExecuteUrl), Nondeterministic, Nonpublic]
        public static ScriptValue ExecuteUrl(ScriptFunctionContext context, ScriptValue parameters)
        {
            Url url = parameters.AsUrl();
            TemplateContext templateContext = new TemplateContext() { Configuration = context.Configuration, User = context.User };

            return ExecuteUrl<RootTemplateProperties>(url, templateContext).ScriptFunctionResult;
        }

        /// <summary>
        /// Same as the ExecuteUrl built-in but with checkAccess true: caches are bypassed, remote
        /// hosts are refused, and each handler must authorize the user.
        /// </summary>
        [Nondeterministic]
        public static ScriptValue PublicExecuteUrl(ScriptFunctionContext context, ScriptValue parameters)
        {
            Url url = parameters.AsUrl();
            TemplateContext templateContext = new TemplateContext() { Configuration = context.Configuration, User = context.User };

            return ExecuteUrl<RootTemplateProperties>(url, templateContext, true).ScriptFunctionResult;
        }

        /// <summary>
        /// An iterator, so nothing runs until enumeration starts. The parallel path is taken only
        /// when logging is disabled. It executes all URLs up front, then yields results in input
        /// order, yielding the same result again for a repeated URL. The sequential path executes
        /// one URL per step of the enumeration.
        /// </summary>
        public static IEnumerable<TProperties> ExecuteUrls<TProperties>(IEnumerable<string> urls, ITemplateContext context, bool parallel) where TProperties : TemplateProperties
        {
            if (parallel && !Log.Enabled)
            {
                var urlExecuter = new ParallelExecuteUrls(urls, context);
                var results = urlExecuter.ExecuteUrls();

                foreach (var url in urls)
                    yield return (TProperties)results[url];
            }
            else
                foreach (string url in urls)
                    yield return (TProperties)ExecuteUrl((Url)url, context);
        }

        /// <summary>
        /// Must run before any localhost ExecuteUrl or parallel URL batch, since both read
        /// __GlobalCache.
        /// </summary>
        [InvokeDuringInitialization()]
        private static void __Initialize()
        {
            __DataTemplateInterpreter = new DataTemplateInterpreter();

            lock (__GlobalCacheLock)
                __GlobalCache = new Dictionary<CachedUrl, RootTemplateProperties>();
        }

        /// <summary>
        /// Any template with an Access rule disables server caching for the current handler, since
        /// the outcome depends on the user. With no user, the template is allowed. Otherwise the
        /// access script is evaluated to a list (null becomes empty), each item is converted to a
        /// string, and the list is checked by IsAuthorized.
        /// </summary>
        [DralenexException]
        private static bool Prepare_Access(Template template, Script script, ITemplateContext context)
        {
            if (context.HttpHandler != null)
                context.HttpHandler.DisableServerCaching();

            if (context.User == null)
                return true;

            return context.Configuration.AccessControl.IsAuthorized(context.Configuration, (ImmutableList<string>)(ScriptInterpreter.Evaluate(script, context).AsList() ?? new List<ScriptValue>()).ConvertAll<string>(delegate(ScriptValue v) { return v.AsString(); }), context.User);
        }

        /// <summary>
        /// Each script parsed from value is stored in the scope under its name. It is stored as its
        /// evaluated value when evaluate is true, and as the unevaluated Script otherwise.
        /// </summary>
        [DralenexException]
        private static void Prepare_Script(Template template, ITemplateContext context, TemplateContextScope scope, string value, bool evaluate)
        {
            // Create a program to parse the script

            foreach (Script childScript in ScriptParser.Parse(value))
            {
                string name = childScript.Name;

                // Quotes are stripped only when the name is longer than two characters: a quoted
                // total becomes total, while a name of just two quote characters stays as written.
                if (name.Length > 2 && name[0] == '"' && name[name.Length - 1] == '"')
                    name = name.Substring(1, name.Length - 2);

                if (evaluate)
                    scope[name] = ScriptInterpreter.Evaluate(childScript, context);
                else
                    scope[name] = childScript;
            }
        }

        [DralenexException]
        private static bool Prepare_Trace(Template template, Script script, ITemplateContext context)
        {
            // Tracing is on only when the script evaluates to true and logging is enabled; a null
            // result counts as false.
            var result = ScriptInterpreter.Evaluate(script, context).AsBool();
            return result ?? false ? Log.Enabled : false;
        }

        [DralenexException]
        private static bool Prepare_When(Template template, Script script, ITemplateContext context)
        {
            // A null result counts as false, so the template is skipped.
            bool? result = ScriptInterpreter.Evaluate(script, context).AsBool();
            return result ?? false;
        }

        /// <summary>
        /// Overridable factory for failed checks; the default exception type is the check's
        /// UserExceptionType, or "Check" when there is none. Prepare throws only a non-null result,
        /// so an override returning null lets a failed check without a redirect pass.
        /// </summary>
        public virtual Exception CheckException(CheckProperties checkProperties)
        {
            return new UserException(checkProperties.UserExceptionType ?? "Check", checkProperties.Message);
        }

        /// <summary>
        /// LongLivedObjectManager.Remove is given both size classes, since the key may have been
        /// registered as either. Its return value is the key removed from the global cache.
        /// </summary>
        static void __PurgeCachedUrl(CachedUrl url)
        {
            lock (__GlobalCacheLock)
                __GlobalCache.Remove((CachedUrl)LongLivedObjectManager.Remove(url, ObjectSize.Large, ObjectSize.Small));
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// The base interpreter reports no file extensions; subclasses can override.
        /// </summary>
        public virtual IEnumerable<string> Extensions
        {
            get
            {
                return new string[] {};
            }
        }

        public static DataTemplateInterpreter DataTemplateInterpreter
        {
            get { return __DataTemplateInterpreter; }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Runs Prepare and returns its properties, which stay null when Prepare returns false at
        /// the When or Access step. The finally ends tracing and disposes the scope that Prepare
        /// opened, even when Prepare throws partway through.
        /// </summary>
        public virtual TemplateProperties Execute(Template template, ITemplateContext context)
        {
            TemplateProperties properties = null;
            TemplateContextScope scope = null;
            var traced = false;
            try
            {
                Prepare(template, context, ref properties, ref scope, ref traced);
                return properties;
            }
            finally
            {
                if (traced)
                    EndTrace(template);
                if (scope != null)
                    scope.Dispose();
            }
        }

        public void EndTrace(Template template)
        {
            Log.LeaveMethod("<" + template.Name  + ">");
        }

        /// <summary>
        /// These overloads all funnel into the Type[] form; a null interpreter means each child
        /// uses its own Interpreter.
        /// </summary>
        public TProperties ExecuteChild<TProperties>(Template template, ITemplateContext context) where TProperties : TemplateProperties
        {
            return (TProperties)ExecuteChild(typeof(TProperties), template, context, null);
        }

        public TProperties ExecuteChild<TProperties>(Template template, ITemplateContext context, ITemplateInterpreter interpreter) where TProperties : TemplateProperties
        {
            return (TProperties)ExecuteChild(typeof(TProperties), template, context, interpreter);
        }

        public TemplateProperties ExecuteChild(Type propertiesType, Template template, ITemplateContext context)
        {
            return ExecuteChild(propertiesType, template, context, null);
        }

        public TemplateProperties ExecuteChild(Type[] propertiesTypes, Template template, ITemplateContext context)
        {
            return ExecuteChild(propertiesTypes, template, context, null);
        }

        public TemplateProperties ExecuteChild(Type propertiesType, Template template, ITemplateContext context, ITemplateInterpreter interpreter)
        {
            return ExecuteChild(new Type[] { propertiesType }, template, context, interpreter);
        }

        /// <summary>
        /// Returns the first non-null result among matching children, in child order and, for each
        /// child, in type order. The template sits on context.Stack only while its children run. A
        /// child that matches several types and returns null is executed again for the next type.
        /// </summary>
        public TemplateProperties ExecuteChild(Type[] propertiesTypes, Template template, ITemplateContext context, ITemplateInterpreter interpreter)
        {
            context.Stack.Push(template);

            try
            {
                foreach (Template childTemplate in template.ChildTemplates)
                    foreach (Type propertiesType in propertiesTypes)
                        if (childTemplate.Is(propertiesType))
                        {
                            var result = interpreter == null ? childTemplate.Interpreter.Execute(childTemplate, context) : interpreter.Execute(childTemplate, context);
                            if (result != null)
                                return result;
                        }

                return null;
            }
            finally
            {
                context.Stack.Pop();
            }
        }

        public IEnumerable<TProperties> ExecuteChildren<TProperties>(Template template, ITemplateContext context) where TProperties : TemplateProperties
        {
            return ExecuteChildren<TProperties>(template, context, null);
        }

        /// <summary>
        /// Sequential form: children run in order with the template pushed on context.Stack.
        /// Results keep child order, and the null slots left by non-matching children are dropped
        /// by ExecuteChildren_ConvertResults.
        /// </summary>
        public IEnumerable<TProperties> ExecuteChildren<TProperties>(Template template, ITemplateContext context, ITemplateInterpreter interpreter) where TProperties : TemplateProperties
        {
            context.Stack.Push(template);

            try
            {
                var childTemplates = new List<Template>(template.ChildTemplates);
                var resultArray = new TemplateProperties[childTemplates.Count];

                for (int i = 0; i < childTemplates.Count; i++)
                {
                    var resultTemplate = childTemplates[i];

                    if (resultTemplate.Is(typeof(TProperties)))
                        resultArray[i] = ExecuteChildren_Execute(resultTemplate, interpreter ?? resultTemplate.Interpreter, context);
                }

                return ExecuteChildren_ConvertResults<TProperties>(resultArray);
            }
            finally
            {
                context.Stack.Pop();
            }
        }

        /// <summary>
        /// With parallel set, ParallelExecuteChildren runs threadCount workers and returns results
        /// in completion order; otherwise the sequential overload is used.
        /// </summary>
        public IEnumerable<TProperties> ExecuteChildren<TProperties>(Template template, ITemplateContext context, ITemplateInterpreter interpreter, bool parallel, int threadCount) where TProperties : TemplateProperties
        {
            if (parallel)
            {
                var childExecuter = new ParallelExecuteChildren<TProperties>(template, context, interpreter, threadCount);
                return childExecuter.ExecuteChildren();
            }
            else
                return ExecuteChildren<TProperties>(template, context, interpreter);
        }

        public IEnumerable<TemplateProperties> ExecuteChildren(Type propertiesType, Template template, ITemplateContext context)
        {
            return ExecuteChildren(propertiesType, template, context, null);
        }

        public IEnumerable<TemplateProperties> ExecuteChildren(Type[] propertiesTypes, Template template, ITemplateContext context)
        {
            return ExecuteChildren(propertiesTypes, template, context, null);
        }

        public IEnumerable<TemplateProperties> ExecuteChildren(Type propertiesType, Template template, ITemplateContext context, ITemplateInterpreter interpreter)
        {
            return ExecuteChildren(new Type[] { propertiesType }, template, context, interpreter);
        }

        /// <summary>
        /// Like the generic form, but for several types. A child matching more than one type is
        /// executed once per matching type, and only the last result is kept.
        /// </summary>
        public IEnumerable<TemplateProperties> ExecuteChildren(Type[] propertiesTypes, Template template, ITemplateContext context, ITemplateInterpreter interpreter)
        {
            context.Stack.Push(template);

            try
            {
                var childTemplates = new List<Template>(template.ChildTemplates);
                var resultArray = new TemplateProperties[childTemplates.Count];

                for (int i = 0; i < childTemplates.Count; i++)
                {
                    var resultTemplate = childTemplates[i];

                    foreach (Type propertiesType in propertiesTypes)
                        if (resultTemplate.Is(propertiesType))
                            resultArray[i] = (interpreter ?? resultTemplate.Interpreter).Execute(resultTemplate, context);
                }

                return ExecuteChildren_ConvertResults<TemplateProperties>(resultArray);
            }
            finally
            {
                context.Stack.Pop();
            }
        }
        
        /// <summary>
        /// Copies request inputs into the scope in the order query string, form, files. Each value
        /// is assigned by key, so a later source overwrites an earlier one with the same key. Files
        /// contribute their file name, not their content.
        /// </summary>
        [DralenexException]
        public virtual void InitializeContext(TemplateHttpHandler handler, TemplateContextScope scope, NameValueCollection queryString, NameValueCollection form, HttpFileCollection files, User user)
        {
            if (queryString != null)
                foreach (string key in queryString.Keys)
                    InitializeContextValue(handler, scope, key, queryString[key], user);

            if (form != null)
                foreach (string key in form.Keys)
                    InitializeContextValue(handler, scope, key, form[key], user);

            if (files != null)
                foreach (string key in files.Keys)
                    InitializeContextValue(handler, scope, key, files[key].FileName, user);
        }

        [DralenexException]
        public void InitializeContextValue(TemplateHttpHandler handler, TemplateContextScope scope, string key, string value, User user)
        {
            // Null keys, and null, empty or whitespace-only values, are ignored.
            if (key != null && value != null && value.Trim() != "")
            {
                // When the handler declares no parameters, every key is accepted with a parameter
                // built for it. Otherwise a key whose lookup gives null is ignored.
                var templateParameter = handler.Parameters == null ? new TemplateHttpHandler.TemplateParameter(key, false) : handler.Parameters[key];

                if (templateParameter != null)
                {
                    // The value becomes a Script for the user, with the third argument true for
                    // non-scalar parameters. It is parsed and compiled here, so errors surface
                    // during initialization.
                    var script = new Script(value, user, !templateParameter.Scalar);
                    InitializeContextValue_ParseScript(script);

                    scope[key] = script;
                }
            }
        }

        [DralenexException]
        private static void InitializeContextValue_ParseScript(Script script)
        {
            script.ParseAndCompile();
        }

        /// <summary>
        /// Runs a template's preamble in a fixed order: trace decision, script templates into a new
        /// scope, trace templates, When, Access, check templates, then CreateProperties. Scripts
        /// come first, so the later expressions evaluate with the script values in scope. Returns
        /// false without creating properties when When or Access rejects the template. scope and
        /// trace are ref parameters so that Execute can close them even if a later step throws.
        /// </summary>
        public bool Prepare(Template template, ITemplateContext context, ref TemplateProperties properties, ref TemplateContextScope scope, ref bool trace)
        {
            if (template.Trace != null)
                trace = Prepare_Trace(template, template.Trace, context);

            if (trace)
                StartTrace(template);

            // A scope is opened only when there are script templates; otherwise scope stays null
            // and Execute disposes nothing. Script results that are null or whitespace-only are
            // skipped.
            if (template.ScriptTemplateCount > 0)
            {
                scope = context.BeginScope();

                foreach (Template scriptTemplate in template.ScriptTemplates)
                {
                    var script = (ScriptProperties)scriptTemplate.Interpreter.Execute(scriptTemplate, context);

                    if (script != null && !String.IsNullOrWhiteSpace(script.Value))
                        Prepare_Script(scriptTemplate, context, scope, script.Value, script.Evaluate);
                }
            }

            if (template.TraceTemplateCount > 0)
                foreach (Template traceTemplate in template.TraceTemplates)
                    traceTemplate.Interpreter.Execute(traceTemplate, context);

            if (template.When != null && !Prepare_When(template, template.When, context))
            {
                if (trace)
                    Log.Message("Template execution canceled (When)");

                return false;
            }

            if (template.Access != null && !Prepare_Access(template, template.Access, context))
            {
                if (trace)
                    Log.Message("Template execution canceled (Access)");

                // An access denial throws only for the outermost template, the one with no caller
                // on the stack; nested templates are silently omitted.
                if (context.Stack.Caller == null)
                    throw context.Configuration.AccessControl.UnauthorizedException(context.Configuration, context.HttpContext, context.User);

                return false;
            }

            if (template.CheckTemplateCount > 0)
                foreach (Template checkTemplate in template.CheckTemplates)
                {
                    CheckProperties check = (CheckProperties)checkTemplate.Interpreter.Execute(checkTemplate, context);
                    if (check != null && check.Failed)
                    {
                        var e = CheckException(check);

                        // A failed check with a redirect throws HttpRedirectException, which
                        // ExecuteUrl catches and follows. For a UserException, its handle is
                        // appended as __Exception: "/login" becomes "/login?__Exception=..." and
                        // "/login?x=1" uses "&" instead.
                        if (check.RedirectUrl != null)
                        {
                            var redirectUrl = Root.AppendPath(check.RedirectUrl);
                            if (e.GetType() == typeof(UserException))
                                redirectUrl += (redirectUrl.IndexOf('?') == -1 ? "?" : "&") + "__Exception=" + HttpUtility.QueryStringEncode(((UserException)e).Handle);

                            throw new HttpRedirectException(redirectUrl);
                        }
                        else if (e != null)
                            throw e;
                    }
                }

            // CreateProperties receives the trace flag decided at the start.
            properties = template.CreateProperties(context, trace);

            return true;
        }

        /// <summary>
        /// Paired with EndTrace, which Execute calls in its finally block.
        /// </summary>
        public void StartTrace(Template template)
        {
            Log.EnterMethod(template.Source);
        }

        #endregion
    }
}
