using Dralenex.System;

namespace Dralenex.Xml
{
	/// <summary>
	/// Marks the templates that write an xml node; Xml/Elements repeats them.
	/// </summary>
	public interface IIteratedElementProperties : IIteratedProperties
	{
	}
}
