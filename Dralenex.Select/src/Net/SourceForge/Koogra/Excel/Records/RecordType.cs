/*
 * Maps record names to the ushort type codes that identify each record kind in the binary workbook
 * stream.
 */
using System;

namespace Net.SourceForge.Koogra.Excel.Records
{
	public enum RecordType : ushort
	{
		Bof = 0x809,
		Boundsheet = 0x85,
		Index = 0x20B,
		DbCell = 0xD7,
		Row = 0x208,
		Continue = 0x3C,
		Xf = 0xE0,
		Eof = 0x0A,
		Rk = 0x27E,
		MulRk = 0xBD,
		MulBlank = 0xBE,
		Number = 0x203,
		Hyperlink = 0x1B8,
		Array = 0x221,
		ShrFmla = 0xBC,
		Blank = 0x201,
		BoolErr = 0x205,
		Formula = 0x06,
		Label = 0x204,
		LabelSst = 0xFD,
		Sst = 0xFC,
		String = 0x207,
		Table = 0x36,
		Font = 0x31,
		Format = 0x041E,
		Palette = 0x92
	}
}
