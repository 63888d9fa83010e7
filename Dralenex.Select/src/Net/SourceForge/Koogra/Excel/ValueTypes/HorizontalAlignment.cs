/*
 * Horizontal cell alignment modes, byte-valued in declaration order from General.
 */
namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
	public enum HorizontalAlignment : byte
	{
		General,
		Left,
		Centered,
		Right,
		Filled,
		Justified,
		CenteredAcrossSelection,
		Distributed
	}
}
