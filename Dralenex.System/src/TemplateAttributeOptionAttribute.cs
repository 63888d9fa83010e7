/*
 * Marks a field, possibly several times, with one allowed value, optional documentation and a flag
 * for the default choice. The four constructors cover every combination, and members a constructor
 * does not set stay null or false.
 */
using System;

namespace Dralenex.System {

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] 
  public class TemplateAttributeOptionAttribute : Attribute {

    public readonly object                                   Value;
    public readonly string                                   Documentation;
    public readonly bool                                     Default;

    public TemplateAttributeOptionAttribute(object value) {
      Value = value;
    }

    public TemplateAttributeOptionAttribute(object value, string documentation) {
      Value = value;
      Documentation = documentation;
    }

    public TemplateAttributeOptionAttribute(object value, bool @default) {
      Value = value;
      Default = @default;
    }

    public TemplateAttributeOptionAttribute(object value, string documentation, bool @default) {
      Value = value;
      Documentation = documentation;
      Default = @default;
    }

  }

}
