/*
 * After base initialization, fixes the document as Configuration.xml under the root file path,
 * with schema Configuration.xsd in the same folder; only the namespace prefix may vary, defaulting
 * to "ss".
 */
using System;
using System.Web;
using System.Xml.Schema;

using Dralenex.System;

namespace Dralenex.Present.XmlForm
{
	public partial class ConfigurationDocumentProperties : DocumentProperties
	{
		public override void Initialize(Template template, ITemplateContext context)
		{
			base.Initialize(template, context);

			Path = Root.FilePath;
			FileName = "Configuration.xml";
			Name = "Configuration";

			if (String.IsNullOrWhiteSpace(DefaultNamespacePrefix))
			{
				DefaultNamespacePrefix = "ss";
			}

			DefaultNamespaceUri = "http://telvato.com/suite/configuration";

			SchemaPath = Root.FilePath;
			SchemaFileName = "Configuration.xsd";
		}
	}
}
