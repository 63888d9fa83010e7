/*
 * Renders a form button and detects whether the posted request came from it, with a table layout
 * under YUI 2 and a single button element otherwise. The interpreter takes the shared HtmlWriter
 * and FormProperties from the context under "$HtmlWriter" and "$Form" and passes them to
 * WriteButton. Subclasses reuse the same press test and WriteButton, and override Click to act on
 * a press.
 */
using System;
using Dralenex;
using Dralenex.System;
using Dralenex.Present;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	[Template("Present.Form/Button")]
	public class ButtonProperties : TemplateProperties
	{
		[RequiredTemplateAttribute] public Identifier Identifier;
		[OptionalTemplateAttribute] public string Label;
		[OptionalTemplateAttribute] public Url ImageUrl;
		[OptionalTemplateAttribute] public Url DisabledImageUrl;
		[OptionalTemplateAttribute] public bool Default;
		[OptionalTemplateAttribute] public bool Disabled;
		[OptionalTemplateAttribute] public string Value;
		[OptionalTemplateAttribute] public bool Validate;
		
		[OptionalTemplateAttribute] public decimal Width;
		
		public virtual void Click(ITemplateContext context, FormProperties form)
		{
		}
		
		/// <summary>
		/// Under YUI 2, a press means the context holds any non-null value under Identifier.
		/// Otherwise the context entry "_" must be a Script whose quoted text equals Identifier
		/// ignoring case, so "save" matches "Save".
		/// </summary>
		public bool Clicked(ITemplateContext context, HtmlWriter html)
		{
			bool result = false;
			
			if (html.YuiVersion == 2)
			{
				if (context[Identifier] != null)
					result = true;
			}
			else
			{
				if (context["_"] is Script && ((Script) context["_"]).Quote().Equals(Identifier, StringComparison.OrdinalIgnoreCase))
					result = true;
			}
			
			return result;
		}
		
		public void WriteButton(ITemplateContext context, HtmlWriter html, FormProperties form)
		{
			if (html.YuiVersion == 2)
			{
				string id = html.GetNextId();
				
				html.TableCellBeg("td.class=form-button; td.component=Dralenex.Present.Form.Button");
				html.DivBeg("class=form-button");
				if (Default)
					html.Input("id=?; name=?; value=?; type=submit; class=button", id, Identifier, Label ?? (string) Identifier);
				else
					html.Input("id=?; value=?; type=button; class=button", id, Label ?? (string) Identifier);
				html.DivEnd();
				html.TableCellEnd();

				// A non-default YUI 2 button is a plain button, so its click script does three
				// things: it writes Value (or the Identifier) into the form field named
				// Identifier, submits the form, then empties the field so it is not still set on a
				// later submit.
				if (!Default)
				{
					HtmlEventActions actions = new HtmlEventActions();
					actions.Add(new HtmlEventAction.SetFormValue(form.Id, Identifier, Value ?? (string) Identifier));
					actions.Add(new HtmlEventAction.SubmitForm(form.Id));
					actions.Add(new HtmlEventAction.SetFormValue(form.Id, Identifier, ""));
					html.AddEvent(id, HtmlEventType.Click, actions);
				}
			}
			else
			{
				// Enabled buttons use ImageUrl or the default icon; disabled ones use
				// DisabledImageUrl, then ImageUrl, then the disabled icon.
				Url disabledImageUrl = (!Disabled) ? ImageUrl ?? new Url("/images/icons/bullet_go.png") : DisabledImageUrl ?? ImageUrl ?? new Url("/images/icons/disabled/bullet_go.png");
				// The class is "present-button tab -default" for the default button and, after
				// Trim, "present-button tab" otherwise.
				html.Button(Label ?? (string) Identifier, "button.id=?; button.class=?; button.type=submit; button.data-identifier=?; img.src=?; button.$min-width=?em; button.disabled=?", "present-button-" + html.GetNextId(), ("present-button tab " + (Default ? "-default" : "")).Trim(), Identifier, disabledImageUrl.ToString(), Width, Disabled ? "disabled" : null);
			}
		}
		
		public sealed class Interpreter: TemplateInterpreter<ButtonProperties>
		{
			/// <summary>
			/// Only renders the button; it neither tests for a press nor calls Click.
			/// </summary>
			public override ButtonProperties Execute(Template template, ButtonProperties button, ITemplateContext context)
			{
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				FormProperties form = (FormProperties) context["$Form"];
				
				button.WriteButton(context, html, form);

				return button;
			}
		}
	}
}
