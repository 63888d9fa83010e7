using System;
using System.Web;
using Dralenex.System;

namespace Dralenex.Application
{
    public class About : IHttpResponse
    {
        private Configuration _Configuration;
        private HttpContext _HttpContext;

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

        public Dralenex.System.HttpWriter ProcessRequest()
        {
            HttpHtmlWriter writer = new HttpHtmlWriter(_HttpContext);
            // The end year comes from the server's local date at request time, so the notice
            // always ends at the current year.
            writer.Write("Copyright (C) 2006-" + DateTime.Today.Year.ToString() + " Contoso Software, LLC. All rights reserved.");
            return writer;
        }
    }
}
