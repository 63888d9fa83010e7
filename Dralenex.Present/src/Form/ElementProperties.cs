/*
 * Base for form elements, giving each a Toolbar flag read from the current request.
 */
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	public class ElementProperties : TemplateProperties
	{
		public bool Toolbar
		{
			get
			{
				// Case-insensitive match, so a null IFrame yields false.
				return string.Equals( HttpRequestStatic.IFrame, "toolbar", global::System.StringComparison.OrdinalIgnoreCase );
			}
		}
	}
}
