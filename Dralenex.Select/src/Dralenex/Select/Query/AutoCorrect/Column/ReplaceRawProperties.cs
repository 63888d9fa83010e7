/*
 * Holds the settings for a column auto-correct template that replaces raw values. Match is a
 * required script closure that selects those values, and Value is an optional substitute.
 */
using PostSharp.Aspects;
using Dralenex.System;

namespace Dralenex.Select.Query.AutoCorrect.Column
{
    [Template("Select.Query.AutoCorrect.Column/ReplaceRaw", InterpreterType = typeof(DataTemplateInterpreter))]
    public class ReplaceRawProperties : TemplateProperties
    {
        [RequiredTemplateAttribute]
        [TemplateDocumentation("A script that specifies the raw values to replace.")]
        public ScriptClosure Match;
        [OptionalTemplateAttribute]
        [TemplateDocumentation("A value to substitute when the raw data in the column is matched.")]
        public object Value;
    }
}
