/*
 * Marks a method, and only a method, with the BuiltInFunction value passed to its constructor.
 */
using System;

namespace Dralenex.System
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class BuiltInAttribute : Attribute
	{
		public readonly BuiltInFunction Function;

		public BuiltInAttribute(BuiltInFunction function)
		{
			this.Function = function;
		}
	}
}
