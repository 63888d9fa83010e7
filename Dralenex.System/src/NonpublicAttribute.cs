/*
 * Marker attribute with no data, valid only on methods.
 */
using System;

namespace Dralenex.System
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class NonpublicAttribute : Attribute
	{
		public NonpublicAttribute()
		{
		}
	}
}
