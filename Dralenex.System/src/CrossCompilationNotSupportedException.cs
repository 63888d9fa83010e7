/*
 * Exception type with no message or data of its own.
 */
using System;

namespace Dralenex.System
{
	public class CrossCompilationNotSupportedException : Exception
	{
		public CrossCompilationNotSupportedException()
		{
		}
	}
}
