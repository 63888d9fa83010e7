/*
 * Builds HTTP responses that send resources looked up in the configuration by path and name. When
 * a request is versioned, a copy of a small resource is kept in the request context item
 * "AspNetCachedResponse". The configuration, context, handler, query string and path must be set
 * through the properties before a ProcessRequest or Combine call. Combine serves several resources
 * in one response and keeps a combined cached copy only when every part was cached.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Web;

namespace Dralenex.System
{
    /// <summary>
    /// Acts as a base class for publishing resources.
    /// </summary>
    public class StaticResource : IHttpResponse, IRequiresResourcePathAndName, IRequiresQueryString, IRequiresHttpHandler
    {
        private Configuration _Configuration;
        private HttpContext _HttpContext;
        private HttpHandler _HttpHandler;
        private string _ResourcePathAndName;
        private NameValueCollection _QueryString;

        #region Properties

        /// <summary>
        /// The base class returns null, and subclasses override it.
        /// </summary>
        public virtual string CombineResourcePathAndName
        {
            get
            {
                return null;
            }
        }

        public Configuration Configuration
        {
            get { return _Configuration; }
            set { _Configuration = value; }
        }

        public HttpContext HttpContext
        {
            get { return _HttpContext; }
            set { _HttpContext = value; }
        }

        public HttpHandler HttpHandler
        {
            set { _HttpHandler = value; }
        }

        public NameValueCollection QueryString
        {
            get { return _QueryString; }
            set { _QueryString = value; }
        }

        public string ResourcePathAndName
        {
            get { return _ResourcePathAndName; }
            set { _ResourcePathAndName = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Each query value stored without a key, meaning a segment with no '=', is treated as a
        /// sub-request path. For example, "?/a.css?v&amp;/b.css" yields "/a.css?v" and "/b.css".
        /// Each path is resolved against localhost and must map to a handler whose response type is
        /// this class or a subclass. Each part is written with a newline after it, and an unknown
        /// or mismatched path raises a NotFound redirect.
        /// </summary>
        protected HttpWriter Combine(string contentType)
        {
            HttpBinaryWriter response = new HttpBinaryWriter(_HttpContext, contentType);
            MemoryStream cache = new MemoryStream();
            Uri subUrl;
            HttpHandler subHandler;
            foreach (string subquery in _QueryString.GetValues(null))
            {
                subUrl = new Uri("http://localhost" + subquery);
                subHandler = _Configuration.HttpHandlers[subUrl.AbsolutePath];
                if (subHandler == null)
                {
                    throw new HttpRedirectException(HttpHandler.NotFound);
                }
                if (subHandler.ResponseType != GetType()
                    && !subHandler.ResponseType.IsSubclassOf(GetType()))
                {
                    throw new HttpRedirectException(HttpHandler.NotFound);
                }
                // The item is cleared before each part, so the check after writing shows whether
                // this part alone was cached.
                _HttpContext.Items["AspNetCachedResponse"] = null;
                _WriteResource(response, subUrl.AbsolutePath, (HttpUtility.ParseQueryString(subUrl.Query)[null] != null));
                response.Write("\n");
                // Once any part is not cached, cache stays null, so the combined response is
                // cached only if all parts were. Each cached part gets a newline after it to match
                // the written output.
                if (cache != null)
                {
                    if (_HttpContext.Items["AspNetCachedResponse"] != null)
                    {
                        ((MemoryStream)_HttpContext.Items["AspNetCachedResponse"]).WriteTo(cache);
                        cache.WriteByte((byte)'\n');
                    }
                    else
                    {
                        cache = null;
                    }
                }
            }
            if (cache != null && cache.Length > 0)
            {
                _HttpContext.Items["AspNetCachedResponse"] = cache;
            }
            else
            {
                _HttpContext.Items["AspNetCachedResponse"] = null;
            }
            return response;
        }

        /// <summary>
        /// Gets the version of the resource.
        /// </summary>
        public virtual string GetVersion()
        {
            // Returns null when no resource is registered under ResourcePathAndName.
            IResource resource = Configuration.Resources[ResourcePathAndName];
            if (resource != null)
            {
                return resource.Version.ToString("yyyyMMddHHmmss");
            }
            return null;
        }

        protected HttpWriter ProcessRequest(string contentType)
        {
            HttpBinaryWriter response = new HttpBinaryWriter(_HttpContext, contentType);
            // The response counts as versioned when the request's query holds a value without a
            // key, such as "?abc".
            _WriteResource(response, ResourcePathAndName, (_QueryString[null] != null));
            return response;
        }

        protected HttpWriter ProcessRequest(byte[] b, string contentType)
        {
            HttpBinaryWriter response = new HttpBinaryWriter(_HttpContext, contentType);
            response.Write(b, b.Length);
            return response;
        }

        /// <summary>
        /// Caching happens only when the handler is cacheable and the request is versioned. The
        /// resource is opened a separate time to fill the cache, and the full resource is written
        /// to the response afterwards in either case.
        /// </summary>
        private void _WriteResource(HttpBinaryWriter http, string resourcePathAndName, bool versioned)
        {
            IResource resource = Configuration.Resources[resourcePathAndName];
            if (resource == null)
            {
                throw new HttpRedirectException(HttpHandler.NotFound);
            }
            if (_HttpHandler.Cacheable)
            {
                if (versioned)
                {
                    // Get cache
                    MemoryStream cache = new MemoryStream();
                    using (ResourceStream transmit = resource.Open())
                    {
                        byte[] b = new byte[4096];
                        int l = 0;
                        while ((l = transmit.Read(b, 0, b.Length)) != 0)
                        {
                            cache.Write(b, 0, l);
                            // Reading stops once 65536 bytes are buffered. With 4096-byte reads, a
                            // 70,000-byte resource stops after 16 reads at exactly 65536 bytes,
                            // and the check below then leaves it uncached. So resources of 65536
                            // bytes or more are never cached.
                            if (cache.Length >= 65536)
                            {
                                break;
                            }
                        }
                    }
                    if (cache.Length < 65536)
                    {
                        // Set cache
                        _HttpContext.Items["AspNetCachedResponse"] = cache;
                    }
                }
            }
            // Write resource to HTTP response    
            http.Write(resource);
        }

        /// <summary>
        /// Generates the HTTP response to a remote client's asset request.
        /// </summary>
        public virtual HttpWriter ProcessRequest()
        {
            return ProcessRequest("application/octet-stream");
        }

        #endregion
    }
}
