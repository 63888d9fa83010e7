/*
 * A form of include whose source document is the parsed XML of a template handler registered under
 * Url, rather than a file, which is why Path, FileName and XPathNamespace are prohibited.
 * Initialize looks the handler up in the configuration's HttpHandlers; when it is found, its
 * XmlDocument becomes the Document, and XPathNamespace is set to the template namespace so that
 * XPath with the required prefix resolves against it.
 */
using Dralenex.System;

namespace Dralenex.Xml
{
    [Template("Xml/Include.Template", InterpreterType = typeof(IncludeProperties.Interpreter))]
    [TemplateDocumentation("Includes elements from another template.")]
    [ProhibitedTemplateAttributes("Path", "FileName", "XPathNamespace")]
    [RequiredTemplateAttributes("XPath", "XPathNamespacePrefix")]
    public class IncludeTemplateProperties : IncludeProperties
    {
        [RequiredTemplateAttribute]
        public string Url;

        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);

            XPath = this.XPath;
            XPathNamespacePrefix = this.XPathNamespacePrefix;

            TemplateHttpHandler HttpHandler = (TemplateHttpHandler)context.Configuration.HttpHandlers[this.Url];
            if (HttpHandler != null)
            {
                Document = HttpHandler.XmlDocument;
                XPathNamespace = "http://telvato.com/suite";
            }
        }
    }
}
