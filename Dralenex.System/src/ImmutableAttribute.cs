using System;

namespace Dralenex.System
{
	/// <summary>
	/// Marks a class whose instances do not change once they have been created.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ImmutableAttribute : Attribute
	{
	}
}
