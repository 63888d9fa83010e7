/*
 * Copies XML from a file into the output. It resolves the folder and loads the file into Document
 * once, keeping it on the properties object. It then writes either the whole document or the first
 * node matched by XPath through the "$XmlWriter" writer.
 */
using System.IO;
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml
{
	[TemplateDocumentation("Includes elements from another xml document.")]
	[Template("Xml/Include")]
	public class IncludeProperties : TemplateProperties
	{
		[OptionalTemplateAttribute]
		public string Path;

		[RequiredTemplateAttribute]
		public string FileName;

		[OptionalTemplateAttribute]
		public string XPath;

		[OptionalTemplateAttribute]
		public string XPathNamespacePrefix;

		[OptionalTemplateAttribute]
		public string XPathNamespace;

		public XmlDocument Document;

		public IncludeProperties()
		{
		}

		public class Interpreter : TemplateInterpreter<IncludeProperties>
		{
			public override IncludeProperties Execute
				(
				Template template,
				IncludeProperties include,
				ITemplateContext context
				)
			{
				global::System.Xml.XmlTextWriter xmlWriter = (global::System.Xml.XmlTextWriter)context["$XmlWriter"];
				// A null Path, or one starting with "/" or "\", is prefixed with Root.FilePath and
				// stored back; e.g. "/data" becomes Root.FilePath + "/data".
				if (include.Path == null || include.Path.StartsWith("/") || include.Path.StartsWith("\\"))
					include.Path = Root.FilePath + include.Path;
				if (include.Document == null)
				{
					include.Document = new global::System.Xml.XmlDocument();
					include.Document.Load(global::System.IO.Path.Combine(include.Path, include.FileName));
				}
				global::System.Xml.XPath.XPathNavigator node = null;
				if (include.XPath == null)
					node = include.Document.CreateNavigator();
				else
				{
					XmlNamespaceManager nsm = new XmlNamespaceManager(include.Document.NameTable);
					if (include.XPathNamespace != null)
						nsm.AddNamespace(include.XPathNamespacePrefix, include.XPathNamespace);
					// XPath is evaluated from the document element and only the first match is
					// written; no match writes nothing. The prefix is registered only when
					// XPathNamespace is set.
					XmlNode xmlNode = include.Document.DocumentElement.SelectSingleNode(include.XPath, nsm);
					if (xmlNode != null)
						node = xmlNode.CreateNavigator();
				}
				if (node != null)
					xmlWriter.WriteNode(node, false);
				return include;
			}
		}
	}
}
