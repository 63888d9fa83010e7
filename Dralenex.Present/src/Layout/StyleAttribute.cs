/*
 * Tags a field with the CSS property name that CellProperties.AttributeList emits for it.
 */
using System;

namespace Dralenex.Present.Layout
{
	// -- StyleAttribute -------------------------------------------------------
	[AttributeUsage(AttributeTargets.Field)]
	public class StyleAttribute : Attribute
	{
		public readonly string Name;

		public StyleAttribute(string name)
		{
			Name = name;
		}
	}
}
