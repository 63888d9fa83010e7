using System.Web;
using Dralenex.System;

namespace Dralenex.Application
{
    public class CancelTask : IHttpResponse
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

        public virtual Dralenex.System.HttpWriter ProcessRequest()
        {
            return null;
        }
    }
}
