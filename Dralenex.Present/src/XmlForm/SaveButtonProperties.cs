/*
 * Save button for the XML form. When its interpreter detects that this button submitted the
 * request, it saves the form, and in every case it then renders the button.
 */
using System;
using Ionic.Zip;
using Dralenex.System;
using Dralenex.Present.Menu;
using Dralenex.Present.Util;
using Dralenex.Present.Form;

namespace Dralenex.Present.XmlForm
{
  [Template("Present.XmlForm/Button.Save")]
  [ProhibitedTemplateAttributes("Value")]
  public class SaveButtonProperties : Present.Form.ButtonProperties
  {
    public sealed class Interpreter : TemplateInterpreter<SaveButtonProperties>
    {
      public override SaveButtonProperties Execute(Template template, SaveButtonProperties button, ITemplateContext context)
      {
        var htmlWriter = (HtmlWriter)context["$HtmlWriter"];
        // The form comes from context["$Form"] and must be an XmlFormProperties, otherwise the
        // cast throws.
        var form = (XmlFormProperties)context["$Form"];
        var isSubmitted = false;
        // With YuiVersion 2, a submission shows up as any non-null context entry named after the
        // button's Identifier. Otherwise, context["_"] must be a Script whose Quote() text equals
        // the Identifier, ignoring case.
        if (htmlWriter.YuiVersion == 2)
        {
          if (context[button.Identifier] != null)
          {
            isSubmitted = true;
          }
        }
        else
        {
          if (context["_"] is Script && String.Equals(((Script)context["_"]).Quote(), button.Identifier, StringComparison.OrdinalIgnoreCase)) {
            isSubmitted = true;
          }
        }
        // Saving happens before WriteButton, within the same interpreter pass.
        if (isSubmitted) 
        {
          form.Save(context);
        }
        button.WriteButton(context, htmlWriter, form);
        return button;
      }
    }

    /// <summary>
    /// Click saves as well, and the form passed in must be an XmlFormProperties or the cast throws
    /// InvalidCastException.
    /// </summary>
    public override void Click(ITemplateContext context, FormProperties form)
    {
      ((XmlFormProperties)form).Save(context);
    }
  }
}
