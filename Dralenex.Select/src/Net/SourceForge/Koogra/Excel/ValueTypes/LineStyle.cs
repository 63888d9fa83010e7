/*
 * Border line styles stored as a byte and numbered in declaration order, starting with None at
 * zero.
 */
using System;

namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
	public enum LineStyle : byte
	{
		None,
		Thin,
		Medium,
		Dashed,
		Dotted,
		Think,
		Double,
		Hair,
		MediumDashed,
		ThinDashDotted,
		MediumDashDotted,
		ThinDashDotDotted,
		MediumDashDotDotted,
		SlantedMediumDashDotted
	}
}
