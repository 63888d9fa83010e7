/*
 * Text rotation kinds, numbered in declaration order from None at zero.
 */
namespace Net.SourceForge.Koogra.Excel.ValueTypes
{
	public enum RotationType
	{
		None,
		CounterClockwise,
		ClockWise,
		TopToBottom
	}
}
