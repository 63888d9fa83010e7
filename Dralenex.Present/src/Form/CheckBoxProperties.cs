/*
 * Renders a checkbox form input in one of two layouts. WriteInput writes a single checkbox in a
 * div, checked when the current Value converts to true. The nested Interpreter builds an older
 * table layout itself when the writer's YuiVersion is 2: a margin, a component cell carrying the
 * initial value as JSON, then the checkbox and its label. For any other version it hands the work
 * to the inherited Write. In both layouts a checked box submits "Y" under the input's Identifier.
 */
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
  /// <exclude />
  [Template("Present.Form/CheckBox")]
  public class CheckBoxProperties : InputProperties
  {
    public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, bool hiddenValue)
    {
      html.DivBeg("class=-checkbox -option");
      // Only a value that converts to true passes "checked"; anything else passes null for that
      // attribute.
      html.Input("id=?; name=?; type=checkbox; class=-checkbox tab; value=Y; checked=?", id, Identifier, new ScriptValue(Value).AsBool() == true ? "checked" : null);
      html.DivEnd();
    }

    /// <exclude />
    public sealed class Interpreter : TemplateInterpreter<CheckBoxProperties>
    {
      public override CheckBoxProperties Execute(Template template, CheckBoxProperties checkBox, ITemplateContext context)
      {
        // The writer is shared through the context under "$HtmlWriter", so an earlier step must
        // have placed it there.
        var html = (HtmlWriter)context["$HtmlWriter"];
        if (html.YuiVersion == 2)
        {
          var form = (FormProperties)context["$Form"];

          // The id is taken once and reused for both the input and the label's "for", which ties
          // the label to the checkbox.
          var checkBoxId = html.GetNextId();

          checkBox.WriteMargin(html, "form-input");
          var componentData = new Dictionary<string, object>();
          // A missing initial value becomes an empty string, so the JSON always carries an
          // "initialValue" key.
          componentData["initialValue"] = checkBox.InitialValue ?? "";
          html.TableCellBeg("td.class=form-input; td.component=Dralenex.Present.Form.CheckBox; td.#comment=?", Json.ToJson(componentData));
          html.TableBeg("class=form-input; cols=1; table.$margin-left=?em", checkBox.Indent);

          // A value already in the context under the identifier wins, then InitialValue, else
          // null; for example, context "Y" with InitialValue "N" gives "Y", and null leaves the
          // box unchecked.
          var value = (object)null;
          if (context[(string)checkBox.Identifier] != null)
          {
            value = context[(string)checkBox.Identifier];
          }
          else if (checkBox.InitialValue != null)
          {
            value = checkBox.InitialValue;
          }

          html.TableCellBeg("td.class=form-control");
          html.DivBeg("class=form-control");
          html.TableBeg("cols=2");
          html.Input("id=?; name=?; type=checkbox; class=checkbox; checked=?; value=Y", checkBoxId, checkBox.Identifier, new ScriptValue(value).AsBool() == true ? "checked" : null);
          html.DivBeg("class=form-option-label");
          // A null Label writes an empty label rather than failing.
          html.Label((HtmlInnerText)(checkBox.Label != null ? checkBox.Label.ToString() : ""), "class=form-option-label; for=?", checkBoxId);
          html.DivEnd();
          html.TableEnd();
          html.DivEnd();
          html.TableCellEnd();

          html.TableEnd();
          html.TableCellEnd();
        }
        else
        {
          // Other versions use the shared Write with class "-checkbox", no help and both flags
          // false.
          checkBox.Write(context, html, "-checkbox", (HelpProperties)null, false, false);
        }

        return checkBox;
      }
    }
  }
}
