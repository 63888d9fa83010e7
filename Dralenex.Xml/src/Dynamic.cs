/*
 * DynamicInterpreter builds template XML at run time, wraps it in a TemplateHttpHandler and then
 * runs that handler's root template as if it had been loaded from a file. The XML comes either
 * from running this template's children against an XmlTextWriter over a MemoryStream, or from the
 * writer returned by executing the template at Url. Built handlers can be kept in a static
 * dictionary keyed by configuration and URL; every read or write of it takes __CacheLock, and
 * __Initialize must run first because it creates the dictionary. StartTemplate, EndTemplate and
 * ExecuteTemplate let other code do the same by hand, with no caching and no authorization check.
 * CachedUrl is the cache key; it is registered with LongLivedObjectManager, and its Purge removes
 * it from the cache again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

using Dralenex.System;

namespace Dralenex.Xml
{
    [Template("Dynamic", InterpreterType = typeof(DynamicInterpreter))]
    [TemplateChildren(typeof(IIteratedElementProperties), typeof(IIteratedAttributeProperties), typeof(IncludeProperties), typeof(TextProperties), typeof(CDATAProperties), typeof(RawProperties))]
    public class DynamicProperties : RootTemplateProperties
    {
        [OptionalTemplateAttribute]
        public string Description;
        [OptionalTemplateAttribute]
        public string Url;
        [OptionalTemplateAttribute]
        public bool? Cacheable;

        /// <summary>
        /// Writer that holds the generated document; Execute fills it in, and Source rewinds and
        /// reads its MemoryStream when execution is turned off.
        /// </summary>
        public XmlTextWriter Xml;
    }

    public sealed class DynamicInterpreter : TemplateInterpreter
    {
        #region Fields

        /// <summary>
        /// Guards __Cache; each use enters with a lockTaken flag so that the finally block exits
        /// only a lock that was actually taken.
        /// </summary>
        private static object __CacheLock = new object();
        /// <summary>
        /// Maps a configuration and URL to the handler built for it; it stays null until
        /// __Initialize creates it.
        /// </summary>
        private static Dictionary<CachedUrl, TemplateHttpHandler> __Cache;

        /// <summary>
        /// The <see cref="Dralenex.Xml.Source"/> class uses this interpreter to parse XML of dynamic XML templates.  It passes false so that the interpreter will not execute dynamic XML that it parses.
        /// </summary>
        private bool _Execute;

        #endregion

        #region Constructors

        /// <summary>
        /// Instantiates a new instance of the <see cref="Dralenex.Xml.DynamicInterpreter"/> class.
        /// </summary>
        public DynamicInterpreter() : this(true)
        {
        }

        /// <summary>
        /// Instantiates a new instance of the <see cref="Dralenex.Xml.DynamicInterpreter"/> class.
        /// </summary>
        public DynamicInterpreter(bool execute)
        {
            this._Execute = execute;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null when Prepare fails; otherwise, when _Execute is false, it returns the
        /// prepared DynamicProperties with Xml filled in, and when true, the result of running the
        /// generated root template.
        /// </summary>
        public sealed override TemplateProperties Execute(Template template, ITemplateContext context)
        {
            TemplateProperties Properties = null;
            TemplateContextScope Scope = null;

            TemplateHttpHandler HttpHandler = null;
            bool Cache = false;
            bool TracingStarted = false;

            try
            {
                // The key pairs the current configuration with the requested resource path, so the
                // same path under two configurations is cached twice.
                CachedUrl CachedUrl = new CachedUrl(context.Configuration, (Url)context.ResourcePathAndName);

                bool Switch = false;
                try
                {
                    Monitor.Enter(__CacheLock, ref Switch);

                    // A refresh drops the entry and leaves HttpHandler null, so the handler is
                    // rebuilt below and, if cacheable, stored again.
                    if (HttpRequestStatic.RefreshCache)
                    {
                        __Cache.Remove(CachedUrl);
                    }
                    else
                    {
                        __Cache.TryGetValue(CachedUrl, out HttpHandler);
                    }
                }
                finally
                {
                    if (Switch)
                    {
                        Monitor.Exit(__CacheLock);
                    }
                }

                if (HttpHandler == null)
                {
                    try
                    {
                        // A false result returns null; the finally block below still runs, but
                        // Cache is still false there, so nothing is stored.
                        if (!this.Prepare(template, context, ref Properties, ref Scope, ref TracingStarted))
                        {
                            return null;
                        }

                        /* Create XML document */

                        DynamicProperties Template = (DynamicProperties)Properties;
                        if (Template.Url == null)
                        {
                            // UTF8Encoding(false) writes no byte-order mark, so the bytes decoded
                            // into a string below begin directly with the XML declaration.
                            Template.Xml = new XmlTextWriter(new MemoryStream(), new UTF8Encoding(false));
                            Template.Xml.Formatting = Formatting.Indented;
                            Template.Xml.Indentation = 2;

                            // Writes the same root element and attributes as StartTemplate: Access
                            // is AllUsers and Description is empty.
                            Template.Xml.WriteStartDocument();
                            Template.Xml.WriteStartElement("Template");

                            Template.Xml.WriteAttributeString("Access", "AllUsers");
                            Template.Xml.WriteAttributeString("Description", "");
                            Template.Xml.WriteAttributeString("xmlns", "http://telvato.com/suite");
                            Template.Xml.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                            Template.Xml.WriteAttributeString("xsi:schemaLocation", "http://telvato.com/suite Template.xsd");

                            // Child templates find the writer through the scope variable
                            // "$XmlWriter", and the scope ends before the root element is closed.
                            using (Scope = context.BeginScope())
                            {
                                Scope["$XmlWriter"] = Template.Xml;

                                this.ExecuteChildren(new Type[] {
													typeof(IIteratedElementProperties),
													typeof(IncludeProperties),
													typeof(TextProperties),
													typeof(CDATAProperties),
													typeof(RawProperties) },
                                    template, context);
                            }

                            // Closing the element and the document and then flushing puts every
                            // byte in the MemoryStream before ToArray reads it.
                            Template.Xml.WriteEndElement();
                            Template.Xml.WriteEndDocument();
                            Template.Xml.Flush();
                        }
                        else
                        {
                            // The cast below needs the BaseStream of this writer to be a
                            // MemoryStream, just as it is for the writer built above.
                            Template.Xml = ExecuteUrl<XmlProperties>(Template.Url, context).Xml;
                        }

                        // ToArray copies the whole stream no matter where its Position is.
                        string Xml = Encoding.UTF8.GetString(((MemoryStream)Template.Xml.BaseStream).ToArray());
                        string Access = "";
                        // Only the document's root element is checked: if it is not named
                        // Template, or has no Access attribute, no access attributes are set.
                        using (XmlReader Reader = XmlReader.Create(new StringReader(Xml)))
                        {
                            XmlNodeType type = Reader.MoveToContent();
                            if (type == XmlNodeType.Element && Reader.Name == "Template")
                            {
                                Access = Reader.GetAttribute("Access");
                            }
                        }

                        TemplateHttpHandler.Initializer HttpHandlerInitializer;
                        HttpHandler = new TemplateHttpHandler(out HttpHandlerInitializer);
                        HttpHandlerInitializer.Configuration = context.Configuration;
                        HttpHandlerInitializer.ID = context.Url.ToString();

                        if (!string.IsNullOrEmpty(Access))
                        {
                            HttpHandlerInitializer.AccessAttributes = Dralenex.System.HttpHandler.ParseAccess(Access);
                        }
                        HttpHandlerInitializer.Xml = Xml;
                        if (!string.IsNullOrEmpty(Template.Description))
                        {
                            HttpHandlerInitializer.Description = Template.Description;
                        }
                        HttpHandlerInitializer.ResponseType = typeof(TemplateContext);

                        // A Cacheable value on the template overrides the handler's
                        // ServerCacheable. Because this is the last step of the try block, an
                        // exception in any earlier step leaves Cache false, so a half-built
                        // handler is never stored.
                        Cache = Template.Cacheable ?? context.HttpHandler.ServerCacheable;
                    }
                    finally
                    {
                        if (Cache)
                        {
                            bool CacheSwitch = false;
                            try
                            {
                                Monitor.Enter(__CacheLock, ref CacheSwitch);

                                // Another request may have stored the same key between the two
                                // locks; the first entry is kept, and this request goes on with
                                // its own handler.
                                if (!__Cache.ContainsKey(CachedUrl))
                                {
                                    // The key is registered with LongLivedObjectManager, and the
                                    // object it returns is the one stored, so a later Purge on it
                                    // can find this entry.
                                    __Cache.Add((CachedUrl)LongLivedObjectManager.Add(CachedUrl, default(ObjectSize)), HttpHandler);
                                }
                            }
                            finally
                            {
                                if (CacheSwitch)
                                {
                                    Monitor.Exit(__CacheLock);
                                }
                            }
                        }
                    }
                }

                if (this._Execute)
                {
                    /* Execution of dynamic XML using the Dynamic interpreter */

                    Log.Xml("Executing dynamic XML", HttpHandler.Xml);

                    /* Authorization */

                    if (context.User != null && !context.Configuration.AccessControl.IsAuthorized(context.Configuration, HttpHandler, context.User))
                    {
                        throw context.Configuration.AccessControl.UnauthorizedException(context.Configuration, context.HttpContext, context.User);
                    }

                    HttpHandler.ParseTemplate();
                    if (HttpHandler.ParseException == null)
                    {
                        TemplateContext TemplateContext = new TemplateContext((TemplateContext)context);

                        // A resource extension the generated handler does not support becomes a
                        // redirect to NotFound.
                        if (!HttpHandler.SupportsExtension(Path.GetExtension(context.ResourcePathAndName)))
                        {
                            throw new HttpRedirectException(Dralenex.System.HttpHandler.NotFound);
                        }

                        using (Scope = TemplateContext.BeginScope())
                        {
                            // Watch templates run first, and their identifiers are added before
                            // Initialize sets up the context for the root template.
                            foreach (Template WatchTemplate in HttpHandler.Template.WatchTemplates)
                            {
                                TemplateContext.AddWatch((string)((WatchProperties)WatchTemplate.Interpreter.Execute(WatchTemplate, TemplateContext)).Identifier);
                            }

                            TemplateContext.Initialize(HttpHandler, Scope);

                            // Returning from inside the using block still runs the outer finally,
                            // which ends tracing and disposes Scope.
                            return (RootTemplateProperties)(HttpHandler.Template.Interpreter.Execute(HttpHandler.Template, TemplateContext));
                        }
                    }
                    else
                    {
                        throw HttpHandler.ParseException;
                    }
                }
                else
                {
                    return (RootTemplateProperties)Properties;
                }
            }
            finally
            {
                // EndTrace is called only when Prepare reported that tracing started.
                if (TracingStarted)
                {
                    this.EndTrace(template);
                }
                if (Scope != null)
                {
                    Scope.Dispose();
                }
            }
        }

        /// <summary>
        /// Ends the template by closing element 'Template' and the document, and flushes the writer.  This method is used in conjuction with StartTemplate.
        /// </summary>
        public static void EndTemplate(XmlTextWriter xml)
        {
            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Flush();
        }

        /// <summary>
        /// Runs XML written between StartTemplate and EndTemplate, so xml must be backed by a
        /// flushed MemoryStream. This mirrors the executing part of Execute, but uses the fixed ID
        /// "Dynamic", skips the cache and authorization, and checks the extension of
        /// resourcePathAndName instead of the context's path.
        /// </summary>
        public static RootTemplateProperties ExecuteTemplate(string description, XmlTextWriter xml, ITemplateContext context, string resourcePathAndName)
        {
            TemplateContextScope Scope = null;

            TemplateHttpHandler.Initializer HttpHandlerInitializer;
            TemplateHttpHandler HttpHandler = new TemplateHttpHandler(out HttpHandlerInitializer);
            HttpHandlerInitializer.Configuration = context.Configuration;
            HttpHandlerInitializer.ID = "Dynamic";
            // The whole stream is decoded as UTF-8, matching the encoding StartTemplate gives the
            // writer.
            HttpHandlerInitializer.Xml = Encoding.UTF8.GetString(((MemoryStream)xml.BaseStream).ToArray());
            if (!string.IsNullOrEmpty(description))
            {
                HttpHandlerInitializer.Description = description;
            }
            HttpHandlerInitializer.ResponseType = typeof(TemplateContext);

            Log.Xml("Executing dynamic XML", HttpHandler.Xml);

            HttpHandler.ParseTemplate();
            if (HttpHandler.ParseException == null)
            {
                TemplateContext TemplateContext = new TemplateContext((TemplateContext)context, resourcePathAndName);

                if (!HttpHandler.SupportsExtension(Path.GetExtension(resourcePathAndName)))
                {
                    throw new HttpRedirectException(Dralenex.System.HttpHandler.NotFound);
                }

                using (Scope = TemplateContext.BeginScope())
                {
                    foreach (Template WatchTemplate in HttpHandler.Template.WatchTemplates)
                    {
                        TemplateContext.AddWatch((string)((WatchProperties)WatchTemplate.Interpreter.Execute(WatchTemplate, TemplateContext)).Identifier);
                    }

                    TemplateContext.Initialize(HttpHandler, Scope);

                    return (RootTemplateProperties)(HttpHandler.Template.Interpreter.Execute(HttpHandler.Template, TemplateContext));
                }
            }
            else
            {
                throw HttpHandler.ParseException;
            }
        }

        /// <summary>
        /// Creates a new, empty cache under the lock, replacing any cache that existed.
        /// </summary>
        [InvokeDuringInitialization]
        private static void __Initialize()
        {
            bool Switch = false;
            try
            {
                Monitor.Enter(__CacheLock, ref Switch);

                __Cache = new Dictionary<CachedUrl, TemplateHttpHandler>();
            }
            finally
            {
                if (Switch)
                {
                    Monitor.Exit(__CacheLock);
                }
            }
        }

        private static void __PurgeCachedUrl(CachedUrl url)
        {
            bool Switch = false;
            try
            {
                Monitor.Enter(__CacheLock, ref Switch);

                // LongLivedObjectManager.Remove returns the registered key, and that key is then
                // taken out of the cache; a key with no entry leaves the dictionary unchanged.
                __Cache.Remove((CachedUrl)LongLivedObjectManager.Remove(url, default(ObjectSize)));
            }
            finally
            {
                if (Switch)
                {
                    Monitor.Exit(__CacheLock);
                }
            }
        }

        /// <summary>
        /// Begins a template dynamically, and returns an XmlTextWriter that has started element 'Template'.  This method is used in conjunction with EndTemplate.
        /// </summary>
        public static XmlTextWriter StartTemplate()
        {
            // The writer is returned with the Template start element still open; the caller writes
            // child elements into it and then calls EndTemplate.
            XmlTextWriter xml = new XmlTextWriter(new MemoryStream(), new UTF8Encoding(false));
            xml.Formatting = Formatting.Indented;
            xml.Indentation = 2;

            xml.WriteStartDocument();
            xml.WriteStartElement("Template");

            xml.WriteAttributeString("Access", "AllUsers");
            xml.WriteAttributeString("Description", "");
            xml.WriteAttributeString("xmlns", "http://telvato.com/suite");
            xml.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xml.WriteAttributeString("xsi:schemaLocation", "http://telvato.com/suite Template.xsd");

            return xml;
        }

        #endregion

        #region Properties

        public override IEnumerable<string> Extensions
        {
            get
            {
                // A single wildcard entry.
                return new string[] { "*" };
            }
        }

        #endregion

        /// <summary>
        /// Cache key: two keys are equal when they hold the same configuration, compared with !=,
        /// and URLs for which Url.Equals is true.
        /// </summary>
        private class CachedUrl : ILongLivedObject
        {
            private Configuration _Configuration;
            private Url _Url;

            private int _HashCode;

            public CachedUrl(Configuration configuration, Url url)
            {
                this._Configuration = configuration;
                this._Url = url;

                // The hash is computed once, starting at 17 and applying 37 * hash + part. For a
                // configuration hash of 5 and a URL hash of 2, that is 17 * 37 + 5 = 634, then 634
                // * 37 + 2 = 23460; overflow wraps in the default unchecked context.
                this._HashCode = 17;
                this._HashCode = 37 * this._HashCode + this._Configuration.GetHashCode();
                this._HashCode = 37 * this._HashCode + this._Url.GetHashCode();
            }

            public override bool Equals(object o)
            {
                // Only an exact CachedUrl is compared field by field; any other object falls back
                // to object.Equals, which is reference equality here.
                if (o != null && o.GetType() == typeof(CachedUrl))
                {
                    return this.Equals((CachedUrl)o);
                }
                else
                {
                    return base.Equals(o);
                }
            }

            public bool Equals(CachedUrl cachedUrl)
            {
                if (this._Configuration != cachedUrl._Configuration)
                {
                    return false;
                }

                if (!this._Url.Equals(cachedUrl._Url))
                {
                    return false;
                }

                return true;
            }

            public override int GetHashCode()
            {
                return this._HashCode;
            }

            public string GetName()
            {
                return "Dynamic Template Handler for " + this._Url.ToString();
            }

            /// <summary>
            /// Called through ILongLivedObject; it removes this key from both
            /// LongLivedObjectManager and the cache.
            /// </summary>
            public void Purge()
            {
                __PurgeCachedUrl(this);
            }
        }
    }
}
