using System.Collections.Specialized;

namespace Dralenex.System
{
	public interface IRequiresQueryString
	{
		NameValueCollection QueryString
		{
			set;
		}
	}
}
