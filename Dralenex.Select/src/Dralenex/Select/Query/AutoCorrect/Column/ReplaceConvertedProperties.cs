/*
 * Holds the settings for a column auto-correct template that replaces converted values. Match is a
 * required script closure that selects those values, and Value is an optional substitute.
 */
using PostSharp.Aspects;
using Dralenex.System;

namespace Dralenex.Select.Query.AutoCorrect.Column
{
    [Template("Select.Query.AutoCorrect.Column/ReplaceConverted", InterpreterType = typeof(DataTemplateInterpreter))]
    public class ReplaceConvertedProperties : TemplateProperties
    {
        [TemplateDocumentation("A script that specifies the converted values to replace.")]
        [RequiredTemplateAttribute]
        public ScriptClosure Match;
        [OptionalTemplateAttribute]
        [TemplateDocumentation("A value to substitute when the converted data in the column is matched.")]
        public object Value;
    }
}
