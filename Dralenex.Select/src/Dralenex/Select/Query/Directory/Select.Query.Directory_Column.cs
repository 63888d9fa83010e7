/*
 * Declares the column element for Directory templates; it adds nothing to the shared column
 * properties.
 */
using Dralenex.System;
using Dralenex.Select.Query.Directory;

namespace Dralenex.Select.Query.Directory
{
    [Template("Select.Query.Directory/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    public sealed class ColumnProperties : Dralenex.Select.Query.ColumnProperties
    {
    }
}
