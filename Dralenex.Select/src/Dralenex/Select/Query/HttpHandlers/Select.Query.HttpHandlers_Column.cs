/*
 * Declares the column element for HttpHandlers templates, with nothing added to the shared column
 * properties.
 */
using Dralenex.System;
using Dralenex.Select.Query.HttpHandlers;

namespace Dralenex.Select.Query.HttpHandlers
{
    [Template("Select.Query.HttpHandlers/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    public sealed class ColumnProperties : Dralenex.Select.Query.ColumnProperties
    {
    }
}
