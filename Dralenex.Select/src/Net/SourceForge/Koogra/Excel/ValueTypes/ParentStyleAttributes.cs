/*
 * Style attribute flags stored in one byte that combine bitwise.
 */
using System;

namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
	[Flags]
	public enum ParentStyleAttributes : byte
	{
		None=0,
		Number=1,
		Font=2,
		Orientation=4,
		Border=8,
		Background=0x10,
		Protection=0x20
	}
}
