/*
 * An HTTP response handler that ignores its configuration and context and, when processed, throws
 * the exception that DralenexException.Restore rebuilds from the query string and form it was
 * given.
 */
namespace Dralenex.System {
	public class ThrowDralenexException : IHttpResponse, IRequiresQueryString, IRequiresForm {
		public Configuration Configuration {
			set {
				this._Configuration = value;
			}
		}

		public global::System.Collections.Specialized.NameValueCollection Form {
			set {
				_Form = value;
			}
		}

		public string GetVersion() {
			return null;
		}

		public global::System.Web.HttpContext HttpContext {
			set {
				_HttpContext = value;
			}
		}

		public HttpWriter ProcessRequest() {
			// The QueryString and Form setters must run before this call; any collection that was
			// never set reaches Restore as null.
			throw DralenexException.Restore(_QueryString, _Form);
		}

		public global::System.Collections.Specialized.NameValueCollection QueryString {
			set {
				_QueryString = value;
			}
		}
	
		private Configuration _Configuration;

		private global::System.Web.HttpContext _HttpContext;

		private global::System.Collections.Specialized.NameValueCollection _QueryString;

		private global::System.Collections.Specialized.NameValueCollection _Form;
	}
}
