using System.Web;

namespace Dralenex.System
{
	public interface IRequiresRequest
	{
		HttpRequest Request
		{
			set;
		}
	}
}
