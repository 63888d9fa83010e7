/*
 * Holds a document's evaluated children and completes its root attributes. It adds xmlns when a
 * default namespace URI is set, adds xmlns:xsi, and adds an xsi schemaLocation. Each is added only
 * when no attribute with that name (and namespace, for schemaLocation) exists, so values from the
 * template win. Attributes must be non-null before the call.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Xml.Schema;

using Dralenex.System;

namespace Dralenex.Present.XmlForm
{
	public partial class DocumentProperties : TemplateProperties
	{
		public List<Document.ElementProperties> Elements;

		public List<Document.AttributeProperties> Attributes;

		public Document.ValueProperties Value;

		public XmlNamespaceManager NamespaceManager;

		public void AddNamespaceAndSchemaAttributes()
		{
			if (!String.IsNullOrWhiteSpace(DefaultNamespaceUri))
			{
				if (Attributes.FindIndex(
					a => a.Name == "xmlns") == -1)
				{
					Attributes.Add(new Document.AttributeProperties
					{
						Name = "xmlns",
						Value = DefaultNamespaceUri
					});
				}
			}

			if (Attributes.FindIndex(
				a => a.Name == "xmlns:xsi") == -1)
			{
				Attributes.Add(new Document.AttributeProperties
				{
					Name = "xmlns:xsi",
					Value = "http://www.w3.org/2001/XMLSchema-instance"
				});
			}

			if (!String.IsNullOrWhiteSpace(SchemaFileName))
			{
				// Example: SchemaPath "C:\Site", SchemaFileName "Template.xsd" and Path
				// "C:\Site\Forms" give "../Template.xsd", stored after the namespace URI and a
				// space.
				Uri fileUri = new Uri("file://" + global::System.IO.Path.Combine(SchemaPath, SchemaFileName));
				Uri pathUri = new Uri("file://" + Path + @"\");

				Uri relativeUri = pathUri.MakeRelativeUri(fileUri);
				if (Attributes.FindIndex(
					a => a.Name == "schemaLocation" && a.NamespaceUri == "http://www.w3.org/2001/XMLSchema-instance") == -1)
				{
					Attributes.Add(new Document.AttributeProperties
					{
						Name = "schemaLocation",
						NamespaceUri = "http://www.w3.org/2001/XMLSchema-instance",
						Value = DefaultNamespaceUri + " " + relativeUri.ToString()
					});
				}
			}
			else
			{
				// Without a schema file, an empty schemaLocation is still added.
				if (Attributes.FindIndex(
					a => a.Name == "schemaLocation" && a.NamespaceUri == "http://www.w3.org/2001/XMLSchema-instance") == -1)
				{
					Attributes.Add(new Document.AttributeProperties
					{
						Name = "schemaLocation",
						NamespaceUri = "http://www.w3.org/2001/XMLSchema-instance",
						Value = ""
					});
				}
			}
		}
	}
}
