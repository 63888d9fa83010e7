/*
 * Writes its inner text with WriteRaw, which does not escape anything, so the value must already
 * be well-formed markup; e.g. "<b>x</b>" appears in the output as a real element.
 */
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml
{
	[TemplateDocumentation("Describes raw xml.")]
	[Template("Xml/Raw")]
	public class RawProperties : TemplateProperties
	{
		[TemplateInnerText]
		public string Value;

		public RawProperties()
		{
		}

		public class Interpreter : TemplateInterpreter<RawProperties>
		{
			public override RawProperties Execute
				(
				Template template,
				RawProperties raw,
				ITemplateContext context
				)
			{
				XmlTextWriter xmlWriter = (XmlTextWriter)context["$XmlWriter"];
				xmlWriter.WriteRaw(raw.Value);
				return raw;
			}
		}
	}
}
