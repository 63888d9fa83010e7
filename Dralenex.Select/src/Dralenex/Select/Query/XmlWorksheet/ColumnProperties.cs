/*
 * Column settings for the XML worksheet query, with an optional Index that is compared with each
 * cell's one-based position.
 */
using PostSharp.Aspects;
using Dralenex.System;

namespace Dralenex.Select.Query.XmlWorksheet
{
    [Template("Select.Query.XmlWorksheet/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
    {
        [OptionalTemplateAttribute]
        public int Index;
    }
}
