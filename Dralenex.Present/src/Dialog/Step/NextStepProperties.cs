/*
 * Declares one next-step button of a dialog step: its identifier and label, an optional target
 * step, whether it is the default button, and an optional Validate flag.
 */
using Dralenex.Present.Dialog.Step;
using Dralenex.System;

namespace Dralenex.Present.Dialog.Step
{
    [Template("Present.Dialog.Step/NextStep", InterpreterType = typeof(DataTemplateInterpreter))]
    public class NextStepProperties : TemplateProperties
    {
        [RequiredTemplateAttribute]
        public string Identifier;
        [RequiredTemplateAttribute]
        public string Label;
        [OptionalTemplateAttribute]
        public string Step;
        [OptionalTemplateAttribute]
        public bool Default;
        [OptionalTemplateAttribute]
        public bool? Validate;
    }
}
