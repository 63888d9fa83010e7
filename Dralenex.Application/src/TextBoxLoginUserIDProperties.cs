/*
 * Login user-id box whose identifier is always set to __LoginUserId before base initialization;
 * markup may not supply Identifier, since Initialize would overwrite it.
 */
using Dralenex.Present;
using Dralenex.Present.Form;
using Dralenex.System;

namespace Dralenex.Application
{
    [ProhibitedTemplateAttributes("Identifier")]
    [Template("Present.Form/TextBox.LoginUserID", InterpreterType = typeof(TextBoxProperties.Interpreter))]
    public class TextBoxLoginUserIDProperties : TextBoxProperties
    {
        public override void Initialize(Template template, ITemplateContext context)
        {
            Identifier = "__LoginUserId";
            base.Initialize(template, context);
        }
    }
}
