/*
 * Font family classes stored as a byte, with None at zero.
 */
namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
	public enum FontFamily : byte
	{
		None=0,
		Roman=1,
		Swiss=2,
		Modern=3,
		Script=4,
		Decorative=5
	}
}
