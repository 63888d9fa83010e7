using System.Web;
using System.Web.UI;
namespace Dralenex.System
{
	/// <summary>
	/// Provides a handler for html resource requests.
	/// </summary>
	/// <remarks>
	/// The <see cref="Html"/> class conforms to the standardized Dralenex resource
	/// model, and can therefore leverage it's additional features, like dependency trees,
	/// for modific application provisioning.
	/// </remarks>
	public class Html : StaticResource
	{
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////

		public override HttpWriter ProcessRequest()
		{
			// Serving is left to the base handler, and only the HTML content type is supplied
			// here.
			return ProcessRequest("text/html");
		}
	}
}
