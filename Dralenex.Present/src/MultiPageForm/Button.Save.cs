/*
 * Renders a save button and, when that button triggered the request (detected as for the jump
 * button), writes the form's XML data to the form's path and file name. If NavigateUrl then
 * evaluates to a non-empty string, it is appended to the root and thrown as an
 * HttpRedirectException, so the button is not written.
 */
using System;
using System.IO;
using Dralenex.Present.Util;
using Dralenex.System;

namespace Dralenex.Present.MultiPageForm {
  /// <summary>
  /// See Form page Button.Save template documentation.
  /// </summary>
  [Template("Present.MultiPageForm/Button.Save")]
  [ProhibitedTemplateAttributes("Value")]
  public class SaveButtonProperties : ButtonProperties {
    [OptionalTemplateAttribute]
    public Script NavigateUrl;

    public sealed new class Interpreter : TemplateInterpreter<SaveButtonProperties> {
      public override SaveButtonProperties Execute(Template template, SaveButtonProperties button, ITemplateContext context) {
        HtmlWriter html = ((HtmlWriter)context["$HtmlWriter"]);
        MultiPageFormProperties form = ((MultiPageFormProperties)context["$Form"]);
        
        bool eventTriggered = false;
        if (html.YuiVersion == 2) {
          if (context[(string)button.Identifier] != null)
            eventTriggered = true;
        }
        else {
          if (context["_"] is Script && string.Equals(((Script)context["_"]).Quote(), (string)button.Identifier, StringComparison.OrdinalIgnoreCase))
            eventTriggered = true;
        }

        if (eventTriggered) {
          // Saving comes first, so a failed save throws before any redirect is attempted.
          form.XmlData.Save(Path.Combine(form.Path, form.FileName));

          if ((object)button.NavigateUrl != null) {
            string navigateUrl = ScriptInterpreter.Evaluate(button.NavigateUrl, context).AsString();
            // An empty or null result skips the redirect, and the button renders normally.
            if (!string.IsNullOrEmpty(navigateUrl))
              throw new HttpRedirectException(Root.AppendPath(navigateUrl));
          }
        }

        button.WriteButton(context, html, form);

        return button;
      }
    }
  }
}
