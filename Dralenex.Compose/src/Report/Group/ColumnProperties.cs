/*
 * Declares a group-by column, a required name with an optional descending flag, filled by
 * DataTemplateInterpreter.
 */
using Dralenex.System;

namespace Dralenex.Compose.Report.Group
{
    [Template("Compose.Document.Report.Group/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    public class ColumnProperties : TemplateProperties
    {
        [RequiredTemplateAttribute]
        public string Name;
        [OptionalTemplateAttribute]
        public bool? SortDescending;
    }
}
