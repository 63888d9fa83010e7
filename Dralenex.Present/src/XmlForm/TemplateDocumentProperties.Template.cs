/*
 * Declares a template document, which may name its source with a Template url instead of Path and
 * FileName. Those two become optional, while name, namespace URI and schema settings are
 * prohibited because Initialize fixes them. Its interpreter evaluates the children and then
 * completes the namespace and schema attributes.
 */
using System;
using System.Collections.Generic;

using Dralenex.System;

namespace Dralenex.Present.XmlForm
{
	[Template("Present.XmlForm/Document.Template")]
	[OptionalTemplateAttributes("Path", "FileName")]
	[ProhibitedTemplateAttributes("Name", "DefaultNamespaceUri", "SchemaPath", "SchemaFileName")]
	[TemplateChildren(new Type[] { typeof(Document.ElementProperties), typeof(Document.AttributeProperties) })]
	public partial class TemplateDocumentProperties : DocumentProperties
	{
		[OptionalTemplateAttribute]
		public Url Template;

		public sealed class Interpreter : TemplateInterpreter<TemplateDocumentProperties>
		{
			public override TemplateDocumentProperties Execute(Template template, TemplateDocumentProperties document, ITemplateContext context)
			{
				document.Elements = new List<Document.ElementProperties>(ExecuteChildren<Document.ElementProperties>(template, context));
				document.Attributes = new List<Document.AttributeProperties>(ExecuteChildren<Document.AttributeProperties>(template, context));

				document.AddNamespaceAndSchemaAttributes();

				return document;
			}
		}
	}
}
