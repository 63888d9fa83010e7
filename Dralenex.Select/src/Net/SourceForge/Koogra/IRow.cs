/*
 * A row reports whether it is empty and returns cells by unsigned index.
 */
namespace Net.SourceForge.Koogra
{
	public interface IRow
	{
		bool IsEmpty();
		ICell GetCell(uint index);
	}
}
