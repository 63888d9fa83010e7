using System.Collections.Generic;

namespace Dralenex.System
{
	public interface IDataBufferColumn
	{
		object GetValue (int rowNumber);

		bool Is (string tag);

		string Name
		{
			get;
		}

		List <string> Tags
		{
			get;
		}

		DataType Type
		{
			get;
		}
	}
}
