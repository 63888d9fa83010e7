/*
 * A named sheet with its rows and its first and last row and column bounds.
 */
namespace Net.SourceForge.Koogra
{
	public interface IWorksheet
	{
		string Name { get; }
		IRows Rows { get; }
		uint FirstRow { get; }
		uint LastRow { get; }
		uint FirstCol { get; }
		uint LastCol { get; }
	}
}
