/*
 * An HTML response writer that, besides the body text, collects page metadata: a description,
 * links, scripts, inline styles and related resource URLs. Add methods register these, and
 * duplicates are ignored for links, scripts and related URLs. Write(HttpHtmlWriter) merges another
 * writer's metadata and content into this one. Writing plain text is refused once the content
 * length passes MemoryLimit.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Dralenex.System
{
    public class HttpHtmlWriter : HttpTextWriter
    {
        public class Link
        {
            public string HRef;

            public string Rel;

            public string Type;

            public bool Embed;

            public Link()
            {
            }
        }

        public class Script
        {
            public string Src;

            public bool Defer;

            public Script()
            {
            }
        }

        private string _Description;

        /// <summary>
        /// Keyed by HRef, ignoring case, so two links differing only in letter case count as one.
        /// </summary>
        private Dictionary<string, Link> _Links;

        private Dictionary<string, Script> _Scripts;

        /// <summary>
        /// Styles keep their order and are not deduplicated.
        /// </summary>
        private List<string> _Styles;

        /// <summary>
        /// Deduplicated with List.Contains, which compares case-sensitively, unlike links and
        /// scripts.
        /// </summary>
        private List<string> _RelatedResourceUrls;

        private HttpHtmlFrameProperties _Frame;

        private bool _Xhtml;

        public HttpHtmlWriter(HttpContext httpContext)
            : base(httpContext, "text/html")
        {
            this._Links = new Dictionary<string, Link>(StringComparer.OrdinalIgnoreCase);
            this._Scripts = new Dictionary<string, Script>(StringComparer.OrdinalIgnoreCase);
            this._Styles = new List<string>();
            this._RelatedResourceUrls = new List<string>();
            this._Frame = new HttpHtmlFrameProperties();
        }

        public void AddDeferredScript(string src)
        {
            this.AddDeferredScript(src, true);
        }

        /// <summary>
        /// Relative paths get a YUI version prefix. With the default YuiVersion of 3,
        /// "/build/yui.js" becomes "/yui3/build/yui.js", while absolute http or https URLs are left
        /// as they are.
        /// </summary>
        public void AddDeferredScript(string src, bool addYuiVersion)
        {
            if (addYuiVersion && !src.StartsWith("http://") && !src.StartsWith("https://"))
            {
                src = "/yui" + this.YuiVersion.ToString() + src;
            }
            this.AddScript(new Script
            {
                Src = src,
                Defer = true
            });
        }

        public void AddLink(string href, string rel, string type)
        {
            this.AddLink(href, rel, type, true);
        }

        public void AddLink(string href, string rel, string type, bool addYuiVersion)
        {
            if (addYuiVersion && !href.StartsWith("http://") && !href.StartsWith("https://"))
            {
                href = "/yui" + this.YuiVersion.ToString() + href;
            }
            this.AddLink(new Link
            {
                HRef = href,
                Rel = rel,
                Type = type
            });
        }

        /// <summary>
        /// The first link registered for an href wins, and later ones with the same href are
        /// ignored even if Rel or Type differ.
        /// </summary>
        public void AddLink(Link link)
        {
            if (!this._Links.ContainsKey(link.HRef))
            {
                this._Links.Add(link.HRef, link);
            }
        }

        public void AddLinks(IEnumerable<Link> links)
        {
            foreach (Link link in links)
            {
                this.AddLink(link);
            }
        }

        public void AddRelatedResource(string url)
        {
            if (!this._RelatedResourceUrls.Contains(url))
            {
                this._RelatedResourceUrls.Add(url);
            }
        }

        public void AddRelatedResources(IEnumerable<string> relatedResourceUrls)
        {
            foreach (string relatedResourceUrl in relatedResourceUrls)
            {
                this.AddRelatedResource(relatedResourceUrl);
            }
        }

        public void AddScript(string src)
        {
            this.AddScript(src, true);
        }

        public void AddScript(string src, bool addYuiVersion)
        {
            if (addYuiVersion && !src.StartsWith("http://") && !src.StartsWith("https://"))
            {
                src = "/yui" + this.YuiVersion.ToString() + src;
            }
            this.AddScript(new Script
            {
                Src = src
            });
        }

        public void AddScript(Script script)
        {
            // As with links, the first script for a Src wins. A later call cannot turn an existing
            // script into a deferred one.
            if (!this._Scripts.ContainsKey(script.Src))
            {
                this._Scripts.Add(script.Src, script);
            }
        }

        public void AddScripts(IEnumerable<Script> scripts)
        {
            foreach (Script script in scripts)
            {
                this.AddScript(script);
            }
        }

        public void AddStyle(string style)
        {
            this._Styles.Add(style);
        }

        public void AddStyles(IEnumerable<string> styles)
        {
            foreach (string style in styles)
            {
                this.AddStyle(style);
            }
        }

        public string Description
        {
            get
            {
                return this._Description;
            }
            set
            {
                this._Description = value;
            }
        }

        public virtual HttpHtmlFrameProperties Frame { get { return this._Frame; } }

        internal IEnumerable<Link> Links
        {
            get
            {
                return this._Links.Values;
            }
        }

        internal IEnumerable<string> RelatedResourceUrls
        {
            get
            {
                return this._RelatedResourceUrls;
            }
        }

        internal IEnumerable<Script> Scripts
        {
            get
            {
                return this._Scripts.Values;
            }
        }

        internal IEnumerable<string> Styles
        {
            get
            {
                return this._Styles;
            }
        }

        public override void Write(string s)
        {
            // The limit is checked against the length before s is appended. One write can cross
            // the limit, and the next write then throws.
            if (this.ContentLength > base.MemoryLimit)
            {
                throw new UserException("HtmlSizeLimitExceeded", "The page you requested is too large to display in the browser.");
            }
            base.Write(s);
        }

        /// <summary>
        /// Merges a child writer into this one: the metadata collections are combined with the
        /// usual duplicate rules, and then the child's content is appended.
        /// </summary>
        public void Write(HttpHtmlWriter http)
        {
            // The description is replaced outright, even by a null one from the other writer.
            this._Description = http._Description;
            this.AddLinks(http.Links);
            this.AddScripts(http.Scripts);
            this.AddStyles(http.Styles);
            this.AddRelatedResources(http.RelatedResourceUrls);
            this.NodeIndex.Add(http.NodeIndex);
            // The cast makes the call bind by the argument's HttpTextWriter type instead of to
            // this overload.
            base.Write((HttpTextWriter)http);
        }

        public bool Xhtml
        {
            get
            {
                return this._Xhtml;
            }
            set
            {
                // The content type is set together with the flag. "application/xhtml+xml" does not
                // start with "text/", so the base Compressible check no longer matches.
                this.ContentType = (value ? "application/xhtml+xml" : "text/html");
                this._Xhtml = value;
            }
        }
    }
}
