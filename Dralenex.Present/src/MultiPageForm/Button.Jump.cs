/*
 * Renders a jump button and, when that button triggered the current request, first sets the form's
 * JumpPageID to PageID. Under YUI version 2, a non-null context entry named by the identifier
 * counts as the trigger. Otherwise the "_" entry must be a script whose quoted text equals the
 * identifier, ignoring case.
 */
using System;
using Dralenex.Present.Builder;
using Dralenex.Present.Util;
using Dralenex.System;

namespace Dralenex.Present.MultiPageForm {
  /// <summary>
  /// See Form page Button.Jump template documentation.
  /// </summary>
  [Template("Present.Form/Button.Jump")]
  [ProhibitedTemplateAttributes("Value")]
  public class JumpButtonProperties : ButtonProperties {
    [RequiredTemplateAttribute]
    public string PageID;

    public sealed new class Interpreter : TemplateInterpreter<JumpButtonProperties> {
      public override JumpButtonProperties Execute(Template template, JumpButtonProperties button, ITemplateContext context) {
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

        // Only the target page is recorded here; the button is written whether or not it fired.
        if (eventTriggered)
          form.JumpPageID = button.PageID;

        button.WriteButton(context, html, form);

        return button;
      }
    }
  }
}
