namespace Dralenex.Compose.Layout
{
	using Dralenex.System;

	/// <template>
	///	<summary>Used to create a label.</summary>
	///	<attribute name="Tag">This attribute accepts a scripted value; the value resolves to a value known by the parent template which is used to determine visibility on the page. When elements on a lower-level page are conditionally visible it may impact the view of templates which include the conditional template. This attribute gets around that problem.</attribute>
	///	<attribute name="Text">This attribute accepts a scripted value; the value resolves to the text of the label.</attribute>
	///	<attribute name="Style">This attribute accepts a scripted value; the value resolves to a style known by the parent page.</attribute>
	/// <hierarchy>
	///		<required child-of="Compose.Document.Sections/Body" />
	///		<optional child-of="Compose.Document.Sections/Header" />
	///		<optional child-of="Compose.Document.Sections/Footer" />
	///	</hierarchy>
	/// <see cref="Dralenex.Layout.Pages.Label" />
	/// </template>
	[Template("Compose.Document.Layout/Label", InterpreterType = typeof(DataTemplateInterpreter))]
	public class LabelProperties : TemplateProperties
	{
		/// <attribute required="true">
		///	<summary>This property determines the text.</summary>
		///	<value>Scripted (IText).</value>
		/// </attribute>
		[RequiredTemplateAttribute]
		public Script Text;

		/// <attribute>
		///	<summary>This property determines the display style.</summary>
		///	<value>Scripted (IText).</value>
		/// </attribute>
		[OptionalTemplateAttribute]
		public Script Style;

		/// <attribute>
		///	<summary>This property determines the link behavior when the mouse is clicked.</summary>
		///	<value>Scripted (IText).</value>
		/// </attribute>
		[OptionalTemplateAttribute]
		public Script Link;
	}
}
