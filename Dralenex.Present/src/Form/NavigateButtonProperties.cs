/*
 * A button that redirects when pressed. If its Url closure yields a non-empty string, an
 * HttpRedirectException with that path under Root is thrown; otherwise it renders like a plain
 * button.
 */
using System;
using Dralenex;
using Dralenex.System;
using Dralenex.Present;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	[Template("Present.Form/Button.Navigate")]
	[ProhibitedTemplateAttributes("Value")]
	public class NavigateButtonProperties : ButtonProperties
	{
		[OptionalTemplateAttribute] public ScriptClosure Url;
		
		public override void Click(ITemplateContext context, FormProperties form)
		{
			// Click raises the same redirect as the interpreter for callers that handle presses
			// themselves.
			var url = Url != null ? Url.Evaluate().AsString() : null;
			if (!String.IsNullOrEmpty(url))
				throw new HttpRedirectException(Root.AppendPath(url));
		}
		
		public sealed new class Interpreter: TemplateInterpreter<NavigateButtonProperties>
		{
			public override NavigateButtonProperties Execute(Template template, NavigateButtonProperties button, ITemplateContext context)
			{
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				FormProperties form = (FormProperties) context["$Form"];
				
				bool clicked = false;
				
				if (html.YuiVersion == 2)
				{
					if (context[button.Identifier] != null)
						clicked = true;
				}
				else
				{
					if (context["_"] is Script && ((Script) context["_"]).Quote().Equals(button.Identifier, StringComparison.OrdinalIgnoreCase))
						clicked = true;
				}
				
				// The throw comes before WriteButton, so a redirecting press writes no button
				// markup; the press test matches ButtonProperties.Clicked.
				if (clicked)
				{
					var url = button.Url != null ? button.Url.Evaluate().AsString() : null;
					if (!String.IsNullOrEmpty(url))
						throw new HttpRedirectException(Root.AppendPath(url));
				}
				
				button.WriteButton(context, html, form);

				return button;
			}
		}
	}
}
