namespace Dralenex.System
{
	public enum ObjectSize : int
	{
		Small,
		Large,
		VeryLarge,
		// LongLivedObjectManager keeps three size classes; a medium object is kept with the large ones.
		Medium = Large
	}
}
