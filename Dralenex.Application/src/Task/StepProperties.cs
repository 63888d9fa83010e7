using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Caching;
using Dralenex;
using Dralenex.System;

namespace Dralenex.Application.Task
{
  #region StepProperties
  [Template("Application.Task/Step")]
  [TemplateChildren(new Type[] { typeof(RootTemplateProperties) })]
  public class StepProperties : StepElementProperties
  {
    [RequiredTemplateAttribute]
    public string Name;

    [OptionalTemplateAttribute]
    public string Url;

    [OptionalTemplateAttribute]
    public string Description;

    [OptionalTemplateAttribute]
    public bool? Log;

    [OptionalTemplateAttribute]
    public string ResponsePath;

    [OptionalTemplateAttribute]
    public string ResponseFileName;

    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<StepProperties>
    {
      public override StepProperties Execute(Template template, StepProperties step, ITemplateContext context)

      {
        #region Create the step instance

        //Retrieve the reference to the task shared across steps
        TaskProperties task = (TaskProperties)context["$Task"];

        //A logged task stops before each step once its instance is cancelled (CancelTask sets [Cancel] to 'Y')
        if (task.Log == true)
        {
          NativeSqlStatement selectCancel = new NativeSqlStatement();
          selectCancel.Sql("SELECT [Cancel] FROM [Dralenex].[TaskInstances] WHERE [TaskId] = :TaskId: AND [TaskInstanceId] = :TaskInstanceId:");
          selectCancel.SetParameter("TaskId", task.Id);
          selectCancel.SetParameter("TaskInstanceId", task.InstanceId);
          context.Configuration.DataSources["dralenex"].Execute(selectCancel, out global::System.Data.DataRow cancelRow);
          if (cancelRow != null && "Y".Equals(cancelRow["Cancel"])) { step.Steps = new List<StepProperties>(); return step; }
        }

        //Assign a step number by incrementing the current step number in the task instance
        int stepNumber;
        // The post-increment hands this step the number before the increment, so the first step
        // gets whatever CurrentStepNumber started at; the lock keeps concurrent steps from sharing
        // a number.
        lock (task) { stepNumber = task.CurrentStepNumber++; }

        //If logging is enabled for the task or the step then log the step attempt
        if (step.Log ?? task.Log ?? false)
        {
          //Obtain the data context from the context
          DataContext dataContext = context.Configuration.DataSources["dralenex"].CreateContext();

          //Execute the code in an isolated transaction
          dataContext.BeginTransaction();

          // Only the bookkeeping rows are inside this transaction; the step itself runs afterwards
          // and is not rolled back with them.
          try
          {
            //Capture the current DateTime as the start time
            DateTime startTime = DateTime.Now;

            //If the task mode is sychronous then update the task instance with the current step information
            if (!task.Async)
            {
              NativeSqlStatement updateTask = new NativeSqlStatement();
              updateTask.Sql("UPDATE [Dralenex].[TaskInstances]");
              updateTask.Sql(" SET [UpdatedAt] = :UpdatedAt:, [CurrentStepNumber] = :CurrentStepNumber:, [CurrentStepName] = :CurrentStepName:, [CurrentStepDescription] = :CurrentStepDescription:");
              updateTask.Sql(" WHERE [TaskId] = :TaskId: AND [TaskInstanceId] = :TaskInstanceId:");
              updateTask.SetParameter("TaskId", task.Id);
              updateTask.SetParameter("TaskInstanceId", task.InstanceId);
              updateTask.SetParameter("UpdatedAt", startTime);
              // This writes the already incremented counter, so the task row shows one more than
              // the stepNumber stored for this step's row.
              updateTask.SetParameter("CurrentStepNumber", task.CurrentStepNumber);
              updateTask.SetParameter("CurrentStepName", step.Name);
              updateTask.SetParameter("CurrentStepDescription", step.Description);
              dataContext.Execute(updateTask);
            }

            //Insert the step instance with the current step information
            NativeSqlStatement insertTaskStep = new NativeSqlStatement();
            insertTaskStep.Sql("INSERT INTO [Dralenex].[TaskInstanceSteps] ([TaskId], [TaskInstanceId], [StepNumber], [StepName], [StepDescription], [StepUrl], [StartedAt])");
            insertTaskStep.Sql(" VALUES (:TaskId:, :TaskInstanceId:, :StepNumber:, :StepName:, :StepDescription:, :StepUrl:, :StartedAt:)");
            insertTaskStep.SetParameter("TaskId", task.Id);
            insertTaskStep.SetParameter("TaskInstanceId", task.InstanceId);
            insertTaskStep.SetParameter("StepNumber", stepNumber);
            insertTaskStep.SetParameter("StepName", step.Name);
            insertTaskStep.SetParameter("StepDescription", step.Description);
            insertTaskStep.SetParameter("StepUrl", step.Url);
            insertTaskStep.SetParameter("StartedAt", startTime);
            dataContext.Execute(insertTaskStep);

            //Commit the step
            dataContext.CommitTransaction();
          }
          catch
          {
            //Roll back the step
            dataContext.RollbackTransaction();

            //Re-throw the exception
            throw;
          }
        }

        #endregion

        #region Execute the step

        // Stays null on success, which leaves ErrorMessage null in the step row.
        StringBuilder message = null;

        // With logging on, a failing step is recorded and counted in ErrorCount instead of
        // propagating, so the task moves on to later steps.
        try
        {
          TemplateProperties response = null;

          //If the step has a URL then execute it
          if (step.Url != null)
          {
            response = ExecuteUrl(step.Url, context);
          }
          else
          {
            //Otherwise execute the step's root element
            response = ExecuteChild<RootTemplateProperties>(template, context);
          }

          //If the response should be saved and the response is a RootTemplateProperties object
          if (step.ResponsePath != null && response is RootTemplateProperties)
          {
            //Obtain a reference to the root properties element
            RootTemplateProperties rootProperties = (RootTemplateProperties)response;

            //Obtain the response file name
            string responseFileName = Path.Combine(step.ResponsePath, step.ResponseFileName ?? Path.GetFileName(step.Url));

            //If the response is not a file result then write it to the response file name
            if (rootProperties.Http.FilePathAndName == null)
            {
              // FileMode.Create overwrites an existing file, as does the File.Copy branch.
              using (FileStream output = File.Open(responseFileName, FileMode.Create)) { rootProperties.Http.WriteTo(output); }
            }
            else
            {
              //Close any files referenced by the result before copying them
              rootProperties.Http.CloseFile();
              
              //Copy the result file to the response file name
              File.Copy(rootProperties.Http.FilePathAndName, responseFileName, true);
            }
          }

          //Increment the completed step count
          lock (task) { task.CompletedStepCount++; }
        }
        catch (Exception exception)
        {
          //If logging is disabled for the task and the step then re-throw the exception
          if (!(step.Log ?? task.Log ?? false)) { throw; }

          //Otherwise format the exception
          message = __FormatException(exception);

          //Increment the error count in the task
          lock (task) { task.ErrorCount++; }
        }
        finally
        {
          //If logging is disabled for the task and the step then skip logging the outcome of the step
          if (step.Log ?? task.Log ?? false)
          {
            //Lock the task for the duration of the step to prevent the UpdatedAt timestamp from being in the past
            //This is necessary to compensate for the clock resolution limitation of the DateTime class
            lock (task)
            {
              //Obtain the data context from the context
              DataContext dataContext = context.Configuration.DataSources["dralenex"].CreateContext();

              //Execute the code in an isolated transaction
              dataContext.BeginTransaction();

              // CompletedStepCount and ErrorCount are written as totals read under the same lock
              // that guards their increments, so the row reflects a consistent pair.
              try
              {
                //Capture the current DateTim as the end time
                DateTime endTime = DateTime.Now;

                //Update the task instance with the current state of the task instance
                NativeSqlStatement updateTask = new NativeSqlStatement();
                updateTask.Sql("UPDATE [Dralenex].[TaskInstances]");
                updateTask.Sql(" SET [UpdatedAt] = :UpdatedAt:, [CompletedStepCount] = :CompletedStepCount:, [ErrorCount] = :ErrorCount:");
                updateTask.Sql(" WHERE [TaskId] = :TaskId: AND [TaskInstanceId] = :TaskInstanceId:");
                updateTask.SetParameter("TaskId", task.Id);
                updateTask.SetParameter("TaskInstanceId", task.InstanceId);
                updateTask.SetParameter("UpdatedAt", endTime);
                updateTask.SetParameter("CompletedStepCount", task.CompletedStepCount);
                updateTask.SetParameter("ErrorCount", task.ErrorCount);
                dataContext.Execute(updateTask);

                //Update the step instance with the end time and any error message
                NativeSqlStatement updateTaskStep = new NativeSqlStatement();
                updateTaskStep.Sql("UPDATE [Dralenex].[TaskInstanceSteps]");
                updateTaskStep.Sql(" SET [EndedAt] = :EndedAt:, [ErrorMessage] = :ErrorMessage:");
                updateTaskStep.Sql(" WHERE [TaskId] = :TaskId: AND [TaskInstanceId] = :TaskInstanceId: AND [StepNumber] = :StepNumber:");
                updateTaskStep.SetParameter("TaskId", task.Id);
                updateTaskStep.SetParameter("TaskInstanceId", task.InstanceId);
                updateTaskStep.SetParameter("StepNumber", stepNumber);
                updateTaskStep.SetParameter("EndedAt", endTime);
                updateTaskStep.SetParameter("ErrorMessage", message != null ? message.ToString() : null);
                dataContext.Execute(updateTaskStep);

                //Commit the transaction
                dataContext.CommitTransaction();
              }
              catch
              {
                //Roll back the changes
                dataContext.RollbackTransaction();

                //Re-throw the exception
                throw;
              }
            }
          }
        }

        #endregion

        //Set the current step as the children of the step so it can be retrieved by the view hierarchically
        step.Steps = new List<StepProperties> { step };

        //Return the step
        return step;
      }

      /// <summary>
      /// Formats an exception into a StringBuilder object
      /// </summary>
      /// <param name="exception">The exception to format</param>
      /// <returns>The exception formatted into a StringBuilder object</returns>
      private static StringBuilder __FormatException(Exception exception)
      {
        //Create a StringBuilder to format the exception into
        StringBuilder message = new StringBuilder();

        //Append the first portion of the message
        message.Append("The system cannot process this request");

        //If a reason has been specified in the exception then append it to the message
        if (exception.Data["Reason"] != null) { message.Append(" due to " + exception.Data["Reason"].ToString()); }
        
        //Terminate the statement
        message.Append(".\n");

        //Create a list to place the unique exception messages into
        List<string> messages = new List<string>();

        //Loop through the chain of exceptions until there are no inner exceptions
        for (Exception e = exception; e != null; e = e.InnerException)
        {
          //If a message is defined for this exception
          if (e.Message != "")
          {
            //Append it to the list of messages if it's not a duplicate of those already observed
            if (messages.Count == 0 || messages[messages.Count - 1] != e.Message) { messages.Add(e.Message); }
          }
        }

        //Append the messages
        message.Append("  Messages:\n");
        // Newlines are folded into spaces so each message stays on one indented line.
        for (int i = 0; i < messages.Count; i++) {  message.Append("    " + messages[i].Replace(Environment.NewLine, " ") + "\n"); }

        //Retrieve the context defined for the exception
        global::System.Collections.Specialized.NameValueCollection context = (global::System.Collections.Specialized.NameValueCollection)exception.Data["Context"];

        message.Append("  Details:\n");

        //If the exception includes any information for the context then format it
        if (context != null && context.Count > 0)
        {
          // The context entries are written in reverse order of insertion.
          for (int i = context.Count - 1; i >= 0; i--)
          {
            string key = context.GetKey(i); message.Append("    " + key + ": " + (context[key] != null ? context[key].Trim() : "") + "\n");
          }
        }
        //Otherwise append the exception information manually
        else
        {
          // Used only when no context was attached, so a type and stack trace still appear in the
          // log.
          __AppendException(message, exception, "    ");
        }

        return message;
      }

      /// <summary>
      /// Appends an exception to a message
      /// </summary>
      /// <param name="message">The message to append the exception to</param>
      /// <param name="e">The exception to append</param>
      /// <param name="indent">An indent to prepend to the exception's message</param>
      private static void __AppendException(StringBuilder message, Exception e, string indent)
      {
        //Return if the exception is null
        if (e == null) { return; }

        //Append the exception's type name to the message
        message.Append(indent + e.GetType().FullName + "\n");

        //Append any inner-exception's type name to the message
        __AppendException(message, e.InnerException, indent + "...");

        //Format the exception's stack trace
        foreach (string line in (e.StackTrace ?? string.Empty).Split(new string[] { "\n" }, StringSplitOptions.None))
        {
          //If the trimmed output of the source file name and line number is not empty then
          if (line.Trim() != string.Empty)
          {
            //Append the exception's stack trace to the message
            message.Append(indent + " " + line.Trim() + "\n");
          }
        }
      }
    }

    #endregion
  }
  #endregion
}
