/*
 * Writes one XML element through the "$XmlWriter" writer. It opens the tag with the required Name,
 * runs the attribute children, then runs the content children, and closes the tag. Nested elements
 * recurse through the same writer, so their tags end up properly nested.
 */
using System;
using Dralenex.System;

namespace Dralenex.Xml
{
	[Template("Xml/Element")]
	[TemplateChildren(typeof(IIteratedElementProperties), typeof(IIteratedAttributeProperties), typeof(IncludeProperties), typeof(TextProperties), typeof(CDATAProperties), typeof(RawProperties))]
	[TemplateDocumentation("Describes an xml element.")]
	public class ElementProperties : TemplateProperties, IIteratedElementProperties
	{
		[RequiredTemplateAttribute]
		public string Name;

		public ElementProperties()
		{
		}

		public sealed class Interpreter : TemplateInterpreter<ElementProperties>
		{
			public override ElementProperties Execute
				(
				Template template,
				ElementProperties element,
				ITemplateContext context
				)
			{
				global::System.Xml.XmlTextWriter xmlWriter = (global::System.Xml.XmlTextWriter)context["$XmlWriter"];
				xmlWriter.WriteStartElement(element.Name);
				// Attributes go first whatever their order in the template, because XmlTextWriter
				// throws InvalidOperationException on an attribute written after any element
				// content.
				ExecuteChildren(typeof(IIteratedAttributeProperties), template, context);
				ExecuteChildren(new Type[] { typeof(IIteratedElementProperties), typeof(IncludeProperties), typeof(TextProperties), typeof(CDATAProperties), typeof(RawProperties) }, template, context);
				xmlWriter.WriteEndElement();
				return element;
			}
		}
	}
}
