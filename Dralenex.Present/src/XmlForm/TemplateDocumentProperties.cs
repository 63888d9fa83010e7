/*
 * After base initialization, derives Path and FileName from the Template url when one is given and
 * fixes the name, namespace and schema. Example: resource path "/forms/orders" becomes
 * Root.FilePath + "\forms\orders" on Windows.
 */
using System;
using System.Web;
using System.Xml.Schema;

using Dralenex.System;

namespace Dralenex.Present.XmlForm
{
	public partial class TemplateDocumentProperties : DocumentProperties
	{
		public override void Initialize(Template template, ITemplateContext context)
		{
			base.Initialize(template, context);

			if (Template != null)
			{
				Template.ResourceExtension = ".xml";

				if (!String.IsNullOrEmpty(Template.ResourcePath))
				{
					// Forward slashes in the resource path are converted to the platform separator
					// before appending to the file root.
					Path = Root.FilePath + Template.ResourcePath.Replace('/', global::System.IO.Path.DirectorySeparatorChar);
				}
				else
				{
					Path = Root.FilePath;
				}

				FileName = Template.ResourceName;
			}

			// Name, the "ss" prefix default and the schema Template.xsd under the root are set
			// whether or not Template is given.
			Name = "Template";

			if (String.IsNullOrWhiteSpace(DefaultNamespacePrefix))
			{
				DefaultNamespacePrefix = "ss";
			}

			DefaultNamespaceUri = "http://telvato.com/suite";

			SchemaPath = Root.FilePath;
			SchemaFileName = "Template.xsd";
		}
	}
}
