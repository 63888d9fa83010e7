/*
 * The base response writer. It holds the status code, content type, last-modified time and details
 * of the requesting browser, and it can open a temporary file for output. Write and ContentLength
 * throw NotSupportedException here, so a derived writer must override both before any text is
 * written. The YUI version read by HttpHtmlWriter's path prefixes comes from here.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace Dralenex.System
{
    public class HttpWriter
    {
        private HttpContext _HttpContext;
        private string _ContentType;

        private int _StatusCode;
        private string _StatusDescription;
        private string _FilePathAndName;
        private FileStream _FileStream;

        private DateTime _LastModified;
        private string _Browser;
        private double _BrowserVersion;
        private bool _Touch;

        private int _YuiVersion;

        public HttpWriter(HttpContext httpContext, string contentType)
        {
            this._HttpContext = httpContext;
            this._ContentType = contentType;
            // Defaults are status 200, LastModified set to the current local time, and YUI version
            // 3.
            this._StatusCode = 200;
            this._LastModified = DateTime.Now;
            this._YuiVersion = 3;

            if (httpContext != null)
            {
                if (httpContext.Request.Browser != null)
                {
                    this._Browser = httpContext.Request.Browser.Browser;
                    // The version is the major number plus the fractional minor number, so a major
                    // of 7 and a minor of 0.5 give 7.5.
                    this._BrowserVersion = httpContext.Request.Browser.MajorVersion + httpContext.Request.Browser.MinorVersion;
                    // Contains is case-sensitive, so only these exact spellings in the user agent
                    // set Touch.
                    this._Touch = httpContext.Request.UserAgent != null && (httpContext.Request.UserAgent.Contains("iPhone") || httpContext.Request.UserAgent.Contains("iPad") || httpContext.Request.UserAgent.Contains("iPod"));
                    if (String.Equals(this._Browser, "IE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (this._BrowserVersion < 8)
                            return;
                    }
                    else if (String.Equals(this._Browser, "Firefox", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }
        }

        public string Browser { get { return this._Browser; } }

        public double BrowserVersion { get { return this._BrowserVersion; } }

        public virtual bool Buffered { get { return true; } }

        /// <summary>
        /// Nulling the field makes repeated calls harmless and lets FileStream report that no file
        /// is open.
        /// </summary>
        public virtual void CloseFile()
        {
            if (this._FileStream != null)
            {
                this._FileStream.Close();
                this._FileStream = null;
            }
        }


        public virtual void Write(string s) { throw new NotSupportedException(); }

        /// <summary>
        /// True only for content types starting with "text/", so "text/html" counts and
        /// "application/xhtml+xml" does not.
        /// </summary>
        public virtual bool Compressible { get { return this._ContentType.StartsWith("text/", StringComparison.Ordinal); } }

        public virtual int ContentLength { get { throw new NotSupportedException(); } }

        public string ContentType
        {
            get { return this._ContentType; }
            set { this._ContentType = value; }
        }

        public string FilePathAndName { get { return this._FilePathAndName; } }

        public FileStream FileStream { get { return this._FileStream; } }

        public HttpContext HttpContext { get { return this._HttpContext; } }

        public string IFrame { get { return HttpRequestStatic.IFrame; } }

        public DateTime LastModified
        {
            get { return this._LastModified; }
            set { this._LastModified = value; }
        }

        /// <summary>
        /// 8,388,608 is 8 × 1024 × 1024. HttpHtmlWriter compares ContentLength against it.
        /// </summary>
        public int MemoryLimit { get { return 8388608; } }

        /// <summary>
        /// Requires the appSettings key TemporaryFilePath and throws a UserException when it is
        /// missing or empty. The caller must call CloseFile to release the stream.
        /// </summary>
        public void OpenFile()
        {
            // open file
            NameValueCollection configuration = (NameValueCollection)this._HttpContext.GetSection("appSettings");
            string temporaryFilePath = configuration["TemporaryFilePath"];
            if (!String.IsNullOrEmpty(temporaryFilePath))
            {
                // A backslash is appended so the random file name can be concatenated directly
                // onto the directory.
                if (!temporaryFilePath.EndsWith(@"\"))
                    temporaryFilePath += @"\";
                // delete zombie files
                foreach (string filePathAndName in Directory.GetFiles(temporaryFilePath, "*.*", SearchOption.TopDirectoryOnly))
                {
                    // Files last written more than 30 minutes ago are deleted. Failures, such as
                    // files still in use, are ignored.
                    if (File.GetLastWriteTimeUtc(filePathAndName).AddMinutes(30.0d) < DateTime.UtcNow)
                    {
                        try
                        {
                            File.Delete(filePathAndName);
                        }
                        catch
                        {
                        }
                    }
                }
                // create new file
                this._FilePathAndName = temporaryFilePath + Path.GetRandomFileName();
                // A random name avoids clashes between requests. SequentialScan tells the OS the
                // file will be read front to back.
                this._FileStream = File.Create(this._FilePathAndName, 4096, FileOptions.SequentialScan);
            }
            else
            {
                throw new UserException("SizeLimitExceeded", "The page you requested is too large.");
            }
        }

        public int StatusCode
        {
            get { return this._StatusCode; }
            set { this._StatusCode = value; }
        }

        public string StatusDescription
        {
            get { return this._StatusDescription; }
            set { this._StatusDescription = value; }
        }

        public bool Touch { get { return this._Touch; } }

        public virtual void WriteTo(Stream stream)
        {
        }

        public virtual int YuiVersion { get { return this._YuiVersion; } }
    }
}
