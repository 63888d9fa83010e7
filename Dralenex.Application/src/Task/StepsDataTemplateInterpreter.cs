/*
 * Expands a Steps element into its flat list of StepProperties through the data interpreter, so
 * the steps can be counted. For each item it binds the item, and optionally a 1-based index, in
 * one scope. It collects the direct Step children first and then recurses into nested Steps
 * elements. For example, Items [a, b] with two Step children yield four steps, in the order a1,
 * a2, b1, b2.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Application.Task
{
    public sealed class StepsDataTemplateInterpreter : TemplateInterpreter<StepsProperties>
    {
        public override StepsProperties Execute(Template template, StepsProperties steps, ITemplateContext context)
        {
            int index = 1;
            steps.Steps = new List<StepProperties>();
            using (TemplateContextScope scope = context.BeginScope())
            {
                foreach (string item in steps.Items)
                {
                    // The index binding is optional; when IndexIdentifier is absent, only the item
                    // is bound.
                    if (steps.IndexIdentifier != (Identifier)null)
                        scope[steps.IndexIdentifier] = index;
                    scope[steps.Identifier] = item;
                    steps.Steps.AddRange(ExecuteChildren<StepProperties>(template, context, TemplateInterpreter.DataTemplateInterpreter));
                    IEnumerable<StepsProperties> stepsPropertiesList = ExecuteChildren<StepsProperties>(template, context, new StepsDataTemplateInterpreter());
                    foreach (StepsProperties stepsProperties in stepsPropertiesList)
                        steps.Steps.AddRange(stepsProperties.Steps);
                    ++index;
                }
            }
            return steps;
        }
    }
}
