using System.Web;
using System.Web.UI;
namespace Dralenex.System
{
	/// <summary>
	/// Provides a handler for text resource requests.
	/// </summary>
	/// <remarks>
	/// The <see cref="Text"/> class conforms to the standardized Dralenex resource
	/// model, and can therefore leverage it's additional features, like dependency trees,
	/// for modific application provisioning.
	/// </remarks>
	public class Text : StaticResource
	{
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////

		public override HttpWriter ProcessRequest()
		{
			// Serving is left to the base handler, and only the plain-text content type is
			// supplied here.
			return ProcessRequest("text/plain");
		}
	}
}
