/*
 * Runs a multi-step wizard across requests, with each click ending in a redirect. The interpreter
 * first restores the wizard state: the current step, a stack of previous steps, the exit URL and
 * the carried values. It takes this from a DialogContext in the query string or form, or else from
 * plain __Step, __PreviousSteps and __ExitUrl values. It then either renders a generated
 * completion form or walks the step children twice. The first walk uses data-only interpreters to
 * list the steps and collect the field identifiers of each step. The second walk renders the
 * current step. Buttons turns clicks into calls to Goto, which packs the state into the URL and
 * throws HttpRedirectException. Context writes the same state as hidden inputs for form posts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Dralenex.Present.Dialog;
using Dralenex.Present.Form;
using Dralenex.Present.Util;
using Dralenex.System;
using Dralenex.Xml;
using ElementProperties = Dralenex.Present.Form.ElementProperties;

namespace Dralenex.Present
{
    [Template("Present/Dialog")]
    [TemplateChildren(typeof(StepProperties), typeof(ContextProperties))]
    public class DialogProperties : PresentElementProperties
    {
        /// <summary>
        /// Names of the hidden inputs, and of the script variables, that carry the current step,
        /// the previous-step stack and the exit URL between requests.
        /// </summary>
        public const string StepKey = "__Step";
        public const string PreviousStepsKey = "__PreviousSteps";
        public const string ExitUrlKey = "__ExitUrl";

        [RequiredTemplateAttribute]
        public string Title;
        [OptionalTemplateAttribute]
        public string ExitUrl;
        [OptionalTemplateAttribute]
        public bool Restartable;
        [OptionalTemplateAttribute]
        public string FinishStep;
        [OptionalTemplateAttribute]
        public bool? CompleteStep;
        [OptionalTemplateAttribute]
        public string CompleteText;

        /// <summary>
        /// Steps is rebuilt on every request by StepDataTemplateInterpreter, in template order, and
        /// Buttons uses that order for sequential navigation.
        /// </summary>
        public List<StepProperties> Steps;
        public List<ContextProperties> Contexts;
        /// <summary>
        /// Identifiers of controls and contexts on the current step. After the cleanup in Execute,
        /// no identifier appears both here and in InactiveStepIdentifiers.
        /// </summary>
        public HashSet<string> ActiveStepIdentifiers;
        /// <summary>
        /// Identifiers found on every other step. Their values are written back as hidden inputs so
        /// they survive while their step is not shown.
        /// </summary>
        public HashSet<string> InactiveStepIdentifiers;
        /// <summary>
        /// Union of the active and inactive identifiers. Goto passes it to DialogContext.Create.
        /// </summary>
        public HashSet<string> AllStepIdentifiers;

        /// <summary>
        /// Writes the dialog's navigation buttons around the form's own buttons and handles their
        /// clicks. Each button is checked with Clicked before it is written. A handled click
        /// usually ends in Goto or a redirect, both of which throw, so the code after it does not
        /// run. The order is Exit, Previous, then either Next and Finish on ordinary steps or the
        /// form's own next button (or Continue) on the finish step.
        /// </summary>
        public void Buttons(List<ButtonProperties> formButtons, ITemplateContext context, HtmlWriter html, FormProperties form)
        {
            // YUI 2 pages lay the footer out as a table cell that holds a table, one column per
            // form button. Other versions use a single div.
            if (html.YuiVersion == 2)
            {
                html.TableCellBeg("class=form-footer; colspan=2");
                html.DivBeg("class=form-footer");
                html.TableBeg("cols=?", formButtons.Count);
            }
            else
            {
                html.DivBeg("class=?", ("present-form-footer " + HttpRequestStatic.IFrame).Trim());
            }

            var stepName = (string)context["$Step", true];
            // Looks up the current step by case-insensitive name. Its index is the base for
            // sequential Next navigation.
            var stepIndex = Steps.FindIndex(s => s.Name.Equals(stepName, StringComparison.OrdinalIgnoreCase));
            var previousSteps = (Stack<string>)context["$PreviousSteps", true];
            // On the step named by FinishStep, the Next and Finish buttons are replaced by the
            // form's own next button or a Continue button.
            var finish = string.Equals(stepName, FinishStep, StringComparison.OrdinalIgnoreCase);
            var step = Steps[stepIndex];

            ButtonProperties formNextButton = null;

            // The step's NextButton attribute names one of the form's buttons. That button's Click
            // action runs as a side effect whenever the dialog advances.
            var formNextButtonIdentifier = (string)context["$NextButton", true];
            var nextSteps = (List<Dialog.Step.NextStepProperties>)context["$NextSteps", true];

            if (!String.IsNullOrWhiteSpace(formNextButtonIdentifier))
            {
                formNextButton = formButtons.Find(b => b.Identifier.ToString().Equals(formNextButtonIdentifier, StringComparison.OrdinalIgnoreCase));
            }

            var exitButton = new ButtonProperties
            {
                Identifier = "__Exit",
                Label = "Exit",
                ImageUrl = Root.AppendPath("/images/icons/cancel.png")
            };
            // Exit always leaves the wizard by redirecting to ExitUrl, and no state is saved.
            if (exitButton.Clicked(context, html)) throw new HttpRedirectException(ExitUrl);
            exitButton.WriteButton(context, html, form);

            var previousButton = new ButtonProperties
            {
                Identifier = "__Previous",
                Label = "Previous",
                ImageUrl = Root.AppendPath("/images/icons/resultset_previous.png"),
                DisabledImageUrl = Root.AppendPath("/images/icons/disabled/resultset_previous.png"),
                Disabled = previousSteps.Count == 0
            };
            // Popping the stack returns to the step shown before this one. A popped name that
            // matches no step is dropped, and the page renders again without navigating.
            if (previousButton.Clicked(context, html))
            {
                var previousStepName = previousSteps.Pop();

                if (!String.IsNullOrWhiteSpace(previousStepName) && Steps.FindIndex(s => s.Name.Equals(previousStepName, StringComparison.OrdinalIgnoreCase)) != -1)
                {
                    // The reset identifiers of the step being left, not the step being entered,
                    // are passed to Goto.
                    Goto(context, step.ResetIdentifiers, previousStepName, previousSteps);
                }
            }
            previousButton.WriteButton(context, html, form);

            if (!finish)
            {
                // A step without NextStep children gets one default "__Next" button. It is added
                // to the list stored in "$NextSteps", so it stays there for the rest of this
                // request.
                if (nextSteps.Count == 0)
                {
                    nextSteps.Add(new Dialog.Step.NextStepProperties
                    {
                        Identifier = "__Next",
                        Label = "Next",
                        Default = true
                    });
                }

                foreach (var nextStep in nextSteps)
                {
                    var nextButton = new ButtonProperties
                    {
                        Identifier = nextStep.Identifier,
                        Label = nextStep.Label,
                        ImageUrl = Root.AppendPath("/images/icons/resultset_next.png"),
                        Default = nextStep.Default
                    };

                    if (nextButton.Clicked(context, html))
                    {
                        // Validate set to false lets this button advance past an invalid form.
                        // When Validate is null or true, the form must be valid first.
                        if (form.Valid || nextStep.Validate == false)
                        {
                            if (formNextButton != null)
                            {
                                // A redirect thrown by the form's own button is swallowed so that
                                // the dialog's Goto below decides where the browser goes.
                                try
                                {
                                    formNextButton.Click(context, form);
                                }
                                catch(HttpRedirectException)
                                {
                                }
                            }

                            // An explicit target step is used only if it exists. If it does not,
                            // nothing is pushed and the current step renders again.
                            if (!String.IsNullOrWhiteSpace(nextStep.Step))
                            {
                                if (Steps.FindIndex(s => s.Name.Equals(nextStep.Step, StringComparison.OrdinalIgnoreCase)) != -1)
                                {
                                    previousSteps.Push(stepName);
                                    Goto(context, step.ResetIdentifiers, nextStep.Step, previousSteps);
                                }
                            }
                            else
                            {
                                // Without a target, the dialog moves to the next step in template
                                // order. For example, with steps A, B and C, Next on C gives index
                                // 3, which equals Count. The dialog then goes to FinishStep, or to
                                // "__Complete" when FinishStep is null.
                                previousSteps.Push(stepName);
                                stepIndex++;

                                if (stepIndex < Steps.Count)
                                {
                                    Goto(context, step.ResetIdentifiers, Steps[stepIndex].Name, previousSteps);
                                }
                                else
                                {
                                    Goto(context, step.ResetIdentifiers, FinishStep ?? "__Complete", previousSteps);
                                }
                            }
                        }
                        else
                        {
                            form.ShowErrors = true;
                        }
                    }

                    nextButton.WriteButton(context, html, form);
                }

                var finishButton = new ButtonProperties
                {
                    Identifier = "__Finish",
                    Label = "Finish",
                    ImageUrl = Root.AppendPath("/images/icons/resultset_last.png"),
                    DisabledImageUrl = Root.AppendPath("/images/icons/disabled/resultset_last.png"),
                    Disabled = !(Steps[stepIndex].FinishEnabled ?? true)
                };
                // Finish skips any remaining steps and jumps straight to FinishStep or
                // "__Complete". The current step is still pushed, so Previous can return to it.
                if (finishButton.Clicked(context, html))
                {
                    if (form.Valid)
                    {
                        if (formNextButton != null)
                        {
                            try
                            {
                                formNextButton.Click(context, form);
                            }
                            catch (HttpRedirectException)
                            {
                            }
                        }

                        previousSteps.Push(stepName);
                        Goto(context, step.ResetIdentifiers, FinishStep ?? "__Complete", previousSteps);
                    }
                    else
                    {
                        form.ShowErrors = true;
                    }
                }
                finishButton.WriteButton(context, html, form);
            }
            else if (formNextButton != null)
            {
                if (formNextButton.Clicked(context, html))
                {
                    if (form.Valid)
                    {
                        formNextButton.Click(context, form);

                        // A CompleteStep value of null or true shows the generated completion
                        // page. False skips that page and redirects to ExitUrl.
                        if (CompleteStep ?? true)
                        {
                            Goto(context, step.ResetIdentifiers, "__Complete", previousSteps);
                        }
                        else
                        {
                            throw new HttpRedirectException(ExitUrl);
                        }
                    }
                    else
                    {
                        form.ShowErrors = true;
                    }
                }

                formNextButton.WriteButton(context, html, form);
            }
            else
            {
                // A finish step without a form next button still needs a way forward, so a plain
                // Continue button follows the same CompleteStep rule.
                var continueButton = new ButtonProperties
                {
                    Identifier = "__Continue",
                    Label = "Continue"
                };
                if (continueButton.Clicked(context, html))
                {
                    if (CompleteStep ?? true)
                    {
                        Goto(context, step.ResetIdentifiers, "__Complete", previousSteps);
                    }
                    else
                    {
                        throw new HttpRedirectException(ExitUrl);
                    }
                }
                continueButton.WriteButton(context, html, form);
            }

            if (html.YuiVersion == 2)
            {
                // On YUI 2 the footer cell is closed and each form button identifier is written
                // once as an empty hidden input. Duplicates are removed case-insensitively, so
                // "Save" and "save" produce one input.
                if (formButtons.Count > 0)
                {
                    html.TableEnd();
                    html.DivEnd();
                    html.TableCellEnd();

                    var buttonIdentifiers = new List<string>();
                    foreach (var button in formButtons)
                    {
                        if (buttonIdentifiers.FindIndex(s => s.Equals((string)button.Identifier, StringComparison.OrdinalIgnoreCase)) == -1)
                        {
                            buttonIdentifiers.Add((string)button.Identifier);
                        }
                    }

                    html.TableCellBeg("colspan=2");
                    foreach (var buttonIdentifier in buttonIdentifiers)
                    {
                        html.Input("type=hidden; name=?", buttonIdentifier);
                    }
                    html.TableCellEnd();
                }
            }
            else
            {
                html.DivEnd();
            }
        }

        /// <summary>
        /// Writes the wizard state as hidden inputs so that a form post carries it to the next
        /// request. Execute reads these fields back through __Step, __PreviousSteps and __ExitUrl
        /// when no DialogContext is present. Both layouts write the same inputs, and YUI 2 only
        /// wraps them in a table cell.
        /// </summary>
        public void Context(ITemplateContext context, HtmlWriter html)
        {
            if (html.YuiVersion == 2)
            {
                html.TableCellBeg("colspan=2");
                // Values of fields on steps that are not shown are copied from the script context,
                // so the user's earlier entries come back on the next post.
                foreach (var identifier in InactiveStepIdentifiers)
                {
                    html.Input("type=hidden; name=?; value=?", identifier, HtmlAttributeValue.Create(((IScriptContext)context)[identifier]));
                }
                foreach (var context2 in Contexts)
                {
                    html.Input("type=hidden; name=?; value=?", context2.Identifier, HtmlAttributeValue.Create(context2.Value));
                }
                html.Input("type=hidden; name=?; value=?", DialogProperties.StepKey, HtmlAttributeValue.Create(context["$Step", true]));
                // A Stack enumerates from the top, so it is reversed to bottom-first order. For
                // example, after pushing A and then B, the list is [A, B]. Execute pushes those
                // entries in order and rebuilds the stack with B on top.
                html.Input("type=hidden; name=?; value=?", DialogProperties.PreviousStepsKey, HtmlAttributeValue.Create(new ScriptValue(((Stack<string>)context["$PreviousSteps", true]).Reverse().ToList())));
                html.Input("type=hidden; name=?; value=?", DialogProperties.ExitUrlKey, ExitUrl);
                html.TableCellEnd();
            }
            else
            {
                foreach (var identifier in InactiveStepIdentifiers)
                {
                    html.Input("type=hidden; name=?; value=?", identifier, HtmlAttributeValue.Create(((IScriptContext)context)[identifier]));
                }
                foreach (var context2 in Contexts)
                {
                    html.Input("type=hidden; name=?; value=?", context2.Identifier, HtmlAttributeValue.Create(context2.Value));
                }
                html.Input("type=hidden; name=?; value=?", DialogProperties.StepKey, HtmlAttributeValue.Create(context["$Step", true]));
                html.Input("type=hidden; name=?; value=?", DialogProperties.PreviousStepsKey, HtmlAttributeValue.Create(new ScriptValue(((Stack<string>)context["$PreviousSteps", true]).Reverse().ToList())));
                html.Input("type=hidden; name=?; value=?", DialogProperties.ExitUrlKey, ExitUrl);
            }
        }

        /// <summary>
        /// Treats a URL as local when it is non-blank, holds no backslash, tab or line break, and
        /// does not start with "//". It must also either parse as a relative URI or be an absolute
        /// http or https URI whose host matches the request host, ignoring case.
        /// </summary>
        private static bool IsLocalUrl(string url, Uri requestUrl)
        {
            if (String.IsNullOrWhiteSpace(url)) return false;
            var trimmed = url.Trim();
            if (trimmed.IndexOfAny(new[] { '\\', '\t', '\r', '\n' }) >= 0) return false;
            if (trimmed.StartsWith("//")) return false;

            Uri uri;
            if (Uri.TryCreate(trimmed, UriKind.Relative, out uri)) return true;

            return Uri.TryCreate(trimmed, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && requestUrl != null
                && String.Equals(uri.Host, requestUrl.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends the browser to the given step by redirecting to the current URL. Each non-null
        /// dialog Context value becomes a query parameter, and the packed wizard state goes in
        /// "__DialogContext". This method always ends by throwing HttpRedirectException, so callers
        /// never continue after it.
        /// </summary>
        public void Goto(ITemplateContext context, List<string> resetIdentifiers, string step, Stack<string> previousSteps)
        {
            var url = context.Url;

            foreach (var context2 in Contexts)
            {
                var value = context2.Value;

                if (value != null)
                {
                    // Script values are stored quoted, ScriptValue values as their string form,
                    // and anything else through ToString.
                    if (value is Script)
                    {
                        url.QueryString[(string)context2.Identifier] = (((Script)value).Quote());
                    }
                    else if (value is ScriptValue)
                    {
                        url.QueryString[(string)context2.Identifier] = (((ScriptValue)value).AsString());
                    }
                    else
                    {
                        url.QueryString[(string)context2.Identifier] = value.ToString();
                    }
                }
            }

            url.QueryString["__DialogContext"] = DialogContext.Create(context, AllStepIdentifiers, resetIdentifiers, step, previousSteps, ExitUrl);

            throw new HttpRedirectException(url.ToString());
        }

        public sealed class Interpreter : TemplateInterpreter<DialogProperties>
        {
            /// <summary>
            /// Contexts are evaluated first because Goto and Context read them and the completion
            /// form lists them.
            /// </summary>
            public override DialogProperties Execute(Template template, DialogProperties dialog, ITemplateContext context)
            {
                //  Stuff we know we can do now

                dialog.Contexts = ExecuteChildren<ContextProperties>(template, context).ToList();

                using (var dialogContextScope = context.BeginScope())
                {
                    // Publishing the dialog as "$Dialog" lets StepProperties.Interpreter and the
                    // step data interpreters reach it within this scope.
                    dialogContextScope["$Dialog", true] = dialog;

                    //  We restore the DialogContext from the query string or the form ( if there is one in the request )

                    var restoredDialogContext = DialogContext.Restore(context.HttpContext.Request.QueryString, context.HttpContext.Request.Form);

                    if (restoredDialogContext != null)
                    {
                        //  If there's a DialogContext in the query string, then use it to configure things

                        var restoredExitUrl = restoredDialogContext.ExitUrl;

                        // A restored exit URL replaces the template's ExitUrl only when it is
                        // empty, identical to the template's value, or local by IsLocalUrl.
                        // Otherwise the template's ExitUrl is kept.
                        if (String.IsNullOrEmpty(restoredExitUrl) || String.Equals(restoredExitUrl, dialog.ExitUrl) || IsLocalUrl(restoredExitUrl, context.HttpContext.Request.Url))
                        {
                            dialog.ExitUrl = restoredExitUrl;
                        }

                        // Every value carried in the DialogContext is put back into this scope, so
                        // step fields see their earlier values.
                        foreach (var key in restoredDialogContext.Keys)
                        {
                            dialogContextScope[key] = restoredDialogContext[key];
                        }

                        dialogContextScope["$Step", true] = restoredDialogContext.Step;
                        dialogContextScope["$PreviousSteps", true] = restoredDialogContext.PreviousSteps;
                    }
                    else
                    {
                        //  Otherwise, we create a new DialogContext and start at the first step

                        //  Set the exit URL

                        var exitUrl = ScriptInterpreter.Evaluate((Script)"{__ExitUrl}", context).AsString();

                        if (!String.IsNullOrWhiteSpace(exitUrl) && (String.Equals(exitUrl, dialog.ExitUrl) || IsLocalUrl(exitUrl, context.HttpContext.Request.Url)))
                        {
                            dialog.ExitUrl = exitUrl;
                        }

                        //  Set the step and previous steps

                        dialogContextScope["$Step", true] = ScriptInterpreter.Evaluate((Script)"{__Step}", context).AsString();

                        var previousSteps = new Stack<string>();
                        // The __PreviousSteps list is pushed in order, which reverses the
                        // bottom-first list written by Context back into a stack.
                        if (((IScriptContext)context)[DialogProperties.PreviousStepsKey] != null)
                        {
                            foreach (var previousStep in ScriptInterpreter.Evaluate((Script)"{__PreviousSteps}", context).AsList())
                            {
                                previousSteps.Push(previousStep.AsString());
                            }
                        }
                        dialogContextScope["$PreviousSteps", true] = previousSteps;
                    }

                    //  If the current step is the final step, render the the complete form, otherwise render the current step

                    if (String.Equals((string)context["$Step", true], "__Complete"))
                    {
                        //  Complete the dialog, with a button to exit it

                        var xmlElementFactory = (HttpHtmlWriter)((IScriptContext)context)["$HttpHtmlWriter"];
                        var html = (HtmlWriter)((IScriptContext)context)["$HtmlWriter"];

                        // Continue on the completion page is checked before the form is built and
                        // redirects to the exit URL.
                        var continueButton = new ButtonProperties { Identifier = "__Continue" };
                        if (continueButton.Clicked(context, html)) throw new HttpRedirectException(dialog.ExitUrl);

                        var writer = DynamicInterpreter.StartTemplate();

                        writer.WriteStartElement("Present");
                        writer.WriteStartElement("Form");
                        writer.WriteAttributeString("Title", "Complete");
                        writer.WriteStartElement("Text");
                        writer.WriteValue("You have completed the " + dialog.Title + " dialog.");
                        writer.WriteEndElement();

                        // The form declares each dialog context plus __Step and __ExitUrl, so the
                        // generated form carries them. The exit URL falls back to the DefaultPage
                        // setting when ExitUrl is null.
                        foreach (var contextProperties in dialog.Contexts)
                        {
                            writer.WriteStartElement("Context");
                            writer.WriteAttributeString("Identifier", (string)contextProperties.Identifier);
                            writer.WriteEndElement();
                        }

                        writer.WriteStartElement("Context");
                        writer.WriteAttributeString("Identifier", DialogProperties.StepKey);
                        writer.WriteAttributeString("InitialValue", (string)context["$Step", true]);
                        writer.WriteEndElement();
                        writer.WriteStartElement("Context");
                        writer.WriteAttributeString("Identifier", DialogProperties.ExitUrlKey);
                        writer.WriteAttributeString("InitialValue", dialog.ExitUrl ?? context.Configuration.Settings["DefaultPage"]);
                        writer.WriteEndElement();

                        writer.WriteStartElement("Button");
                        writer.WriteAttributeString("Identifier", "__Continue");
                        writer.WriteAttributeString("Label", "Continue");
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                        writer.WriteEndElement();

                        DynamicInterpreter.EndTemplate((XmlTextWriter)writer);

                        // The generated XML is run as a template named "Test", resolved against
                        // the current resource path with a .xml extension, and its result string
                        // is written through the HttpHtmlWriter.
                        var completeForm = (PresentProperties)DynamicInterpreter.ExecuteTemplate("Test", (XmlTextWriter)writer, context, Path.ChangeExtension(context.ResourcePathAndName, ".xml"));

                        xmlElementFactory.Write(completeForm.ScriptFunctionResult.AsString());
                    }
                    else
                    {
                        //  Get data needed for the current step or default to the first step

                        while (true)
                        {
                            dialog.Steps = new List<StepProperties>();
                            dialog.ActiveStepIdentifiers = new HashSet<string>();
                            dialog.InactiveStepIdentifiers = new HashSet<string>();

                            ExecuteChildren<StepProperties>(template, context, new StepDataTemplateInterpreter());

                            if (dialog.Steps.FindIndex(s => s.Name.Equals((string)context["$Step", true], StringComparison.OrdinalIgnoreCase)) != -1)
                            {
                                break;
                            }
                            else
                            {
                                dialogContextScope["$Step", true] = dialog.Steps[0].Name;
                            }
                        }

                        //  Can't have an identifier active and inactive, active wins

                        dialog.InactiveStepIdentifiers.RemoveWhere(id => dialog.ActiveStepIdentifiers.Contains(id));

                        dialog.AllStepIdentifiers = new HashSet<string>();
                        dialog.AllStepIdentifiers.UnionWith(dialog.ActiveStepIdentifiers);
                        dialog.AllStepIdentifiers.UnionWith(dialog.InactiveStepIdentifiers);

                        //  The result will be the wizard dialog

                        ExecuteChildren<StepProperties>(template, context);
                    }
                }

                return dialog;
            }
        }

        /// <summary>
        /// Data-only pass over one Step element. It registers the step in dialog.Steps and points
        /// "$Identifiers" at the active set for the current step, or at the inactive set for any
        /// other step. It then walks the step's form to collect identifiers without rendering it.
        /// </summary>
        private class StepDataTemplateInterpreter : TemplateInterpreter
        {
            public override TemplateProperties Execute(Template template, ITemplateContext context)
            {
                TemplateProperties stepTemplate = null;
                TemplateContextScope stepContextScope = null;
                var traced = false;

                try
                {
                    // Prepare may leave the properties null, and in that case the step is skipped
                    // and null is returned. The finally block ends any trace and disposes any
                    // scope that Prepare opened, even if a child throws.
                    Prepare(template, context, ref stepTemplate, ref stepContextScope, ref traced);

                    if (stepTemplate != null)
                    {
                        var dialog = (DialogProperties)context["$Dialog", true];
                        var currentStepName = (string)context["$Step", true];

                        dialog.Steps.Add((StepProperties)stepTemplate);

                        //  Assign identifiers for this step

                        using (var identifiersContextScope = context.BeginScope())
                        {
                            if (String.Equals(currentStepName, ((StepProperties)stepTemplate).Name, StringComparison.OrdinalIgnoreCase))
                            {
                                //  These get rendered to the form and don't come back
                                identifiersContextScope["$Identifiers", true] = dialog.ActiveStepIdentifiers;
                            }
                            else
                            {
                                //  These get stored until we complete the dialog
                                identifiersContextScope["$Identifiers", true] = dialog.InactiveStepIdentifiers;
                            }

                            ExecuteChild<FormProperties>(template, context, new StepFormDataTemplateInterpreter());
                        }
                    }

                    return (StepProperties)stepTemplate;
                }
                finally
                {
                    if (traced) EndTrace(template);
                    if (stepContextScope != null) stepContextScope.Dispose();
                }
            }
        }

        /// <summary>
        /// Data-only pass over a step's form. It visits the form's elements and Context children so
        /// that their identifiers land in the current "$Identifiers" set.
        /// </summary>
        private class StepFormDataTemplateInterpreter : TemplateInterpreter
        {
            public override TemplateProperties Execute(Template template, ITemplateContext context)
            {
                TemplateProperties formTemplate = null;
                TemplateContextScope formContextScope = null;
                var traced = false;

                try
                {
                    Prepare(template, context, ref formTemplate, ref formContextScope, ref traced);

                    if (formTemplate != null)
                    {
                        ExecuteChildren<ElementProperties>(template, context, new StepFormElementDataTemplateInterpreter());
                        ExecuteChildren<ContextProperties>(template, context, new StepFormContextDataTemplateInterpreter());
                    }

                    return (FormProperties)formTemplate;
                }
                finally
                {
                    if (traced) EndTrace(template);
                    if (formContextScope != null) formContextScope.Dispose();
                }
            }
        }

        /// <summary>
        /// Visits form elements recursively through nested elements. Only ControlProperties add an
        /// identifier, and because the set is a HashSet, a repeated identifier is stored once.
        /// </summary>
        private class StepFormElementDataTemplateInterpreter : TemplateInterpreter
        {
            public override TemplateProperties Execute(Template template, ITemplateContext context)
            {
                TemplateProperties elementTemplate = null;
                TemplateContextScope elementContextScope = null;
                var traced = false;

                try
                {
                    Prepare(template, context, ref elementTemplate, ref elementContextScope, ref traced);

                    if (elementTemplate != null)
                    {
                        var identifiers = (HashSet<string>)context["$Identifiers", true];

                        //  Some elements don't have an identifier
                        if (elementTemplate is ControlProperties)
                        {
                            identifiers.Add((string)((ControlProperties)elementTemplate).Identifier);
                        }

                        ExecuteChildren<ElementProperties>(template, context, new StepFormElementDataTemplateInterpreter());
                    }

                    return (ElementProperties)elementTemplate;
                }
                finally
                {
                    if (traced) EndTrace(template);
                    if (elementContextScope != null) elementContextScope.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds the identifier of each Context declared in a step's form to the current
        /// "$Identifiers" set.
        /// </summary>
        private class StepFormContextDataTemplateInterpreter : TemplateInterpreter
        {
            public override TemplateProperties Execute(Template template, ITemplateContext context)
            {
                TemplateProperties contextTemplate = null;
                TemplateContextScope contextContextScope = null;
                var traced = false;

                try
                {
                    Prepare(template, context, ref contextTemplate, ref contextContextScope, ref traced);

                    if (contextTemplate != null)
                    {
                        var identifiers = (HashSet<string>)context["$Identifiers", true];

                        identifiers.Add((string)((ContextProperties)contextTemplate).Identifier);
                    }

                    return (ContextProperties)contextTemplate;
                }
                finally
                {
                    if (traced) EndTrace(template);
                    if (contextContextScope != null) contextContextScope.Dispose();
                }
            }
        }
    }
}
