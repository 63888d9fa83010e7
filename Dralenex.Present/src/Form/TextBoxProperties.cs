/*
 * Renders a text input, password field or multi-line textarea, with an optional value-assist panel
 * and builder button. WriteInput writes the control for the newer layout: one line gives an input
 * plus a mirror span and, when Assist is set, the assist panel; more lines give a textarea. The
 * nested Interpreter runs the help child first. For YuiVersion 2 it writes the table layout itself
 * with label, control, optional builder button and help; otherwise it passes builder and help to
 * the inherited Write. Password forces Scalar to true before base initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
  /// <exclude />
  [Template("Present.Form/TextBox")]
  [TemplateChildren(typeof(BuilderProperties), typeof(HelpProperties))]
  public class TextBoxProperties : InputProperties
  {
    /// <exclude />
    [OptionalTemplateAttribute]
    public int? Width;
    /// <exclude />
    [OptionalTemplateAttribute]
    public bool Password;
    /// <exclude />
    [OptionalTemplateAttribute]
    public int Lines = 1;
    /// <exclude />
    [OptionalTemplateAttribute]
    public bool Assist;
    /// <exclude />
    [OptionalTemplateAttribute]
    public Url AssistUrl;
    /// <exclude />
    [OptionalTemplateAttribute]
    public List<string> AssistParameters;
    /// <exclude />
    [OptionalTemplateAttribute]
    public string AssistSearchParameter;

    public override void Initialize(Template template, ITemplateContext context)
    {
      // Scalar is forced to true whatever the template set, and this happens before
      // base.Initialize runs.
      if (Password)
      {
        Scalar = true;
      }
      base.Initialize(template, context);
    }
    public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, bool hiddenValue)
    {
      if (Lines == 1)
      {
        if (!hiddenValue)
        {
          // Width feeds both the em width and the size; for example, Width 20 gives 20em and size
          // 20, while null passes null for both. A password input gets an empty value.
          html.Input("id=?; name=?; type=?; class=-textbox tab; value=?; input.$width=?em; size=?; autocomplete=?; readonly=?", id, Identifier, Password ? "password" : "text", Password ? "" : Value, Width.HasValue ? (HtmlAttributeValue)Width.Value : null, Width.HasValue ? (HtmlAttributeValue)Width.Value : null, AutoComplete ? "on" : "off", ReadOnly ? "readonly" : null);
        }
        else
        {
          // With hiddenValue the visible input has no name and is readonly, so the submitted value
          // comes from the hidden input written next.
          html.Input("id=?; type=?; class=-textbox tab; input.$width=?em; size=?; autocomplete=?; readonly", id, Password ? "password" : "text", Width.HasValue ? (HtmlAttributeValue)Width.Value : null, Width.HasValue ? (HtmlAttributeValue)Width.Value : null, AutoComplete ? "on" : "off");
          html.Input("name=?; class=-value; type=hidden; value=?", Identifier, Password ? "" : Value);
        }
        // The span repeats the value (blank for a password) as text beside the input and takes the
        // next id derived from the input's id.
        html.Span((HtmlInnerText)(Password ? "" : Value ?? ""), "id=?; class=-textbox", html.GetNextId(id));
        if (Assist)
        {
          // This sets the extension on the AssistUrl field itself, and it needs AssistUrl to be
          // set whenever Assist is true.
          AssistUrl.ResourceExtension = "json";
          // The path is placed under Root, the query is sent separately, the parameters are
          // comma-joined, and the search parameter defaults to the identifier.
          html.DivBeg("class=present-control-textbox-assist; data-url-pathandname=?; data-url-query=?; data-parameters=?; data-search-parameter=?",
            Root.AppendPath(AssistUrl.ToString(false, true, false)),
            AssistUrl.ToString(false, false, true),
            AssistParameters != null ? string.Join(",", AssistParameters) : null,
            AssistSearchParameter ?? (string)Identifier);
          // This container is written empty.
          html.DivBeg("class=-items");
          html.DivEnd();
          html.DivBeg("class=-specialcharacters");
          html.TableBeg("cols=8");
          html.Span((HtmlInnerText)"Special Characters:", "class=-specialcharacters-label");
          // Each character cell carries the character in data-character and a hint in its title.
          html.Span((HtmlInnerText)",", "td.class=-specialcharacters-character; td.title=?; td.data-character=,", "Use a comma to separate multiple values.");
          html.Span((HtmlInnerText)"*", "td.class=-specialcharacters-character; td.title=?; td.data-character=*", "Use an asterisk to match any sequence of characters.");
          html.Span((HtmlInnerText)"..", "td.class=-specialcharacters-character; td.title=?; td.data-character=..", "Use two periods to specify a range.");
          html.Span((HtmlInnerText)"!", "td.class=-specialcharacters-character; td.title=?; td.data-character=!", "Use an exclamation point to exclude a value.");
          html.Span((HtmlInnerText)"@", "td.class=-specialcharacters-character; td.title=?; td.data-character=@", "Use an at-sign to specify a dynamic value.");
          html.Span((HtmlInnerText)"`", "td.class=-specialcharacters-character; td.title=?; td.data-character=`", "Use a back-tick to escape a special character.");
          html.Span((HtmlInnerText)"Close", "td.class=-close");
          html.TableEnd();
          html.DivEnd();
          html.DivEnd();
        }
      }
      else
      {
        // The textarea branch ignores hiddenValue, Password and ReadOnly, and uses Lines as its
        // row count.
        html.TextArea((HtmlInnerText)(Value ?? ""), "id=?; name=?; class=-textarea tab; input.$width=?em; size=?; rows=?", id, Identifier, Width.HasValue ? (HtmlAttributeValue)Width.Value : null, Width.HasValue ? (HtmlAttributeValue)Width.Value : null, Lines);
      }
    }

    /// <exclude />
    public sealed class Interpreter : TemplateInterpreter<TextBoxProperties>
    {
      public override TextBoxProperties Execute(Template template, TextBoxProperties textBox, ITemplateContext context)
      {
        var html = (HtmlWriter)context["$HtmlWriter"];
        // Help is executed before the version check so both layouts can use it.
        var helpProperties = ExecuteChild<HelpProperties>(template, context);
        if (html.YuiVersion == 2)
        {
          var builderProperties = ExecuteChild<BuilderProperties>(template, context);
          var form = (FormProperties)context["$Form"];
          // The id is taken before the label is written so the label and the control share it.
          var textBoxId = html.GetNextId();

          textBox.WriteMargin(html, "form-input");
          var componentData = new Dictionary<string, object>();
          componentData["initialValue"] = textBox.InitialValue ?? "";
          html.TableCellBeg("td.class=form-input; td.component=?; td.#comment=?", textBox.Password || textBox.Lines == 1 ? "Dralenex.Present.Form.TextBox" : "Dralenex.Present.Form.TextArea", Json.ToJson(componentData));
          // A builder adds a third column for its button.
          html.TableBeg("class=form-input; cols=?; table.$margin-left=?em", builderProperties == null ? 2 : 3, textBox.Indent);
          textBox.WriteLabel(html, textBoxId);

          var value = (object)null;
          // A context value under the identifier wins, then InitialValue, else null.
          if (context[(string)textBox.Identifier] != null)
          {
            value = context[(string)textBox.Identifier];
          }
          else if (textBox.InitialValue != null)
          {
            value = textBox.InitialValue;
          }

          html.TableCellBeg("td.class=form-control");
          html.DivBeg("class=form-control");
          // The control stays editable unless a required builder is present; a password box is
          // always editable.
          if (builderProperties == null || !builderProperties.Required || textBox.Password)
          {
            // A password box is written as a single-line input even when Lines is more than 1, and
            // here its value is written too.
            if (textBox.Password || textBox.Lines == 1)
            {
              html.Input("id=?; name=?; type=?; class=?; input.$width=?em; value=?; readonly=?", textBoxId, textBox.Identifier, textBox.Password ? "password" : "text", textBox.Password ? "password" : "text", textBox.Width.HasValue ? (HtmlAttributeValue)textBox.Width.Value : null, HtmlAttributeValue.Create(value), textBox.ReadOnly ? "readonly" : null);
            }
            else
            {
              html.TextArea((HtmlInnerText)(value != null ? value.ToString() : ""), "id=?; name=?; class=text; textarea.$width=?em; rows=?", textBoxId, textBox.Identifier, textBox.Width.HasValue ? (HtmlAttributeValue)textBox.Width.Value : null, textBox.Lines);
            }
          }
          else
          {
            // With a required builder the visible control is readonly, empty and unnamed, and the
            // hidden input below carries the name and value.
            if (textBox.Lines == 1)
            {
              html.Input("id=?; type=text; class=text; input.$width=?em; readonly=readonly", textBoxId, textBox.Width.HasValue ? (HtmlAttributeValue)textBox.Width.Value : null);
            }
            else
            {
              html.TextArea((HtmlInnerText)"", "id=?; class=text; textarea.$width=?em; rows=?", textBoxId, textBox.Width.HasValue ? (HtmlAttributeValue)textBox.Width.Value : null, textBox.Lines);
            }
            html.Input("name=?; type=hidden; value=?", textBox.Identifier, HtmlAttributeValue.Create(value));
          }
          html.DivEnd();
          html.TableCellEnd();

          if (builderProperties != null)
          {
            html.TableCellBeg("td.class=form-open-builder-button; td.component=Dralenex.Present.Form.OpenBuilderButton");
            html.DivBeg("class=form-open-builder-button");
            html.Input("value=...; type=button; class=form-open-builder-button; tabindex=-1");
            html.DivEnd();
            html.TableCellEnd();
            // The builder child runs a second time after its button cell, and its result replaces
            // the earlier one.
            builderProperties = ExecuteChild<BuilderProperties>(template, context);
          }
          if (helpProperties != null)
          {
            // The last argument tells WriteHelp whether a builder column is present.
            textBox.WriteHelp(html, helpProperties.Value, builderProperties != null);
          }
          html.TableEnd();
          html.TableCellEnd();
        }
        else
        {
          var builderProperties = ExecuteChild<BuilderProperties>(template, context);
          // The class, and the final two flags passed as single-line and multi-line, follow Lines.
          textBox.Write(context, html, textBox.Lines == 1 ? "-textbox" : "-textarea", builderProperties, helpProperties, textBox.Lines == 1, textBox.Lines != 1);
        }

        return textBox;
      }
    }
  }
}
