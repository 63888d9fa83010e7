/*
 * Font vertical positioning as ushort codes: none, superscript or subscript.
 */
namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
	public enum FontEscape : ushort
	{
		None=0,
		SuperScript=1,
		SubScript=2
	}
}
