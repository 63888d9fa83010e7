using System;
namespace Dralenex.System
{
	/// <summary>
	/// Provides a handler for java script resource requests that have the ability to
	/// combine equal-extension files in one response.
	/// </summary>
	/// <remarks>
	/// The <see cref="Javascript"/> class conforms to the standardized Dralenex resource
	/// model, and can therefore leverage it's additional features, like dependency trees,
	/// for modular application provisioning.<see cref="StaticResource.ProcessRequest"/>
	/// </remarks>
	public class Javascript : StaticResource
	{
		/// <summary>
		/// Returns the path and resource name for the combine method.
		/// </summary>
		/// <value>
		/// A virtual URI of the form 'path/version-combine.extension'.
		/// </value>
		/// <seealso cref="StaticResource.CombineResourcePathAndName"/>
		/// <seealso cref="StaticResource.Version"/>
		public override string CombineResourcePathAndName {get {return "/combine.js";}}
		
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// See <see cref="HttpHandler.ProcessRequest()"/> for more information.
		/// </summary>
		public override HttpWriter ProcessRequest()
		{
			// Only the exact combine path, compared case-insensitively, returns the combined
			// response. Every other path serves a single file.
			if (this.ResourcePathAndName.Equals(this.CombineResourcePathAndName, StringComparison.OrdinalIgnoreCase)) {
				return this.Combine("text/javascript");
			} else {
				return base.ProcessRequest("text/javascript");
			}
		}
	}
}
