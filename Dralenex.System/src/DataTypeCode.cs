using System;

namespace Dralenex.System
{
	public enum DataTypeCode : byte
	{
		Other = 0,
		String = 1,
		Number = 2,
		Boolean = 3,
		Date = 4,
		// Another name callers use for the same code (DataType maps decimal to Number).
		Decimal = Number,
		// Label types that the layout writer puts out by name, so each keeps a value of its own.
		DateTime = 5,
		Float64 = 6,
		Type = 7
	}
}
