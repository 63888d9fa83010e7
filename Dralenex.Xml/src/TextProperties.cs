/*
 * Writes its inner text as an escaped text node through the "$XmlWriter" writer, so markup
 * characters stay text; e.g. "a<b" is written as "a&lt;b".
 */
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml
{
	[TemplateDocumentation("Describes a text node.")]
	[Template("Xml/Text")]
	public class TextProperties : TemplateProperties
	{
		[TemplateInnerText]
		public string Value;

		public TextProperties()
		{
		}

		public class Interpreter : TemplateInterpreter<TextProperties>
		{
			public override TextProperties Execute
				(
				Template template,
				TextProperties text,
				ITemplateContext context
				)
			{
				XmlTextWriter xmlWriter = (XmlTextWriter)context["$XmlWriter"];
				xmlWriter.WriteString(text.Value);
				return text;
			}
		}
	}
}
