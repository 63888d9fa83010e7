using System.Web;

namespace Dralenex.System
{
	public interface IRequiresFiles
	{
		HttpFileCollection Files
		{
			set;
		}
	}
}
