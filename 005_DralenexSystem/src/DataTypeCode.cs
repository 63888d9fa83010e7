using System;

namespace Dralenex.System
{
	public enum DataTypeCode : byte
	{
		Other = 0,
		String = 1,
		Number = 2,
		Boolean = 3,
		Date = 4
	}
}
