using Dralenex.System;
using Dralenex.Select.Query.XlsFile;

namespace Dralenex.Select.Query.XlsFile
{
  /// <summary>
  /// A column within an <see cref="XlsFileProperties">XlsFile</see> element.
  /// </summary>
  [ Template( "Select.Query.XlsFile/Column", InterpreterType = typeof( DataTemplateInterpreter ) ) ]
  public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
  {
  }
}
