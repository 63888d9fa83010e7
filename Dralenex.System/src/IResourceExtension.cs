/*
 * Parses a resource as XML by loading its opened stream into a new document; the stream is
 * disposed even if parsing throws.
 */
using System.Xml;

namespace Dralenex.System
{
    public static class IResourceExtension
    {
        public static XmlDocument ToXmlDocument(this IResource resource)
        {
            XmlDocument xmlDocument = new XmlDocument();

            using (ResourceStream resourceStream = resource.Open())
            {
                xmlDocument.Load(resourceStream);
            }

            return xmlDocument;
        }
    }
}
