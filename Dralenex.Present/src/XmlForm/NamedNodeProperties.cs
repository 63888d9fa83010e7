/*
 * Extends NodeProperties with a required node name and an optional namespace URI.
 */
using Dralenex.System;

namespace Dralenex.Present.XmlForm
{
  public class NamedNodeProperties : NodeProperties
  {
    [RequiredTemplateAttribute]
    public string Name;
    [OptionalTemplateAttribute]
    public string NamespaceUri;
  }
}
