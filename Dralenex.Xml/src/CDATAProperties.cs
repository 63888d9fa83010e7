/*
 * Writes its inner text as a CDATA section through the "$XmlWriter" writer. It is not an
 * IIteratedElementProperties, so it runs in an element's content pass only because
 * ElementProperties lists it by name, and the Xml root cannot hold it.
 */
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml
{
	[TemplateDocumentation("Describes a CDATA node.")]
	[Template("Xml/CDATA")]
	public class CDATAProperties : TemplateProperties
	{
		[TemplateInnerText]
		public string Value;

		public CDATAProperties()
		{
		}

		public class Interpreter : TemplateInterpreter<CDATAProperties>
		{
			public override CDATAProperties Execute
				(
				Template template,
				CDATAProperties cdata,
				ITemplateContext context
				)
			{
				XmlTextWriter xmlWriter = (XmlTextWriter)context["$XmlWriter"];
				xmlWriter.WriteCData(cdata.Value);
				return cdata;
			}
		}
	}
}
