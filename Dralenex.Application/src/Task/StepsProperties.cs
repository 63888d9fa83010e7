/*
 * Template element that repeats its Step and Steps children once for each entry in Items. Each
 * entry is bound to Identifier and, when one is given, its 1-based position to IndexIdentifier.
 */
using System;
using System.Collections.Generic;
using Dralenex.Select;
using Dralenex.System;

namespace Dralenex.Application.Task
{
    [Template("Application.Task/Steps")]
    [TemplateChildren(new Type[] { typeof(StepProperties), typeof(StepsProperties) })]
    public class StepsProperties : StepElementProperties
    {
        [RequiredTemplateAttribute]
        public List<string> Items;

        [RequiredTemplateAttribute]
        public Identifier Identifier;

        [OptionalTemplateAttribute]
        public Identifier IndexIdentifier = null;

        // Runs the children for real inside an enclosing task, unlike
        // StepsDataTemplateInterpreter, which only collects them.
        public sealed class Interpreter : TemplateInterpreter<StepsProperties>
        {
            public override StepsProperties Execute(Template template, StepsProperties steps, ITemplateContext context)
            {
                int index = 1;
                steps.Steps = new List<StepProperties>();
                // TaskProperties.Interpreter binds itself as $Task before running children, which
                // is how a Steps element reads the task's async settings.
                TaskProperties parentTask = (TaskProperties)context["$Task"];
                using (TemplateContextScope scope = context.BeginScope())
                {
                    foreach (string item in steps.Items)
                    {
                        if (steps.IndexIdentifier != null)
                            scope[steps.IndexIdentifier] = index;
                        scope[steps.Identifier] = item;
                        // Children run with the task's Async flag and AsyncThreads, defaulting to
                        // 2 threads when that is unset. Each child's step list is appended in the
                        // order the results are enumerated.
                        IEnumerable<StepElementProperties> stepElementPropertiesList = ExecuteChildren<StepElementProperties>(template, context, null, parentTask.Async, parentTask.AsyncThreads ?? 2); // Steps or Step
                        foreach (StepElementProperties stepElementProperties in stepElementPropertiesList)
                            steps.Steps.AddRange(stepElementProperties.Steps);
                        ++index;
                    }
                }
                return steps;
            }
        }
    }
}
