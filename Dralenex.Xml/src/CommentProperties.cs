/*
 * Writes its inner text as an XML comment through the "$XmlWriter" writer. As an
 * IIteratedElementProperties, it runs in an element's content pass and may also sit directly under
 * the Xml root.
 */
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml
{
	[TemplateDocumentation("Describes a comment node.")]
	[Template("Xml/Comment")]
	public class CommentProperties : TemplateProperties, IIteratedElementProperties
	{
		[TemplateInnerText]
		public string Value;

		public CommentProperties()
		{
		}

		public class Interpreter : TemplateInterpreter<CommentProperties>
		{
			public override CommentProperties Execute
				(
				Template template,
				CommentProperties comment,
				ITemplateContext context
				)
			{
				XmlTextWriter xmlWriter = (XmlTextWriter)context["$XmlWriter"];
				xmlWriter.WriteComment(comment.Value);
				return comment;
			}
		}
	}
}
