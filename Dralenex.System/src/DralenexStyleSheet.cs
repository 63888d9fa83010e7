using System;
namespace Dralenex.System
{
	/// <summary>
	/// Loads the Dralenex style sheet framework.
	/// </summary>
	/// <seealso cref="StyleSheet"/>
	public class DralenexStyleSheet : StyleSheet
	{
		/// <summary>
		/// Returns the path and resource name for the combine method.
		/// </summary>
		/// <value>
		/// A virtual URI of the form 'path/version-combine.extension'.
		/// </value>
		/// <seealso cref="StaticResource.CombineResourcePathAndName"/>
		/// <seealso cref="StaticResource.Version"/>
		public override string CombineResourcePathAndName {get {return "/dralenex/combine.css";}}
	}
}
