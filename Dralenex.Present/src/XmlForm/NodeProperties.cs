/*
 * Base template properties for XML form nodes, resolving a node's text from an identifier, a
 * literal Value or inner text.
 */
using System;
using System.Linq;
using Dralenex.System;

namespace Dralenex.Present.XmlForm
{
  public class NodeProperties : TemplateProperties
  {
    [OptionalTemplateAttribute]
    public string Identifier;
    [OptionalTemplateAttribute]
    public string Value;
    [OptionalTemplateAttribute]
    public bool Required;
    [OptionalTemplateAttribute]
    public bool Create;
    [OptionalTemplateAttribute]
    public bool Delete;
    [TemplateInnerText]
    public string InnerText;

    /// <summary>
    /// Precedence runs as follows. A non-empty Identifier is wrapped as the script {%"Identifier"},
    /// evaluated in the context and returned as a string. Otherwise a non-empty Value is returned,
    /// and failing that InnerText, which may be null.
    /// </summary>
    public string GetValue(ITemplateContext context)
    {
      if (!String.IsNullOrEmpty(Identifier))
      {
        return ScriptInterpreter.Evaluate((Script)String.Concat("{%\"", Identifier, "\"}"), context).AsString();
      }
      if (!String.IsNullOrEmpty(Value))
      {
        return Value;
      }
      return InnerText;
    }
  }
}
