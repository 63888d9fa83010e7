/*
 * Data-only template classes for a page's attribute list: a container of Attribute children, each
 * with a required name, an optional value and an Updatable flag. Both use DataTemplateInterpreter
 * and hold no logic of their own.
 */
using System.Collections.Generic;
using Dralenex.Present.Util;
using Dralenex.System;

namespace Dralenex.Present.MultiPageForm.Page {
  /// <summary>
  /// See Form page Attributes template documentation.
  /// </summary>
  [Template("Present.MultiPageForm.Page/Attributes", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateChildren(typeof(AttributeProperties))]
  public class AttributesProperties : TemplateProperties {
    public List<AttributeProperties> Attributes;
  }

  /// <summary>
  /// See Form page Attribute template documentation.
  /// </summary>
  [Template("Present.MultiPageForm.Page/Attribute", InterpreterType = typeof(DataTemplateInterpreter))]
  public class AttributeProperties : TemplateProperties {
    [RequiredTemplateAttribute]
    public string Name;
    [OptionalTemplateAttribute]
    public string Value;
    /// <summary>
    /// Defaults to false when omitted.
    /// </summary>
    [OptionalTemplateAttribute]
    public bool Updatable;
  }
}
