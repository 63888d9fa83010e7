using System.Web;
using System.Web.Compilation;
namespace Dralenex.System.Frame
{
	/// <summary>
	/// Specifies a link to be added to the frame's context bar,between the 'Home'
	/// and current page links.
	/// </summary>
	/// <seealso cref="FrameProperties"/>
	/// <seealso cref="HtmlProperties"/>
	[Template("System.Frame/Link", InterpreterType = typeof(DataTemplateInterpreter))]
	[TemplateDocumentation("Specifies a link to be added to the frame's context bar, between the 'Home' and current page links.")]
	public class LinkProperties : TemplateProperties
	{
		/// <summary>
		/// The destination is stored as given and rendered as the link target.
		/// </summary>
		[RequiredTemplate()] [TemplateDocumentation("A string value that specifies the destination of the link.")]
		public string Url;
		/// <summary>
		/// The text shown for the link in the context bar.
		/// </summary>
		[RequiredTemplate()] [TemplateDocumentation("A string value that specifies the description of the link.")]
		public string Description;
	}
}
