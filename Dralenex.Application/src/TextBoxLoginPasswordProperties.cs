/*
 * Login password box: Initialize fixes the identifier to __LoginPassword and turns on password
 * input before base initialization, so markup may not supply Identifier.
 */
using Dralenex.Present;
using Dralenex.Present.Form;
using Dralenex.System;

namespace Dralenex.Application
{
    [Template("Present.Form/TextBox.LoginPassword", InterpreterType = typeof(TextBoxProperties.Interpreter))]
    [ProhibitedTemplateAttributes("Identifier")]
    public class TextBoxLoginPasswordProperties : TextBoxProperties
    {
        public override void Initialize(Template template, ITemplateContext context)
        {
            Identifier = "__LoginPassword";
            Password = true;
            base.Initialize(template, context);
        }
    }
}
