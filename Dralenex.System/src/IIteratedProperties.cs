namespace Dralenex.System
{
	/// <summary>
	/// Marks a marker interface whose templates an iterator repeats once per item (see
	/// IteratorInterpreter and QueryTemplateInterpreter).
	/// </summary>
	public interface IIteratedProperties
	{
	}
}
