namespace Dralenex.System
{
	public interface ISqlParameterManager : ISqlParameterProvider
	{
		string SetParameter (object value);

		void SetParameter (string name, object value);

		void SetParameter (string name, object value, int parameterSetIndex);
	}
}
