/*
 * Login token box whose identifier is always set to __LoginToken before base initialization;
 * markup may not supply Identifier, since Initialize would overwrite it.
 */
using Dralenex.Present;
using Dralenex.Present.Form;
using Dralenex.System;

namespace Dralenex.Application
{
    [ProhibitedTemplateAttributes("Identifier")]
    [Template("Present.Form/TextBox.LoginToken", InterpreterType = typeof(TextBoxProperties.Interpreter))]
    public class TextBoxLoginTokenProperties : TextBoxProperties
    {
        public override void Initialize(Template template, ITemplateContext context)
        {
            Identifier = "__LoginToken";
            base.Initialize(template, context);
        }
    }
}
