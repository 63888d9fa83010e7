/*
 * Groups element templates for IteratorInterpreter; being an IIteratedElementProperties, it fits
 * wherever a single element, comment or group does.
 */
using Dralenex.System;

namespace Dralenex.Xml
{
	[TemplateChildren(typeof(IIteratedElementProperties))]
	[Template("Xml/Elements", InterpreterType = typeof(IteratorInterpreter))]
	public class ElementsProperties : IteratorProperties, IIteratedElementProperties
	{
		public ElementsProperties()
		{
		}
	}
}
