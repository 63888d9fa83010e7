/*
 * Gives access to rows by their unsigned row index.
 */
namespace Net.SourceForge.Koogra
{
	public interface IRows
	{
		IRow GetRow(uint index);
	}
}
