using System.Collections.Generic;

namespace Dralenex.System
{
	public interface IScriptClosureParameters : IScriptClosureParameterValues
	{
		IEnumerable <string> Names
		{
			get;
		}
	}
}
