using Dralenex.System;

namespace Dralenex.Present.Layout
{
	/// <summary>
	/// Marks the templates that write a layout row; Present.Layout/Rows repeats them.
	/// </summary>
	public interface IIteratedRowProperties : IIteratedProperties
	{
	}
}
