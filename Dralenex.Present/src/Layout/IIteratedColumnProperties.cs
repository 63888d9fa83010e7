using Dralenex.System;

namespace Dralenex.Present.Layout
{
	/// <summary>
	/// Marks the templates that write a layout column; Present.Layout/Columns repeats them.
	/// </summary>
	public interface IIteratedColumnProperties : IIteratedProperties
	{
	}
}
