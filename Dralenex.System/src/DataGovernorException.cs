/*
 * Declares an exception type that adds nothing beyond a parameterless constructor.
 */
using System;

namespace Dralenex.System
{
	public class DataGovernorException: Exception
	{
		public DataGovernorException()
		{
		}
	}
}
