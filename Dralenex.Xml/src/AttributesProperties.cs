/*
 * Groups attribute templates for IteratorInterpreter; as an IIteratedAttributeProperties it is
 * itself accepted wherever a single attribute is.
 */
using Dralenex.System;

namespace Dralenex.Xml
{
	[TemplateChildren(typeof(IIteratedAttributeProperties))]
	[Template("Xml/Attributes", InterpreterType = typeof(IteratorInterpreter))]
	public class AttributesProperties : IteratorProperties, IIteratedAttributeProperties
	{
		public AttributesProperties()
		{
		}
	}
}
