namespace Dralenex.System
{
	public enum ObjectSize : int
	{
		Small,
		Large,
		VeryLarge
	}
}
