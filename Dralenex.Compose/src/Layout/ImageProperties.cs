namespace Dralenex.Compose.Layout
{
	using Dralenex.System;

	/// <template>
	///	<summary>Used to create an image.</summary>
	///	<attribute name="Tag">This attribute accepts a scripted value; the value resolves to a value known by the parent template which is used to determine visibility on the page. When elements on a lower-level page are conditionally visible it may impact the view of templates which include the conditional template. This attribute gets around that problem.</attribute>
	///	<attribute name="Url">This attribute accepts a scripted value, the value resolves to the source of the image.</attribute>
	///	<attribute name="Height">This attribute accepts a scripted value, the value must resolve to a numeric value or SizeHint.</attribute>
	///	<attribute name="Width">This attribute accepts a scripted value, the value must resolve to a numeric value or SizeHint.</attribute>
	/// <hierarchy>
	///		<required child-of="Compose.Document.Sections/Body" />
	///		<optional child-of="Compose.Document.Sections/Header" />
	///		<optional child-of="Compose.Document.Sections/Footer" />
	///	</hierarchy>
	/// <see cref="Dralenex.Layout.Pages.Image" />
	/// </template>
	[Template("Compose.Document.Layout/Image", InterpreterType = typeof(DataTemplateInterpreter))]
	public class ImageProperties : TemplateProperties
	{
		/// <attribute required="true">
		///	<summary>This property determines the source of the image.</summary>
		///	<value>Scripted (string).</value>
		/// </attribute>
		[RequiredTemplateAttribute]
		public Script Url;

		/// <attribute required="true">
		///	<summary>This property determines the height of the image on the page.</summary>
		///	<value>Scripted (IMeasurement).</value>
		/// </attribute>
		[RequiredTemplateAttribute]
		public Script Height;

		/// <attribute required="true">
		///	<summary>This property determines the width of the image on the page.</summary>
		///	<value>Scripted (IMeasurement).</value>
		/// </attribute>
		[RequiredTemplateAttribute]
		public Script Width;

		/// <attribute>
		///	<summary>This property determines the link behavior when the mouse is clicked.</summary>
		///	<value>Scripted (IText).</value>
		/// </attribute>
		[OptionalTemplateAttribute]
		public Script Link;
	}
}
