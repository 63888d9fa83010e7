/*
 * A cell exposes its raw value and that value rendered as formatted text.
 */
namespace Net.SourceForge.Koogra
{
	public interface ICell
	{
		object Value { get; }
		string GetFormattedValue();
	}
}
