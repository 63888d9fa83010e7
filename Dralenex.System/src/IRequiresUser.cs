namespace Dralenex.System
{
	public interface IRequiresUser
	{
		User User
		{
			set;
		}
	}
}
