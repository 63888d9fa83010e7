/*
 * Form buttons whose rendering depends on a synchronizing form's state. The shared Interpreter
 * works out whether the context marks this button as present, records its action on a
 * SynchronizeFormProperties form, and writes the button only when its action suits whether the
 * form's key is null. The Insert, Update and Delete subclasses use that interpreter and fix
 * Identifier and Value in Initialize. Cancel has its own interpreter, which throws an HTTP
 * redirect to the form's RedirectUrl instead of recording an action.
 */
using System;

using Dralenex;
using Dralenex.System;

using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
    [Template("Present.Form/SynchronizeButton")]
    public class SynchronizeButtonProperties : ButtonProperties
    {
        public new sealed class Interpreter : TemplateInterpreter<SynchronizeButtonProperties>
        {
            public override SynchronizeButtonProperties Execute(Template template, SynchronizeButtonProperties button, ITemplateContext context)
            {
                HtmlWriter html = (HtmlWriter)context["$HtmlWriter"];
                FormProperties form = (FormProperties)context["$Form"];

                // defined becomes true under YUI 2 when the context holds a value under the
                // button's Identifier, and otherwise when the '_' entry is a Script whose Quote()
                // equals the Identifier, ignoring case.
                bool defined = false;

                if (html.YuiVersion == 2)
                {
                    if (context[button.Identifier] != null) defined = true;
                }
                else
                {
                    if (context["_"] is Script && String.Equals(((Script)context["_"]).Quote(), button.Identifier, StringComparison.OrdinalIgnoreCase)) defined = true;
                }

                if (form is SynchronizeFormProperties)
                {
                    // Action, when given, takes precedence over Identifier as the name stored on
                    // the form.
                    if (defined)
                        ((SynchronizeFormProperties)form).Action = button.Action ?? button.Identifier;

                    String action = button.Action ?? button.Identifier;
                    // Each test is a case-insensitive substring search, so an action containing
                    // both Insert and Update matches both.
                    Boolean insert = action.IndexOf("Insert", StringComparison.OrdinalIgnoreCase) != -1;
                    Boolean update = action.IndexOf("Update", StringComparison.OrdinalIgnoreCase) != -1;
                    Boolean delete = action.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) != -1;
                    // The context must hold a Boolean under $NullKey; the unboxing cast fails
                    // otherwise.
                    Boolean nullKey = (Boolean)context["$NullKey"];

                    // Insert actions show only with a null key, and Update or Delete only with a
                    // non-null one. Insert with nullKey true is written, Update with nullKey true
                    // is not, and an action naming none of the three is never written on a
                    // synchronize form.
                    if ((insert && nullKey == true) || ((update || delete) && nullKey == false))
                        button.WriteButton(context, html, form);
                }
                else
                {
                    // Any other form type gets the button written unconditionally.
                    button.WriteButton(context, html, form);
                }

                return button;
            }
        }

        [OptionalTemplateAttribute]
        public string Action;

        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);
        }
    }

    [Template("Present.Form/SynchronizeButton.Insert", InterpreterType = typeof(SynchronizeButtonProperties.Interpreter))]
    [OptionalTemplateAttributes("Label")]
    [ProhibitedTemplateAttributes("Identifier", "Value", "Default")]
    public class InsertButtonProperties : SynchronizeButtonProperties
    {
        /// <summary>
        /// Identifier, Value and Default are prohibited as template attributes and set here
        /// instead; only Label may come from the template, and it defaults to Create.
        /// </summary>
        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);

            this.Identifier = "Insert";

            if (this.Label == null) this.Label = "Create";
            this.Value = "Insert";

            this.Default = true;
        }
    }

    [Template("Present.Form/SynchronizeButton.Update", InterpreterType = typeof(SynchronizeButtonProperties.Interpreter))]
    [OptionalTemplateAttributes("Label")]
    [ProhibitedTemplateAttributes("Identifier", "Value", "Default")]
    public class UpdateButtonProperties : SynchronizeButtonProperties
    {
        /// <summary>
        /// Follows the Insert pattern, using Update for Identifier, Value and the default Label.
        /// </summary>
        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);

            this.Identifier = "Update";

            if (this.Label == null) this.Label = "Update";
            this.Value = "Update";

            this.Default = true;
        }
    }

    [Template("Present.Form/SynchronizeButton.Delete", InterpreterType = typeof(SynchronizeButtonProperties.Interpreter))]
    [OptionalTemplateAttributes("Label")]
    [ProhibitedTemplateAttributes("Identifier", "Value")]
    public class DeleteButtonProperties : SynchronizeButtonProperties
    {
        /// <summary>
        /// Default is neither prohibited nor set here, so it keeps whatever value the template or
        /// base initialization gives it.
        /// </summary>
        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);

            this.Identifier = "Delete";

            if (this.Label == null) this.Label = "Delete";
            this.Value = "Delete";
        }
    }

    [Template("Present.Form/SynchronizeButton.Cancel")]
    [OptionalTemplateAttributes("Label")]
    [ProhibitedTemplateAttributes("Identifier", "Value", "Action")]
    public class CancelButtonProperties : SynchronizeButtonProperties
    {
        public new sealed class Interpreter : TemplateInterpreter<CancelButtonProperties>
        {
            public override CancelButtonProperties Execute(Template template, CancelButtonProperties button, ITemplateContext context)
            {
                HtmlWriter html = (HtmlWriter)context["$HtmlWriter"];
                FormProperties form = (FormProperties)context["$Form"];
                
                bool defined = false;

                if (html.YuiVersion == 2)
                {
                    if (context[button.Identifier] != null) defined = true;
                }
                else
                {
                    if (context["_"] is Script && String.Equals(((Script)context["_"]).Quote(), button.Identifier, StringComparison.OrdinalIgnoreCase)) defined = true;
                }

                if (form is SynchronizeFormProperties)
                {
                    // When defined is set and the form has a RedirectUrl, the thrown
                    // HttpRedirectException propagates before WriteButton is reached.
                    if (defined && ((SynchronizeFormProperties)form).RedirectUrl != null)
                        throw new HttpRedirectException(Root.AppendPath(((SynchronizeFormProperties)form).RedirectUrl));
                }

                button.WriteButton(context, html, form);

                return button;
            }
        }

        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);

            this.Identifier = "Cancel";

            if (this.Label == null) this.Label = "Cancel";            
            this.Value = "Cancel";
        }

        /// <summary>
        /// Performs the same redirect as the interpreter but does not check defined; when there is
        /// no RedirectUrl or the form is not a synchronize form, it does nothing.
        /// </summary>
        public override void Click(ITemplateContext context, FormProperties form)
        {
            if (form is SynchronizeFormProperties && ((SynchronizeFormProperties)form).RedirectUrl != null)
                throw new HttpRedirectException(Root.AppendPath(((SynchronizeFormProperties)form).RedirectUrl));
        }
    }
}
