/*
 * Gives the base column properties their own template element, used as child elements of
 * ScriptFunctions.
 */
using Dralenex.System;

namespace Dralenex.Select.Query.ScriptFunctions
{
  [TemplateAttribute("Select.Query.ScriptFunctions/Column", InterpreterType = typeof(DataTemplateInterpreter))]
  public sealed class ColumnProperties : Dralenex.Select.Query.ColumnProperties
  { }
}
