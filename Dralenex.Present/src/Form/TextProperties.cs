/*
 * Renders the inner text of a Present.Form/Text tag as a span inside a present-text div, unless
 * the element is shown in a toolbar.
 */
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	[Template( "Present.Form/Text" )]
	public class TextProperties : ElementProperties
	{
		[TemplateInnerText]
		public string Value;

		public sealed class Interpreter : TemplateInterpreter<TextProperties>
		{
			public override TextProperties Execute( Template template, TextProperties text, ITemplateContext context )
			{
				HtmlWriter html = (HtmlWriter) context[ "$HtmlWriter" ];

				// Null, empty or whitespace-only text writes nothing, so no empty div appears.
				if( !text.Toolbar && !string.IsNullOrWhiteSpace( text.Value ) )
				{
					html.DivBeg( "class=present-text" );
					html.Span( new HtmlInnerText( text.Value ) );
					html.DivEnd();
				}

				return text;
			}
		}
	}
}
