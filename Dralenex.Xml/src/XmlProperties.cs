/*
 * Root "Xml" template that builds an indented UTF-8 document, without a byte-order mark, in a
 * MemoryStream. It exposes the writer to its element children under "$XmlWriter" only inside a
 * context scope, then writes the finished text to the HTTP output as text/xml. The writer stays in
 * the public Xml field with its stream open, and the dynamic-template broker rewinds that stream
 * and reads it.
 */
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml
{
	[Template("Xml")]
	[TemplateChildren(typeof(IIteratedElementProperties))]
	public class XmlProperties : RootTemplateProperties
	{
		public XmlTextWriter Xml;

		public XmlProperties()
		{
		}

		public sealed class Interpreter : TemplateInterpreter<XmlProperties>
		{
			public override XmlProperties Execute
				(
				Template template,
				XmlProperties xml,
				ITemplateContext context
				)
			{
				xml.CreateHttpTextWriter(context, "text/xml");
				xml.Xml = new XmlTextWriter(new global::System.IO.MemoryStream(), new global::System.Text.UTF8Encoding(false));
				xml.Xml.Formatting = Formatting.Indented;
				xml.Xml.Indentation = 2;
				xml.Xml.WriteStartDocument();
				using (TemplateContextScope scope = context.BeginScope())
				{
					scope["$XmlWriter"] = xml.Xml;
					ExecuteChildren(typeof(IIteratedElementProperties), template, context);
				}
				xml.Xml.WriteEndDocument();
				// Flush moves buffered output into the stream before ToArray copies it.
				xml.Xml.Flush();
				xml.Http.Write(global::System.Text.Encoding.UTF8.GetString(((global::System.IO.MemoryStream)xml.Xml.BaseStream).ToArray()));
				return xml;
			}
		}
	}
}
