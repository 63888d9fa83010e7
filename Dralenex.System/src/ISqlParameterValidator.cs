namespace Dralenex.System
{
	public interface ISqlParameterValidator
	{
		void Validate (int parameterSetIndex);
	}
}
