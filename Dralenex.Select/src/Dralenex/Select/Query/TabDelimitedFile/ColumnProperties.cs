using Dralenex.System;
using Dralenex.Select.Query.TabDelimitedFile;

namespace Dralenex.Select.Query.TabDelimitedFile
{
  /// <summary>
  /// A column within a <see cref="Select.Query.TabDelimitedFileProperties">TabDelimitedFile</see> element.
  /// </summary>

  [ Template( "Select.Query.TabDelimitedFile/Column", InterpreterType = typeof( DataTemplateInterpreter ) ) ]
  public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
  {
    /// <summary>
    /// DecimalPlaces specifies the number of decimal places for a numeric column.
    /// </summary>
    [ OptionalTemplateAttribute ]
    public int? DecimalPlaces;

    /// <summary>
    /// True/false value that indicates whether leading and trailing spaces are removed from string columns. If Trim is not specified,
    /// the Trim setting of the TabDelimitedFile element is used.
    /// </summary>
    [ OptionalTemplateAttribute ]
    public bool? Trim;

    /// <summary>
    /// True/false value that indicates whether to include the column in the data buffer.
    /// </summary>
    [ OptionalTemplateAttribute ]
    public bool? Filler;

    /// <summary>
    /// A string value that specifies the format of a date column.
    /// </summary>
    [ OptionalTemplateAttribute ]
    public string DateFormat;
  }
}
