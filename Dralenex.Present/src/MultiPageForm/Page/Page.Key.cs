/*
 * Builds an XPath attribute predicate from a key template's child attributes. It joins one
 * equality test per attribute with "and" and writes each value as an XPath 1.0 literal.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Present.MultiPageForm.Page {
  [Template("Present.MultiPageForm.Page/Key", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateChildren(typeof(Page.AttributeProperties))]
  public class KeyProperties : TemplateProperties {
    [OptionalTemplateAttribute]
    public string Message;
    public List<Page.AttributeProperties> Attributes;

    public string XPathPredicate() {
      global::System.Text.StringBuilder predicate = new global::System.Text.StringBuilder();
      foreach (Page.AttributeProperties attribute in Attributes) {
        // The separator goes only before the second and later tests.
        if (predicate.Length > 0)
          predicate.Append(" and ");
        predicate.Append("@" + attribute.Name + "=" + XPathLiteral(attribute.Value));
      }

      return predicate.ToString();
    }

    /// <summary>
    /// XPath 1.0 literals have no escape character. A value holding both quote kinds is split with
    /// concat, so a'b"c becomes concat('a', "'", 'b"c').
    /// </summary>
    private static string XPathLiteral(string value) {
      // A null value becomes the empty literal ''.
      value = value ?? "";
      if (value.IndexOf('\'') == -1)
        return "'" + value + "'";
      if (value.IndexOf('"') == -1)
        return "\"" + value + "\"";
      return "concat('" + value.Replace("'", "', \"'\", '") + "')";
    }
  }
}
