namespace Dralenex.System
{
	public interface IImmutableObjectWithInitializer
	{
		ImmutableObjectInitializer CreateInitializer ();
	}
}
