using System.Data;

namespace Dralenex.System
{
    public interface ISqlParameterProvider
    {
		DbType? GetParameterType (string name);

		object GetParameterValue (string name, int parameterSetIndex);

        int ParameterSetCount
        {
            get;
        }
    }
}
