/*
 * Base button template plus the WriteButton rendering shared by the plain, jump and save
 * interpreters. With YUI version 2 it writes an input in a table cell and, for non-default
 * buttons, client click actions. Otherwise it writes one submit button that carries the identifier
 * as a data attribute.
 */
using System;
using Dralenex.Present.Util;
using Dralenex.System;

namespace Dralenex.Present.MultiPageForm {
  [Template("Present.MultiPageForm/Button")]
  public class ButtonProperties : TemplateProperties {
    [RequiredTemplateAttribute]
    public Identifier Identifier;
    [RequiredTemplateAttribute]
    public string Label;
    [OptionalTemplateAttribute]
    public Url ImageUrl;
    [OptionalTemplateAttribute]
    public bool Default;
    [OptionalTemplateAttribute]
    public string Value;
    [OptionalTemplateAttribute]
    public decimal Width;

    public void WriteButton(ITemplateContext context, HtmlWriter html, FormProperties form) {
      if (html.YuiVersion == 2) {
        string idName = html.GetNextId();
        html.TableCellBeg("td.class=form-button; td.component=Dralenex.Present.Form.Button");
        html.DivBeg("class=form-button");
        // A default button is a real submit named by the identifier, so its posted value makes
        // context[identifier] non-null. Other buttons are plain buttons driven by the click
        // actions below.
        if (Default)
          html.Input("id=?; name=?; value=?; type=submit; class=button", idName, Identifier, Label);
        else
          html.Input("id=?; value=?; type=button; class=button", idName, Label);
        html.DivEnd();
        html.TableCellEnd();

        if (!Default) {
          HtmlEventActions eventActions = new HtmlEventActions();
          // A click sets the identifier's field to Value (or to the identifier), submits the form,
          // then resets the field to empty.
          eventActions.Add(new HtmlEventAction.SetFormValue(form.Id, (string)Identifier, Value ?? (string)Identifier));
          eventActions.Add(new HtmlEventAction.SubmitForm(form.Id));
          eventActions.Add(new HtmlEventAction.SetFormValue(form.Id, (string)Identifier, ""));
          html.AddEvent(idName, HtmlEventType.Click, eventActions);
        }
        return;
      }
        
      // The non-default class trims to "present-button tab"; a missing ImageUrl falls back to the
      // bullet image under the root.
      html.Button(Label, "button.id=?; button.class=?; button.type=submit; button.data-identifier=?; img.src=?; button.$min-width=?em",
        "present-button-" + html.GetNextId(),
        ("present-button tab " + (Default ? "-default" : "")).Trim(),
        Identifier,
        ((object)ImageUrl != null ? ImageUrl.ToString() : Root.AppendPath("/images/bullet_go.png")),
        Width
      );
    }

    public sealed class Interpreter : TemplateInterpreter<ButtonProperties> {
      public override ButtonProperties Execute(Template template, ButtonProperties button, ITemplateContext context) {
        button.WriteButton(context, ((HtmlWriter)context["$HtmlWriter"]), ((FormProperties)context["$Form"]));
        return button;
      }
    }
  }
}
