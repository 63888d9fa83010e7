using System;
namespace Dralenex.System
{
	/// <summary>
	/// Provides a handler for cascading style sheet resource requests that have the
	/// ability to combine equal-extension files in one response.
	/// </summary>
	/// <remarks>
	/// The <see cref="StyleSheet"/> class conforms to the standardized Dralenex resource
	/// model, and can therefore leverage it's additional features, like dependency trees,
	/// for modular application provisioning.<see cref="StaticResource.ProcessRequest"/>
	/// </remarks>
	public class StyleSheet : StaticResource
	{
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// See <see cref="HttpHandler.ProcessRequest()"/> for more information.
		/// </summary>
		public override HttpWriter ProcessRequest()
		{
			// Only the exact combine path, compared case-insensitively, returns the combined
			// response. Every other path serves a single CSS file.
			if (this.ResourcePathAndName.Equals(this.CombineResourcePathAndName, StringComparison.OrdinalIgnoreCase)) {
				return this.Combine("text/css");
			} else {
				return base.ProcessRequest("text/css");
			}
		}
	}
}
