using System.Collections.Specialized;

namespace Dralenex.System
{
	public interface IRequiresForm
	{
		NameValueCollection Form
		{
			set;
		}
	}
}
