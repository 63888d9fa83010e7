using System;
namespace Dralenex.System
{
	/// <summary>
	/// Loads the YUI-global javascipt framework.
	/// </summary>
	/// <seealso cref="Javascript"/>
	public class YuiGlobalJavascript : Javascript
	{
		//////////////////////////////////////////////////////////////////////
		// PROPERTIES
		//////////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// Returns the path and resource name for the combine method.
		/// </summary>
		/// <value>
		/// A virtual URI of the form 'path/version-combine.extension'.
		/// </value>
		/// <seealso cref="StaticResource.CombineResourcePathAndName"/>
		/// <seealso cref="StaticResource.Version"/>
		public override string CombineResourcePathAndName {get {return null;}}
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// Returns the 'virtual' version of the resource.
		/// </summary>
		/// <value>A string value that specifies the version of the YUI framework.</value>
		/// <remarks>
		/// Instead of the <see cref="StaticResource"/> class's default behavior of
		/// returning the application's current version, the <see cref="YuiGlobalJavascript"/>
		/// class returns the specified version of the YUI framework. See
		/// <see href="http://developer.yui.com/yui3/">the YUI framework's site</see>
		/// for a list of supported versions.
		/// </remarks>
		/// <seealso cref="StaticResource.GetVersion()"/>
		public override string GetVersion()
		{
			// The version is fixed here and does not follow the application's version. The combine
			// path is null, and it never equals a request path, so this class always serves single
			// files.
			return "3.2.0";
		}
	}
}
