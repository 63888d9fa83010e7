namespace Dralenex.System
{
	public interface IDataBuffer
	{
		int ColumnCount
		{
			get;
		}

		IDataBufferColumn GetColumn (int index);

		IDataBufferColumn GetColumn (string name);

		int GetColumnIndex (string name);

		ObjectSize ObjectSize
		{
			get;
		}

		int RowCount
		{
			get;
		}
	}
}
