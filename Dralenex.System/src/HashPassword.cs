using System.Collections.Specialized;
using System.Security;
using System.Web;

namespace Dralenex.System
{
    public class HashPassword : IHttpResponse, IRequiresQueryString
    {
		private Configuration _Configuration;
		private HttpContext _HttpContext;
		private NameValueCollection _QueryString;

		public Configuration Configuration
		{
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

		public HttpWriter ProcessRequest()
		{
			var name = _QueryString ["Name"];
			var plainPassword = _QueryString ["Password"];
			var password = HashedPassword.Create (plainPassword);

			var writer = new HttpTextWriter (_HttpContext, "text/xml");
			writer.Write ("<HashedPassword Name=\"" + SecurityElement.Escape (name) + "\" Value=\"" + password.EncryptedPassword + "\" Salt=\"" + password.Salt + "\" />");
			return writer;
		}

		public NameValueCollection QueryString
		{
			set { _QueryString = value; }
		}
	}

    public class MaskPassword : IHttpResponse, IRequiresQueryString
    {
		private Configuration _Configuration;
		private HttpContext _HttpContext;
		private NameValueCollection _QueryString;

		public Configuration Configuration
		{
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

		public HttpWriter ProcessRequest()
		{
			var name = _QueryString ["Name"];
			var plainPassword = _QueryString ["Password"];
			var password = MaskedPassword.Create (plainPassword);

			var writer = new HttpTextWriter (_HttpContext, "text/xml");
			writer.Write ("<MaskedPassword Name=\"" + SecurityElement.Escape (name) + "\" Value=\"" + password.EncryptedPassword + "\" />");
			return writer;
		}

		public NameValueCollection QueryString
		{
			set { _QueryString = value; }
		}
	}

	public class RequestOAuth2Password : IHttpResponse, IRequiresQueryString
	{
		private Configuration _Configuration;
		private HttpContext _HttpContext;
		private NameValueCollection _QueryString;

		public Configuration Configuration
		{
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

		public HttpWriter ProcessRequest()
		{
			var authorizationServer = _QueryString ["AuthorizationServer"];
			var scope = _QueryString ["Scope"];

			var oauth2AuthorizationServer = OAuth2Password.GetAuthorizationServer (authorizationServer);

			if (oauth2AuthorizationServer == null)
				return null;

			var url = new Url (oauth2AuthorizationServer.DialogUrl);

			url.QueryString ["client_id"] = oauth2AuthorizationServer.ClientId;
			url.QueryString ["redirect_uri"] = "urn:ietf:wg:oauth:2.0:oob";
			url.QueryString ["scope"] = scope;
			url.QueryString ["response_type"] = "code";

			throw new HttpRedirectException (url.ToString ());
		}

		public NameValueCollection QueryString
		{
			set { _QueryString = value; }
		}
	}

	public class ProtectPassword : IHttpResponse, IRequiresQueryString
	{
		private Configuration _Configuration;
		private HttpContext _HttpContext;
		private NameValueCollection _QueryString;

		public Configuration Configuration
		{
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

		public HttpWriter ProcessRequest()
		{
			var name = _QueryString ["Name"];
			var plainPassword = _QueryString ["Password"];
			var password = ProtectedPassword.Create (plainPassword);

			var writer = new HttpTextWriter (_HttpContext, "text/xml");
			writer.Write ("<ProtectedPassword Name=\"" + SecurityElement.Escape (name) + "\" Value=\"" + password.EncryptedPassword + "\" />");
			return writer;
		}

		public NameValueCollection QueryString
		{
			set { _QueryString = value; }
		}
	}
}
