namespace Dralenex.System
{
	public interface IRequiresHttpHandler
	{
		HttpHandler HttpHandler
		{
			set;
		}
	}
}
