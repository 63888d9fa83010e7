/*
 * Declares one named wizard step that contains a form and next-step buttons, and the interpreter
 * that renders the step only when it is the current one. While rendering, the interpreter opens a
 * context scope holding the step's NextButton name and its list of NextStep buttons.
 * DialogProperties.Buttons reads both values back from the context.
 */
using System;
using System.Collections.Generic;
using Dralenex.Present.Dialog.Step;
using Dralenex.System;

namespace Dralenex.Present.Dialog
{
    [TemplateChildren(typeof(FormProperties), typeof(NextStepProperties))]
    [Template("Present.Dialog/Step")]
    public class StepProperties : TemplateProperties
    {
        [RequiredTemplateAttribute]
        public string Name;
        [OptionalTemplateAttribute]
        public string NextButton;
        [OptionalTemplateAttribute]
        public bool? FinishEnabled;
        [OptionalTemplateAttribute]
        public List<string> ResetIdentifiers;

        public sealed class Interpreter : TemplateInterpreter<StepProperties>
        {
            public override StepProperties Execute(Template template, StepProperties step, ITemplateContext context)
            {
                var dialog = (DialogProperties)context["$Dialog", true];
                var currentStepName = (string)context["$Step", true];

                // Step names match case-insensitively, so a "$Step" value of "address" selects a
                // step named "Address". Any other step returns its properties without rendering
                // anything.
                if (String.Equals(currentStepName, step.Name, StringComparison.OrdinalIgnoreCase))
                {
                    using (var nextButtonContextScope = context.BeginScope())
                    {
                        nextButtonContextScope["$NextButton", true] = step.NextButton;

                        // The NextStep children run before the form so that "$NextSteps" is
                        // already set when the form's buttons are built.
                        nextButtonContextScope["$NextSteps", true] = ExecuteChildren<NextStepProperties>(template, context);

                        //  Form data can be parsed when the next button is clicked
                        ExecuteChild<FormProperties>(template, context);
                    }
                }

                return step;
            }
        }
    }
}
