/*
 * Runs a task template element and, when Log is true, records the run in the Tasks and
 * TaskInstances tables. The interpreter derives a task id and counts all steps. It writes a Ready
 * instance row, then marks it Running. Next it executes the Step and Steps children with the task
 * bound to $Task, then stores Complete or Incomplete with an end time. Finally it redirects by
 * exception if a RedirectUrl is set on the element or in the context, and otherwise returns the
 * task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dralenex.Select;
using Dralenex.System;
using Dralenex.Application.Task;

namespace Dralenex.Application
{
    [Template("Application/Task")]
    [TemplateChildren(new Type[] { typeof(StepProperties), typeof(StepsProperties) })]
    public class TaskProperties : ApplicationElementProperties
    {
        [RequiredTemplateAttribute]
        public string Name;

        [OptionalTemplateAttribute]
        public string Description;

        [OptionalTemplateAttribute]
        public bool Async = false;

        [OptionalTemplateAttribute]
        public int? AsyncThreads = null;

        [OptionalTemplateAttribute]
        public bool? Log = null;

        [OptionalTemplateAttribute]
        public string RedirectUrl = null;

        // These fields are filled at run time rather than from markup. Id and InstanceId identify
        // the TaskInstances row, and CompletedStepCount is compared with the counted steps to
        // choose the final state.
        public string Id;
        public int InstanceId;
        public int CompletedStepCount;
        public int ErrorCount;
        public int CurrentStepNumber;
        public string State;

        public sealed class Interpreter : TemplateInterpreter<TaskProperties>
        {
            public override TaskProperties Execute(Template template, TaskProperties task, ITemplateContext context)
            {
                // A nested task's id is its parent's id plus its name; for example,
                // /jobs/nightly.xml and Load give /jobs/nightly.xml/Load. A top-level task takes
                // its resource path with the extension changed, so /jobs/nightly.aspx becomes
                // /jobs/nightly.xml.
                if (context["$Task"] != null)
                {
                    TaskProperties taskProperties = (TaskProperties)context["$Task"]; // parent task
                    task.Id = taskProperties.Id + '/' + task.Name;
                }
                else
                    task.Id = Path.ChangeExtension(context.ResourcePathAndName, ".xml"); // top-level

                DataSource dataSource = null;
                DataContext dataContext = null;
                List<StepProperties> steps = null;

                if (task.Log == true)
                { 
                    dataSource = context.Configuration.DataSources["dralenex"];
                    dataContext = dataSource.CreateContext();

                    // Steps are gathered through the data interpreters only to get the total for
                    // StepCount; they are not run here.
                    steps = new List<StepProperties>(ExecuteChildren<StepProperties>(template, context, TemplateInterpreter.DataTemplateInterpreter));
                    IEnumerable<StepsProperties> stepsPropertiesList = ExecuteChildren<StepsProperties>(template, context, new StepsDataTemplateInterpreter());
                    foreach (StepsProperties stepsProperties in stepsPropertiesList)
                        steps.AddRange(stepsProperties.Steps);

                    NativeSqlStatement statement;
                    DateTime currentDateTime;

                    // The parent row check, the next instance number and the new instance row
                    // share one transaction, so a failure rolls all of them back and rethrows.
                    dataContext.BeginTransaction();
                    try
                    {
                        int count = 0;
                        statement = new NativeSqlStatement();
                        statement.Sql("SELECT COUNT(*) FROM [Dralenex].[Tasks] WHERE [TaskId] = :TaskId:");
                        statement.SetParameter("TaskId", task.Id);
                        dataContext.Execute(statement, ref count);

                        if (count == 0)
                        {
                            // insert the parent task if needed (fail if another process beats us to it)
                            statement = new NativeSqlStatement();
                            statement.Sql("INSERT INTO [Dralenex].[Tasks] VALUES (:TaskId:, :TaskName:)");
                            statement.SetParameter("TaskId", task.Id);
                            statement.SetParameter("TaskName", task.Name);
                            dataContext.Execute(statement);
                        }

                        // determine task instance number
                        statement = new NativeSqlStatement();
                        statement.Sql("SELECT MAX([TaskInstanceId]) FROM [Dralenex].[TaskInstances] WHERE [TaskId] = :TaskId:");
                        statement.SetParameter("TaskId", task.Id);
                        // The new instance number is the highest existing one plus one; for
                        // example, 4 gives 5.
                        dataContext.Execute(statement, ref task.InstanceId);
                        task.InstanceId++;

                        // insert this task
                        task.State = "Ready";
                        currentDateTime = DateTime.Now;
                        statement = new NativeSqlStatement();
                        statement.Sql("INSERT INTO [Dralenex].[TaskInstances] ([TaskId], [TaskInstanceId], [TaskDescription], [UserID], [UpdatedAt], [StartedAt], [State], [StepCount], [CompletedStepCount], [ErrorCount], [Cancel])");
                        statement.Sql(" VALUES (:TaskId:, :TaskInstanceId:, :TaskDescription:, :UserID:, :UpdatedAt:, :StartedAt:, :State:, :StepCount:, :CompletedStepCount:, :ErrorCount:, :Cancel:)");
                        statement.SetParameter("TaskId", task.Id);
                        statement.SetParameter("TaskInstanceId", task.InstanceId);
                        statement.SetParameter("TaskDescription", task.Description);
                        statement.SetParameter("UserID", context.User.Id);
                        statement.SetParameter("UpdatedAt", currentDateTime);
                        statement.SetParameter("StartedAt", currentDateTime);
                        statement.SetParameter("State", task.State);
                        statement.SetParameter("StepCount", steps.Count);
                        statement.SetParameter("CompletedStepCount", 0);
                        statement.SetParameter("ErrorCount", 0);
                        statement.SetParameter("Cancel", "N");
                        dataContext.Execute(statement);

                        // commit transaction
                        dataContext.CommitTransaction();
                    }
                    catch
                    {
                        dataContext.RollbackTransaction();
                        throw;
                    }

                    // The switch to Running is written after the commit, outside the transaction.
                    task.State = "Running";
                    currentDateTime = DateTime.Now;
                    statement = new NativeSqlStatement();
                    statement.Sql("UPDATE [Dralenex].[TaskInstances]");
                    statement.Sql(" SET [UpdatedAt] = :UpdatedAt:, [State] = :State:");
                    statement.Sql(" WHERE [TaskId] = :TaskId: AND [TaskInstanceId] = :TaskInstanceId:");
                    statement.SetParameter("TaskId", task.Id);
                    statement.SetParameter("TaskInstanceId", task.InstanceId);
                    statement.SetParameter("UpdatedAt", currentDateTime);
                    statement.SetParameter("State", task.State);
                    dataContext.Execute(statement);
                }

                using (TemplateContextScope scope = context.BeginScope())
                {
                    scope["$Task"] = task; // we need this in StepsProperties.Interpreter.Execute()

                    // Child results are not kept; the final state is judged from the task's own
                    // CompletedStepCount.
                    ExecuteChildren<StepElementProperties>(template, context); // Steps or Step           
                }

                if (task.Log == true)
                {
                    // For example, with 10 counted steps, a CompletedStepCount of 10 gives
                    // Complete and 9 gives Incomplete. The current-step columns are cleared
                    // because no step is running.
                    task.State = (task.CompletedStepCount == steps.Count) ? "Complete" : "Incomplete";
                    DateTime currentDateTime = DateTime.Now;
                    NativeSqlStatement statement = new NativeSqlStatement();
                    statement.Sql("UPDATE [Dralenex].[TaskInstances]");
                    statement.Sql(" SET [UpdatedAt] = :UpdatedAt:, [EndedAt] = :EndedAt:, [State] = :State:, [CurrentStepNumber] = NULL, [CurrentStepName] = NULL, [CurrentStepDescription] = NULL");
                    statement.Sql(" WHERE [TaskId] = :TaskId: AND [TaskInstanceId] = :TaskInstanceId:");
                    statement.SetParameter("TaskId", task.Id);
                    statement.SetParameter("TaskInstanceId", task.InstanceId);
                    statement.SetParameter("UpdatedAt", currentDateTime);
                    statement.SetParameter("EndedAt", currentDateTime);
                    statement.SetParameter("State", task.State);
                    dataContext.Execute(statement);
                }


                // The element's own RedirectUrl takes priority over a RedirectUrl script found in
                // the context.
                if (task.RedirectUrl != null)
                    throw new HttpRedirectException(Root.AppendPath(task.RedirectUrl));
                Script script = (Script)context["RedirectUrl"];
                if (script != null)
                {
                    // A script with User set is quoted and used as written; any other script is
                    // evaluated in the current context and its string value used.
                    if (script.User != null) // is it a literal?
                        throw new HttpRedirectException(Root.AppendPath(script.Quote()));
                    else
                        throw new HttpRedirectException(Root.AppendPath(ScriptInterpreter.Evaluate(script, context).AsString()));
                }

                return task;
            }
        }
    }
}
