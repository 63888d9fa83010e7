using Dralenex.System;

namespace Dralenex.Xml
{
	/// <summary>
	/// Marks the templates that write an xml attribute; Xml/Attributes repeats them.
	/// </summary>
	public interface IIteratedAttributeProperties : IIteratedProperties
	{
	}
}
