/*
 * Writes one attribute, Name required and Value optional, onto the element currently open in the
 * XmlTextWriter that an enclosing template stored under the "$XmlWriter" context key. As an
 * attribute child itself, it runs in an element's attribute pass.
 */
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml
{
	[TemplateDocumentation("Describes an xml attribute.")]
	[Template("Xml/Attribute")]
	public class AttributeProperties : TemplateProperties, IIteratedAttributeProperties
	{
		[RequiredTemplateAttribute]
		public string Name;

		[OptionalTemplateAttribute]
		public string Value;

		public AttributeProperties()
		{
		}

		public sealed class Interpreter : TemplateInterpreter<AttributeProperties>
		{
			public override AttributeProperties Execute
				(
				Template template,
				AttributeProperties attribute,
				ITemplateContext context
				)
			{
				XmlTextWriter xmlWriter = (XmlTextWriter)context["$XmlWriter"];
				xmlWriter.WriteAttributeString(attribute.Name, attribute.Value);
				return attribute;
			}
		}
	}
}
