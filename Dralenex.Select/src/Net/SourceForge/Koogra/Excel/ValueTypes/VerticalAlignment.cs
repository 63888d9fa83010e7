/*
 * Vertical cell alignment modes, byte-valued in declaration order from Top.
 */
namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
	public enum VerticalAlignment : byte
	{
		Top,
		Centered,
		Bottom,
		Justified,
		Distributed
	}
}
