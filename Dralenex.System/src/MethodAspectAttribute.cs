using System;

namespace Dralenex.System
{
	/// <summary>
	/// Names the aspect type (e.g. <see cref="DralenexExceptionAttribute"/>) that applies to a method.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class MethodAspectAttribute : Attribute
	{
		public MethodAspectAttribute(Type aspectType)
		{
		}
	}
}
