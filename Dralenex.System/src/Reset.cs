/*
 * An HTTP response that discards the cached configuration and purges long-lived objects, then
 * returns no writer.
 */
using System.Web;

namespace Dralenex.System {
    public class Reset : IHttpResponse {
        private Configuration _Configuration;
        private HttpContext _HttpContext;
        public Configuration Configuration {
          get { return this._Configuration; }
          set { this._Configuration = value; }
        }
        /// <summary>
        /// Gives no version for this response.
        /// </summary>
        public string GetVersion() {
            return null;
        }
        public HttpContext HttpContext {
            get { return this._HttpContext; }
            set { this._HttpContext = value; }
        }
        /// <summary>
        /// Clearing the configuration makes the next Initialize call rebuild it from current files.
        /// </summary>
        public HttpWriter ProcessRequest() {
            Initializer.ResetConfiguration();
            LongLivedObjectManager.PurgeAll();
            return null;
        }
    }
}
