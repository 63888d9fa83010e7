/*
 * Describes, for the XML form, which elements of a target document to locate and how to address
 * them. ElementProperties nests child element descriptions with their keys, attributes and value.
 * FindChildXmlElement picks the matching child of a given XML element by name, then by id or by
 * key values evaluated in the template context. The other classes bind further node kinds to
 * templates and take their data from NodeProperties and NamedNodeProperties.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dralenex.System;

namespace Dralenex.Present.XmlForm.Document
{
  /// <summary>
  /// One element description. Elements, Keys, Attributes and Value hold its child descriptions,
  /// while MatchElementNames, Id and Keys narrow which existing XML child it corresponds to.
  /// </summary>
  [Template("Present.XmlForm.Document/Element", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateChildren(typeof(ElementProperties), typeof(Document.Element.KeyProperties), typeof(Document.Element.AttributeProperties), typeof(Document.Element.ValueProperties))]
  public class ElementProperties : TemplateProperties
  {
    [RequiredTemplateAttribute]
    public string Name;
    /// <summary>
    /// When non-empty, this replaces Name for matching, and a single "*" matches any element name.
    /// </summary>
    [OptionalTemplateAttribute]
    public List<string> MatchElementNames;
    [OptionalTemplateAttribute]
    public string Id;
    [OptionalTemplateAttribute]
    public bool Delete;
    [OptionalTemplateAttribute]
    public string Before;
    [OptionalTemplateAttribute]
    public string After;
    public List<ElementProperties> Elements;
    public List<Element.KeyProperties> Keys;
    public List<Element.AttributeProperties> Attributes;
    public Element.ValueProperties Value;

    /// <summary>
    /// Returns the first direct child element of parentXmlElement that passes the name test and,
    /// where set, the Id or key test, or null when none does. Only immediate children are scanned,
    /// in document order, and non-element nodes such as text or comments are skipped.
    /// </summary>
    public XmlElement FindChildXmlElement(XmlElement parentXmlElement, ITemplateContext context)
    {
      XmlElement childXmlElement = null;
      foreach (XmlNode xmlNode in parentXmlElement.ChildNodes)
      {
        if (xmlNode.NodeType == XmlNodeType.Element)
        {
          var nameOk = false;
          if (this.MatchElementNames == null || this.MatchElementNames.Count == 0)
          {
            if (((XmlElement)xmlNode).Name == this.Name)
            {
              nameOk = true;
            }
          }
          else if (this.MatchElementNames.Count == 1 && this.MatchElementNames[0] == "*")
          {
            nameOk = true;
          }
          else
          {
            foreach (var matchElementName in this.MatchElementNames)
            {
              if (((XmlElement)xmlNode).Name == matchElementName)
              {
                nameOk = true;
                break;
              }
            }
          }
          if (nameOk)
          {
            // A non-empty Id takes precedence. Keys are then ignored, and the id attribute must
            // equal Id exactly, case-sensitively, or scanning moves to the next child.
            if (!String.IsNullOrEmpty(this.Id))
            {
              if (((XmlElement)xmlNode).GetAttribute("id") == this.Id)
              {
                childXmlElement = (XmlElement)xmlNode;
                break;
              }
              continue;
            }
            // Every key's evaluated value must equal the same-named attribute, ignoring case; for
            // example, a key "user" with value "Ann" matches user="ANN". GetAttribute returns an
            // empty string for a missing attribute, so a key evaluating to empty matches an
            // element without that attribute. Keys must be non-null here.
            if (this.Keys.Count > 0)
            {
              var match = true;
              foreach (var key in this.Keys)
              {
                if (!String.Equals(key.GetValue(context), ((XmlElement)xmlNode).GetAttribute(key.Name), StringComparison.OrdinalIgnoreCase))
                {
                  match = false;
                  break;
                }
              }
              if (!match) 
              {
                continue;
              }
              childXmlElement = (XmlElement)xmlNode;
              break;
            }
            // Without Id or keys, the first name match wins.
            childXmlElement = (XmlElement)xmlNode;
            break;
          }
        }
      }
      return childXmlElement;
    }
  }

  /// <summary>
  /// Document-level attribute description. It adds nothing to NamedNodeProperties beyond its
  /// template binding.
  /// </summary>
  [Template("Present.XmlForm.Document/Attribute", InterpreterType = typeof(DataTemplateInterpreter))]
  public class AttributeProperties : NamedNodeProperties
  {
  }

  [Template("Present.XmlForm.Document/Value", InterpreterType = typeof(DataTemplateInterpreter))]
  public class ValueProperties : NodeProperties
  {
  }
}

namespace Dralenex.Present.XmlForm.Document.Element
{
  /// <summary>
  /// Key attribute that FindChildXmlElement compares to identify an existing element. The template
  /// may not set Delete on it.
  /// </summary>
  [Template("Present.XmlForm.Document.Element/Key", InterpreterType = typeof(DataTemplateInterpreter))]
  [ProhibitedTemplateAttributes("Delete")]
  public class KeyProperties : NamedNodeProperties
  {
  }  

  [Template("Present.XmlForm.Document.Element/Attribute", InterpreterType = typeof(DataTemplateInterpreter))]
  public class AttributeProperties : NamedNodeProperties
  {
  }

  [Template("Present.XmlForm.Document.Element/Value", InterpreterType = typeof(DataTemplateInterpreter))]
  public class ValueProperties : NodeProperties
  {
  }
}
