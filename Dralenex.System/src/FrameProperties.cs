using System.Collections.Generic;
using System.Web;
using Dralenex.System.Frame;
namespace Dralenex.System
{
	/// <summary>
	/// Specifies properties for the page frame.
	/// </summary>
	/// <seealso cref="LinkProperties"/>
	/// <seealso cref="HtmlProperties"/>
	[Template("System/Frame")]
	[TemplateDocumentation("Sets properties for the page frame.")]
	[TemplateChildren(typeof(LinkProperties), typeof(HtmlProperties))]
	[AnyTemplateAttributes()]
	public class FrameProperties : TemplateProperties
	{
		[OptionalTemplate()] [TemplateDocumentation("A string value that specifies the style of the frame to display.")]
		public string Style;
		[OptionalTemplate()] [TemplateDocumentation("A string value that specifies the title of the page.")]
		public string Title;
		[OptionalTemplate()] [TemplateDocumentation("A string value that specifies the title of the browser window.")]
		public string WindowTitle;
		/// <summary>
		/// Nullable, so a template that omits Menu can be told apart from one that sets it to
		/// false.
		/// </summary>
		[OptionalTemplate()] [TemplateDocumentation("A true/false value that indicates whether the menu bar is displayed.")]
		public bool? Menu;
		/// <summary>
		/// The extension names listed by the template.
		/// </summary>
		[OptionalTemplate()] [TemplateDocumentation("A list of string values that specifies the extensions supported by thie template.")]
		public List<string> Extensions;
		/// <summary>
		/// Links and Html carry no template attribute. Execute fills them from the child templates.
		/// </summary>
		public IEnumerable<LinkProperties> Links;
		public IEnumerable<HtmlProperties> Html;
		
		/// <summary>
		/// Implements <see cref="FrameProperties"/>-specific features of a template interpreter.
		/// </summary>
		/// <seealso cref="TemplateInterpreter"/>
		public sealed class Interpreter : TemplateInterpreter<FrameProperties>
		{
			//////////////////////////////////////////////////////////////////////
			// METHODS
			//////////////////////////////////////////////////////////////////////

			/// <summary>
			/// Executes the background processing of the <see cref="Template"/>.
			/// </summary>
			/// <param name="template">
			/// The template with which to execute the method.
			/// </param>
			/// <param name="frame">
			/// The template properties with which to execute the method.
			/// </param>
			/// <param name="context">
			/// The current template context.
			/// </param>
			/// <returns>
			/// A template properties object that was modified or initialzed by the method.
			/// </returns>
			/// <remarks>
			/// <para>
			/// This method is called by the template processor immediately after the template's
			/// components are parsed into a template properties object and validated, and before
			/// the template view is generated.
			/// </para>
			/// <para>
			/// The method is analagous to the controller component in the MVC architecture.
			/// </para>
			/// </remarks>
			public override FrameProperties Execute(Template template, FrameProperties frame, ITemplateContext context)
			{
				// Children are executed in this order, links before html, and each list holds only
				// children of its own type.
				frame.Links = this.ExecuteChildren<LinkProperties>(template, context);
				frame.Html = this.ExecuteChildren<HtmlProperties>(template, context);
				return frame;
			}
		}
	}
}
