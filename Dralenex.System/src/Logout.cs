/*
 * Calls AccessControl.Logout, then always throws HttpRedirectException to LogoutPage, or to
 * DefaultPage when LogoutPage is unset.
 */
using System.Web;
using Dralenex;

namespace Dralenex.System
{
	[Dynamic("Logout")]
	public class Logout :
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
			throw new HttpRedirectException(
				Root.AppendPath(_Configuration.Settings["LogoutPage"] ?? _Configuration.Settings["DefaultPage"])
			);
		}

		#endregion
	}
}
