/*
 * Marker attribute that carries no data and applies only to methods.
 */
using System;

namespace Dralenex.System
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class NondeterministicAttribute : Attribute
	{
		public NondeterministicAttribute()
		{
		}
	}
}
