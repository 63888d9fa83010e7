/*
 * Holds a URL split into scheme, host, port, path, file name, query and form values; it is parsed
 * with System.Uri and rebuilt by ToString. Relative input is resolved against the static base URI
 * set by __Initialize. ToString leaves out the scheme and host when the host is "localhost", so
 * such URLs print as root-relative paths. Equality and hashing cover every part, with query and
 * form pairs compared in order, and SortQueryString puts the keys in a fixed order. Post sends the
 * form values to the URL and returns the response body as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Collections.Specialized;
using System.Net;
using System.IO;

namespace Dralenex.System
{
    /// <summary>
    /// Represents and instantiates URLs.
    /// </summary>
    public class Url : IDralenexExceptionContext
    {
        /// <summary>
        /// This is the base for relative input and is assigned only by __Initialize, so relative
        /// URLs depend on that having run.
        /// </summary>
        private static Uri __BaseUri;

        private string _Scheme;
        private string _Host;
        /// <summary>
        /// The value comes from Uri.Port, so a parsed URL carries the scheme's default port, such
        /// as 80 for http, when none is written.
        /// </summary>
        private int _Port;
        private string _ResourcePath;
        private string _ResourceName;
        private NameValueCollection _QueryString;
        private NameValueCollection _Form;
        private string _OAuth2Password;

        #region Constructors

        public Url(string url)
        {
            Uri uri;
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                uri = new Uri(url);
            }
            else
            {
                uri = new Uri(__BaseUri, url);
            }
            _Scheme = uri.Scheme;
            _Host = uri.Host;
            _Port = uri.Port;
            _ResourceName = Path.GetFileName(uri.AbsolutePath);
            _ResourcePath = uri.AbsolutePath.Substring(0, uri.AbsolutePath.Length - _ResourceName.Length - 1);
            if (!string.IsNullOrEmpty(uri.Query))
            {
                // ParseQueryString decodes the values and files any segment without '=' under the
                // null key.
                _QueryString = HttpUtility.ParseQueryString(uri.Query);
            }
            else
            {
                _QueryString = new NameValueCollection();
            }
            _Form = new NameValueCollection();
        }

        /// <summary>
        /// Values from queryString replace same-named keys parsed from url. A key with several
        /// values is copied as one comma-joined string, because the indexer reads it that way.
        /// </summary>
        public Url(string url, NameValueCollection queryString)
            : this(url)
        {
            if (queryString != null)
            {
                foreach (string key in queryString.Keys)
                {
                    _QueryString[key] = queryString[key];
                }
            }
        }

        /// <summary>
        /// The query collection is a copy of the source's, so the merged values do not appear
        /// in the source Url. The form stays null.
        /// </summary>
        public Url(Url url, NameValueCollection queryString)
        {
            _Scheme = url._Scheme;
            _Host = url._Host;
            _Port = url._Port;
            _ResourcePath = url._ResourcePath;
            _ResourceName = url._ResourceName;
            _QueryString = new NameValueCollection(url._QueryString);
            if (queryString != null)
            {
                foreach (string key in queryString.Keys)
                {
                    _QueryString[key] = queryString[key];
                }
            }
        }

        #endregion

        #region Operators

        public static implicit operator Url(string s)
        {
            return new Url(s);
        }

        public static implicit operator string(Url url)
        {
            return url.ToString();
        }

        #endregion

        #region Methods

        /// <summary>
        /// When a path exists, Root.AppendPath combines it with the root. When the path is empty,
        /// as for "/site.css", the path becomes Root.URLPath itself.
        /// </summary>
        public void AddRootPath()
        {
            if (!string.IsNullOrEmpty(_ResourcePath))
            {
                _ResourcePath = Root.AppendPath(_ResourcePath);
            }
            else
            {
                _ResourcePath = Root.URLPath;
            }
        }

        /// <summary>
        /// Only objects whose exact type is Url get a field comparison; subclasses and other types
        /// fall back to reference equality.
        /// </summary>
        public override bool Equals(object o)
        {
            if (o != null)
            {
                if (o.GetType() == typeof(Url))
                {
                    return Equals((Url)o);
                }
            }
            return base.Equals(o);
        }

        public bool Equals(Url url)
        {
            if (_Scheme != url._Scheme)
            {
                return false;
            }
            if (_Host != url._Host)
            {
                return false;
            }
            if (_Port != url._Port)
            {
                return false;
            }
            if (_ResourcePath != url._ResourcePath)
            {
                return false;
            }
            if (_ResourceName != url._ResourceName)
            {
                return false;
            }
            // Query pairs must match in key and value at each index, so the same pairs in a
            // different order are unequal; SortQueryString can normalize the order first. Empty
            // values still count here, unlike in GetHashCode and ToString.
            if (_QueryString != null && url._QueryString != null)
            {
                if (_QueryString.Count == url._QueryString.Count)
                {
                    for (int i = 0; i < _QueryString.Count; i++)
                    {
                        if (_QueryString.GetKey(i) != url._QueryString.GetKey(i))
                        {
                            return false;
                        }
                        if (_QueryString.Get(i) != url._QueryString.Get(i))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else if ((_QueryString != null && url._QueryString == null)
                || (_QueryString == null && url._QueryString != null))
            {
                return false;
            }
            // Forms are compared the same way. A Url built from another Url has a null form, so it
            // never equals one built from a string, which has an empty form.
            if (_Form != null && url._Form != null)
            {
                if (_Form.Count == url._Form.Count)
                {
                    for (int i = 0; i < _Form.Count; i++)
                    {
                        if (_Form.GetKey(i) != url._Form.GetKey(i))
                        {
                            return false;
                        }
                        if (_Form.Get(i) != url._Form.Get(i))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else if ((_Form != null && url._Form == null)
                || (_Form == null && url._Form != null))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the form variables.
        /// </summary>
        public NameValueCollection Form
        {
            get { return _Form; }
        }

        public NameValueCollection GetExceptionContext()
        {
            return new NameValueCollection { { "Url", ToString() } };
        }

        /// <summary>
        /// Gets the host name.
        /// </summary>
        public string Host
        {
            get { return _Host; }
            set { _Host = value; }
        }

        [InvokeDuringInitialization]
        private static void __Initialize()
        {
            __BaseUri = new Uri("http://localhost");
        }

        /// <summary>
        /// Each part is mixed in as hash = 37 * hash + part, starting from 17. Pairs with empty
        /// values are skipped, and a null key hashes as "", so URLs that Equals calls equal get the
        /// same hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 17;
            hashCode = (37 * hashCode) + _Scheme.GetHashCode();
            hashCode = (37 * hashCode) + _Host.GetHashCode();
            hashCode = (37 * hashCode) + _Port.GetHashCode();
            hashCode = (37 * hashCode) + _ResourcePath.GetHashCode();
            hashCode = (37 * hashCode) + _ResourceName.GetHashCode();
            if (_QueryString != null)
            {
                for (int i = 0; i < _QueryString.Count; i++)
                {
                    if (!string.IsNullOrEmpty(_QueryString[i]))
                    {
                        hashCode = (37 * hashCode) + (_QueryString.GetKey(i) ?? "").GetHashCode();
                        hashCode = (37 * hashCode) + _QueryString.Get(i).GetHashCode();
                    }
                }
            }
            if (_Form != null)
            {
                for (int i = 0; i < _Form.Count; i++)
                {
                    if (!string.IsNullOrEmpty(_Form[i]))
                    {
                        hashCode = (37 * hashCode) + (_Form.GetKey(i) ?? "").GetHashCode();
                        hashCode = (37 * hashCode) + _Form.Get(i).GetHashCode();
                    }
                }
            }
            return hashCode;
        }

        /// <summary>
        /// Gets or sets the OAuth 2 user's account password.
        /// </summary>
        public string OAuth2Password
        {
            get { return _OAuth2Password; }
            set { _OAuth2Password = value; }
        }

        /// <summary>
        /// Gets or sets the port number.
        /// </summary>
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        /// <summary>
        /// Sends a POST to ToString() with the non-empty form values URL-encoded into a UTF-8 body.
        /// Returns the whole response body decoded as UTF-8.
        /// </summary>
        public string Post()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ToString());
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // Turning off Expect100Continue sends the body at once instead of waiting for a 100
            // Continue reply first.
            request.ServicePoint.Expect100Continue = false;
            StringBuilder formData = new StringBuilder();
            int i;
            if (_Form != null && _Form.Count > 0)
            {
                for (i = 0; i < _Form.Count; i++)
                {
                    if (!string.IsNullOrEmpty(_Form[i]))
                    {
                        // formData starts empty, and every pair adds at least "=" and a non-empty
                        // value. So a length above 1 means a pair is already present and a
                        // separator is needed.
                        if (formData.Length > 1)
                        {
                            formData.Append("&");
                        }
                        formData.Append(HttpUtility.UrlEncode(_Form.GetKey(i)));
                        formData.Append("=");
                        formData.Append(HttpUtility.UrlEncode(_Form[i]));
                    }
                }
            }
            byte[] b = Encoding.UTF8.GetBytes(formData.ToString());
            Stream body = request.GetRequestStream();
            body.Write(b, 0, b.Length);
            body.Close();
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                MemoryStream output = new MemoryStream();
                Stream input = response.GetResponseStream();
                b = new byte[4096];
                int l = 0;
                while ((l = input.Read(b, 0, b.Length)) != 0)
                {
                    output.Write(b, 0, l);
                }
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// Gets the query string.
        /// </summary>
        public NameValueCollection QueryString
        {
            get { return _QueryString; }
        }

        /// <summary>
        /// Gets or sets the resource file's extension.
        /// </summary>
        public string ResourceExtension
        {
            get { return Path.GetExtension(_ResourceName); }
            // Path.ChangeExtension adds the leading dot when it is missing, so "site.css" with
            // "js" becomes "site.js".
            set { _ResourceName = Path.ChangeExtension(_ResourceName, value); }
        }

        /// <summary>
        /// Gets or sets the resource name.
        /// </summary>
        public string ResourceName
        {
            get
            {
                return _ResourceName;
            }
            set
            {
                _ResourceName = value;
            }
        }

        /// <summary>
        /// Gets or sets the resource path.
        /// </summary>
        public string ResourcePath
        {
            get { return _ResourcePath; }
            set { _ResourcePath = value; }
        }

        /// <summary>
        /// Gets the resource path and name.
        /// </summary>
        public string ResourcePathAndName
        {
            get
            {
                // The "/" is always added, so an empty path gives "/site.css".
                return _ResourcePath + "/" + _ResourceName;
            }
        }

        /// <summary>
        /// Gets or sets the scheme, such as "http:" or "https" (without the colon).
        /// </summary>
        public string Scheme
        {
            get { return _Scheme; }
            set { _Scheme = value; }
        }

        /// <summary>
        /// Rebuilds the query with keys in case-insensitive ordinal order, and a key with several
        /// values becomes one comma-joined value. The collection is replaced, not changed in place,
        /// so a reference taken earlier from QueryString keeps the old order.
        /// </summary>
        public void SortQueryString()
        {
            List<string> keys = new List<string>(_QueryString.AllKeys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            NameValueCollection queryString = new NameValueCollection();
            foreach (string key in keys)
            {
                queryString[key] = _QueryString[key];
            }
            _QueryString = queryString;
        }

        public override string ToString()
        {
            return ToString(true, true, true);
        }

        public string ToString(bool schemeAndHost, bool resourcePathAndName, bool queryString)
        {
            StringBuilder absoluteUrl = new StringBuilder();
            if (schemeAndHost && _Host != "localhost")
            {
                absoluteUrl.Append(_Scheme);
                absoluteUrl.Append("://");
                absoluteUrl.Append(_Host);
                if (_Port != 0)
                {
                    absoluteUrl.Append(":" + _Port);
                }
            }
            if (resourcePathAndName)
            {
                absoluteUrl.Append(ResourcePathAndName);
            }
            StringBuilder qs = new StringBuilder();
            if (queryString && _QueryString != null && _QueryString.Count > 0)
            {
                qs.Append("?");
                for (int i = 0; i < _QueryString.Count; i++)
                {
                    // Pairs with empty values are dropped.
                    if (!string.IsNullOrEmpty(_QueryString[i]))
                    {
                        // qs starts as "?", so a length above 1 means a pair has already been
                        // written.
                        if (qs.Length > 1)
                        {
                            qs.Append("&");
                        }
                        qs.Append(HttpUtility.UrlEncode(_QueryString.GetKey(i)));
                        qs.Append("=");
                        qs.Append(HttpUtility.UrlEncode(_QueryString[i]));
                    }
                }
            }
            // The "?" is added to the URL only if at least one pair followed it.
            if (qs.Length > 1)
            {
                absoluteUrl.Append(qs);
            }
            return absoluteUrl.ToString();
        }

        #endregion
    }
}
