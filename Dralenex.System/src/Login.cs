/*
 * Ends the current session through AccessControl.Logout, then always throws HttpRedirectException.
 * With LoginPage set, the target is an absolute URL on the request host, using https when
 * SslEnabled is Y in any case; otherwise it is DefaultPage.
 */
using System.Web;
using Dralenex;

namespace Dralenex.System
{
	[Dynamic("Login")]
	public class Login :
		IHttpResponse
	{
		#region Global Variables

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

		#endregion

		#region Process

		public HttpWriter ProcessRequest()
		{
			_Configuration.AccessControl.Logout(_Configuration, _Context);
			string sRedirectUrl = null;
			if (_Configuration.Settings["LoginPage"] != null)
			{
				sRedirectUrl = "http" + (string.Equals(_Configuration.Settings["SslEnabled"], "Y", global::System.StringComparison.OrdinalIgnoreCase) ? "s" : "") + "://" +
					_Context.Request.Url.Host +
					Root.AppendPath(_Configuration.Settings["LoginPage"]);
				// A non-empty __Exception request value is passed on instead of the referer
				// RedirectUrl; the two are never both added.
				if (!string.IsNullOrEmpty(_Context.Request["__Exception"]))
				{
					sRedirectUrl += "?__Exception=" + HttpUtility.QueryStringEncode(_Context.Request["__Exception"]);
				}
				else if (_Context.Request.Cookies["Dralenex/Referer"] != null)
				{
					sRedirectUrl += "?RedirectUrl=" + HttpUtility.QueryStringEncode(_Context.Request.Cookies["Dralenex/Referer"].Value);
				}
			}
			else
			{
				sRedirectUrl = Root.AppendPath(_Configuration.Settings["DefaultPage"]);
			}
			throw new HttpRedirectException(sRedirectUrl);
		}

		#endregion
	}
}
