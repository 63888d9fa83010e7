/*
 * Underline styles as byte codes; the accounting variants use distinct higher codes.
 */
using System;

namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
	public enum FontUnderline : byte
	{
		None=0,
		Single=1,
		Double=2,
		SingleAccounting=0x21,
		DoubleAccounting=0x22
	}
}
