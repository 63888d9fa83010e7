/*
 * Registers the shared query column settings as the column child template of the XML workbook
 * query.
 */
using PostSharp.Aspects;
using Dralenex.System;

namespace Dralenex.Select.Query.XmlWorkbook
{
    [Template("Select.Query.XmlWorkbook/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
    {
    }
}
