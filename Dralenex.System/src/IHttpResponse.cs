using System.Web;

namespace Dralenex.System
{
	public interface IHttpResponse
	{
		Configuration Configuration
		{
			set;
		}

		string GetVersion ();

		HttpContext HttpContext
		{
			set;
		}

		HttpWriter ProcessRequest ();
	}
}
