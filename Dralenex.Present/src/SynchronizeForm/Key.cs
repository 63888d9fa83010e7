/*
 * Data-only templates for a synchronize form's key: an optional message plus Column children, each
 * with a required name and an optional type and description.
 */
using System;
using System.Collections.Generic;
using System.Net.Mime;
using Dralenex.Present.Util;
using Dralenex.System;

namespace Dralenex.Present.SynchronizeForm {
  [Template("Present.SynchronizeForm/Key", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateChildren(typeof(Key.ColumnProperties))]
  public class KeyProperties : TemplateProperties {
    [OptionalTemplateAttribute]
    public string Message;
    public List<Key.ColumnProperties> Columns;
  }
}

namespace Dralenex.Present.SynchronizeForm.Key {
  [Template("Present.SynchronizeForm.Key/Column", InterpreterType = typeof(DataTemplateInterpreter))]
  public class ColumnProperties : TemplateProperties {
    [RequiredTemplateAttribute]
    public string Name;
    [OptionalTemplateAttribute]
    public string Type;
    [OptionalTemplateAttribute]
    public string Description;
    /// <summary>
    /// Defaults to false, unlike attribute columns; key columns also have no Value field.
    /// </summary>
    [OptionalTemplateAttribute]
    public bool Updatable;
  }
}
