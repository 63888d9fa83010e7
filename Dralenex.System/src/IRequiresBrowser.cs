using System.Web;

namespace Dralenex.System
{
	public interface IRequiresBrowser
	{
		HttpBrowserCapabilities Browser
		{
			set;
		}
	}
}
