namespace Dralenex.System
{
	public interface IInvalidateColumnData
	{
		void InvalidateColumnData ();
	}
}
