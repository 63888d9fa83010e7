/*
 * A column of an inline Table element. Its values are given directly in Values, and a SourceName
 * attribute is not allowed.
 */
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Select.Query.Table;

namespace Dralenex.Select.Query.Table
{
  // --------------------------------------------------------------------------
  //
  /// <summary>
  /// A column within a <see cref="TableProperties">Table</see> element.
  /// </summary>
  // --------------------------------------------------------------------------

  [ Template( "Select.Query.Table/Column", InterpreterType = typeof( DataTemplateInterpreter ) ) ]
  [ ProhibitedTemplateAttributes( "SourceName" ) ]
  public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
  {
    /// <summary>
    /// Item n is this column's value in row n. A list shorter than the longest one leaves nulls in
    /// the later rows.
    /// </summary>
    [ OptionalTemplateAttribute]
    public List< object > Values;
  }
}
