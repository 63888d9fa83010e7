/*
 * Data-only templates for a synchronize form's attributes: a container of Column children, each
 * with a required name and an optional type, value and description.
 */
using System;
using System.Collections.Generic;
using Dralenex.Present.Util;
using Dralenex.System;

namespace Dralenex.Present.SynchronizeForm {
  [Template("Present.SynchronizeForm/Attributes", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateChildren(typeof(Attributes.ColumnProperties))]
  public class AttributesProperties : TemplateProperties {
    public List<Attributes.ColumnProperties> Columns;
  }
}

namespace Dralenex.Present.SynchronizeForm.Attributes {
  [Template("Present.SynchronizeForm.Attributes/Column", InterpreterType = typeof(DataTemplateInterpreter))]
  public class ColumnProperties : TemplateProperties {
    [RequiredTemplateAttribute]
    public string Name;
    [OptionalTemplateAttribute]
    public string Type;
    [OptionalTemplateAttribute]
    public string Value;
    [OptionalTemplateAttribute]
    public string Description;
    /// <summary>
    /// Defaults to true, so a column is updatable unless the template sets it to false; key columns
    /// default to false.
    /// </summary>
    [OptionalTemplateAttribute]
    public bool Updatable = true;
  }
}
