/*
 * Declares a criteria parameter element bound as plain data: a required Name with optional Label,
 * Location and Value strings.
 */
using Dralenex.System;

namespace Dralenex.Compose.RS.Report.Criteria
{
    [Template("Compose.Table.Criteria/Parameter", InterpreterType = typeof(DataTemplateInterpreter))]
    public class ParameterProperties : TemplateProperties
    {
        [RequiredTemplateAttribute] public string   Name    ;
        [OptionalTemplateAttribute] public string   Label   ;
        [OptionalTemplateAttribute] public string   Location;
        [OptionalTemplateAttribute] public string   Value   ;
    }
}
