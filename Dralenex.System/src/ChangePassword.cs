/*
 * Sends the current user to the configured change-password page, or to DefaultPage when none is
 * set, by always throwing HttpRedirectException from ProcessRequest. The target is an absolute URL
 * on the request host, https when SslEnabled is Y in any case, with the user Id and, if the
 * referer cookie exists, a RedirectUrl.
 */
using System.Web;
using Dralenex;

namespace Dralenex.System
{
	[Dynamic("ChangePassword")]
	public class ChangePassword :
		IHttpResponse,
		IRequiresUser
	{
		Configuration _Configuration;
		public Configuration Configuration
		{
			get { return _Configuration; }
			set { _Configuration = value; }
		}

		public string GetVersion()
		{
			return null;
		}

		HttpContext _Context;

		public HttpContext HttpContext
		{
			get { return _Context; }
			set { _Context = value; }
		}

		public HttpWriter ProcessRequest()
		{
			HttpCookie oRefererCookie = _Context.Request.Cookies["Dralenex/Referer"];
			if (_Configuration.Settings["ChangePasswordPage"] != null)
			{
				throw new HttpRedirectException(
					"http" + (string.Equals(_Configuration.Settings["SslEnabled"], "Y", global::System.StringComparison.OrdinalIgnoreCase) ? "s" : "") + "://" +
					_Context.Request.Url.Host +
					Root.AppendPath(_Configuration.Settings["ChangePasswordPage"]) +
					"?Id=" + HttpUtility.QueryStringEncode(_User.Id) +
					(oRefererCookie != null ? "&RedirectUrl=" + HttpUtility.QueryStringEncode(oRefererCookie.Value) : "")
				);
			}
			throw new HttpRedirectException(Root.AppendPath(_Configuration.Settings["DefaultPage"]));
		}

		User _User;
		public User User
		{
			get { return _User; }
			set { _User = value; }
		}
	}
}
