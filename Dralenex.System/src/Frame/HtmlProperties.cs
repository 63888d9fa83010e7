namespace Dralenex.System.Frame
{
	/// <summary>
	/// Specifies html to be added the page's &lt;head&gt; section.
	/// </summary>
	/// <seealso cref="LinkProperties"/>
	/// <seealso cref="FrameProperties"/>
	[Template("System.Frame/Html", InterpreterType = typeof(DataTemplateInterpreter))]
	[TemplateDocumentation("Specifies html to be added the page's <head> section.")]
	public class HtmlProperties : TemplateProperties
	{
		/// <summary>
		/// Value takes the element's inner text rather than an attribute.
		/// </summary>
		[TemplateInnerText()]
		public string Value;
	}
}
