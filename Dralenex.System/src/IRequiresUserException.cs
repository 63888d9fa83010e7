namespace Dralenex.System
{
	public interface IRequiresUserException
	{
		UserException UserException
		{
			set;
		}
	}
}
