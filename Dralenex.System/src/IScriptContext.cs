namespace Dralenex.System
{
	public interface IScriptContext
	{
        object this [string name]
        {
            get;
        }

        object this [ReservedIdentifier reservedIdentifier]
        {
            get;
        }

		Configuration Configuration
		{
			get;
		}

		User User
		{
			get;
		}
	}
}
