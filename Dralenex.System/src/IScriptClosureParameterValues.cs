namespace Dralenex.System
{
	public interface IScriptClosureParameterValues
	{
		object this [int index]
		{
			get;
		}
	}
}
