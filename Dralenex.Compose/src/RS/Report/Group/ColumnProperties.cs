/*
 * Holds the attribute values of a group's column element; it has no custom initialization and is
 * interpreted by the generic data template interpreter.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.RS.Report.Group {
    [Template("Compose.Table.Group/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    public class ColumnProperties : TemplateProperties {
        [RequiredTemplateAttribute] public string Name;
        [OptionalTemplateAttribute] public int? SortOrder;
        [OptionalTemplateAttribute] public bool? AutoAggregate;
        [OptionalTemplateAttribute] public List<string> AggregateWith;
        [OptionalTemplateAttribute] public string Chart;
    }
}
