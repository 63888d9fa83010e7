namespace Dralenex.System
{
	public interface IDataStream
	{
		DataView Load ();
	}
}
