/*
 * Builds a configuration document: element and attribute children are evaluated into fresh lists,
 * and then the namespace and schema attributes are added. Location, name, namespace URI and schema
 * settings are prohibited as template attributes because Initialize fixes them.
 */
using System;
using System.Collections.Generic;

using Dralenex.System;

namespace Dralenex.Present.XmlForm
{
	[Template("Present.XmlForm/Document.Configuration")]
	[TemplateChildren(new Type[] { typeof(Document.ElementProperties), typeof(Document.AttributeProperties) })]
	[ProhibitedTemplateAttributes("Path", "FileName", "Name", "DefaultNamespaceUri", "SchemaPath", "SchemaFileName")]
	public partial class ConfigurationDocumentProperties : DocumentProperties
	{
		public sealed class Interpreter : TemplateInterpreter<ConfigurationDocumentProperties>
		{
			public override ConfigurationDocumentProperties Execute(Template template, ConfigurationDocumentProperties document, ITemplateContext context)
			{
				document.Elements = new List<Document.ElementProperties>(ExecuteChildren<Document.ElementProperties>(template, context));
				// Attributes must be assigned before AddNamespaceAndSchemaAttributes, which
				// searches and extends this list.
				document.Attributes = new List<Document.AttributeProperties>(ExecuteChildren<Document.AttributeProperties>(template, context));

				document.AddNamespaceAndSchemaAttributes();

				return document;
			}
		}
	}
}
