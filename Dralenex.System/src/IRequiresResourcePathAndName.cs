namespace Dralenex.System
{
	public interface IRequiresResourcePathAndName
	{
		string ResourcePathAndName
		{
			set;
		}
	}
}
