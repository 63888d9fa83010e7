/*
 * Declares a generic XML document's template settings: location, name, namespace prefix and URI,
 * and schema location. The Template attribute names DataTemplateInterpreter. The nested
 * Interpreter evaluates element and attribute children into new lists and then completes the
 * attribute list through AddNamespaceAndSchemaAttributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml.Schema;

using Dralenex.System;

namespace Dralenex.Present.XmlForm
{
	[Template("Present.XmlForm/Document", InterpreterType = typeof(DataTemplateInterpreter))]
	[TemplateChildren(new Type[] { typeof(Document.ElementProperties), typeof(Document.AttributeProperties), typeof(Document.ValueProperties) })]
	public partial class DocumentProperties : TemplateProperties
	{
		[RequiredTemplateAttribute]
		public string Path;

		[RequiredTemplateAttribute]
		public string FileName;

		[RequiredTemplateAttribute]
		public string Name;

		[OptionalTemplateAttribute]
		public string DefaultNamespacePrefix;

		[OptionalTemplateAttribute]
		public string DefaultNamespaceUri;

		[OptionalTemplateAttribute]
		public string SchemaPath;

		[OptionalTemplateAttribute]
		public string SchemaFileName;

		public sealed class Interpreter : TemplateInterpreter<DocumentProperties>
		{
			public override DocumentProperties Execute(Template template, DocumentProperties document, ITemplateContext context)
			{
				// Value children are allowed by the template, but this interpreter fills only
				// Elements and Attributes.
				document.Elements = new List<Document.ElementProperties>(ExecuteChildren<Document.ElementProperties>(template, context));
				document.Attributes = new List<Document.AttributeProperties>(ExecuteChildren<Document.AttributeProperties>(template, context));

				document.AddNamespaceAndSchemaAttributes();

				return document;
			}
		}
	}
}
