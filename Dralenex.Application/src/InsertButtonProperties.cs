/*
 * Button template that sends the user to the URL stored in the Dralenex/LoginRedirectUrl cookie,
 * or to the DefaultPage setting when that cookie is missing or empty. Url is prohibited in markup
 * because Initialize always sets it.
 */
using Dralenex.Present;
using Dralenex.Present.Form;
using Dralenex.System;
using System.Web;

namespace Dralenex.Application
{
    [ProhibitedTemplateAttributes("Url")]
    [Template("Present.Form/Button.LoginRedirect", InterpreterType = typeof(NavigateButtonProperties.Interpreter))]
    public class InsertButtonProperties : NavigateButtonProperties
    {
        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);

            HttpCookie cookie = context.HttpContext.Request.Cookies["Dralenex/LoginRedirectUrl"];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                Url = new ScriptClosure((Script)("{'" + cookie.Value.Replace("'", "''") + "'}"), context);
            else
                Url = new ScriptClosure((Script)context.Configuration.Settings["DefaultPage"], context);
        }
    }
}
