/*
 * Serializes the XML document of the template handler named by the Template query value and
 * returns it as HTML-encoded text in a page. ProcessRequest looks up the handler in the
 * configuration, saves its document into memory and hands a reader to WriteSource, which builds
 * the response writer. Configuration, QueryString and HttpContext must be set before
 * ProcessRequest is called.
 */
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace Dralenex.System
{
    /// <summary>
    /// Shows the XML source of the template named by the Template query value
    /// (e.g. /source.html?Template=/reports/sales.xml). Dralenex.Xml.Source adds the view of the
    /// XML a dynamic template generates.
    /// </summary>
    public class Source : IHttpResponse, IRequiresQueryString, IRequiresUser
    {
        private Configuration _Configuration;
        private HttpContext _HttpContext;
        private NameValueCollection _QueryString;
        private User _User;

        public Configuration Configuration
        {
            get { return _Configuration; }
            set { _Configuration = value; }
        }

        public string GetVersion()
        {
            return null;
        }

        public HttpContext HttpContext
        {
            set { _HttpContext = value; }
        }

        public NameValueCollection QueryString
        {
            get { return _QueryString; }
            set { _QueryString = value; }
        }

        public User User
        {
            get { return _User; }
            set { _User = value; }
        }

        public TemplateHttpHandler GetTemplateHttpHandler()
        {
            // The as cast gives null when the configured entry is not a TemplateHttpHandler.
            return _Configuration.HttpHandlers[_QueryString["Template"]] as TemplateHttpHandler;
        }

        public virtual HttpWriter ProcessRequest()
        {
            TemplateHttpHandler handler = GetTemplateHttpHandler();

            using (var stream = new MemoryStream())
            {
                handler.XmlDocument.Save(stream);
                // Save leaves the position at the end of the stream, so without rewinding
                // ReadToEnd would return empty text.
                stream.Position = 0;
                // WriteSource reads the whole stream before the using block disposes it.
                return WriteSource(new StreamReader(stream));
            }
        }

        /// <summary>
        /// Writes the source text HTML-encoded inside a pre element.
        /// </summary>
        public HttpWriter WriteSource(StreamReader reader)
        {
            HttpHtmlWriter writer = new HttpHtmlWriter(_HttpContext);

            writer.Description = "Source";
            // Encoding makes markup show as text, so "<a>" is written as "&lt;a&gt;".
            writer.Write("<pre class=\"source\">" + HttpUtility.HtmlEncode(reader.ReadToEnd()) + "</pre>");

            return writer;
        }
    }
}
