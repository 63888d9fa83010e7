namespace Dralenex.System
{
	internal interface IDataPage
	{
		byte Count
		{
			get;
		}

		byte GetEncoding (int index);

		int GetData (int index);

		object GetValue (byte encoding, int data);
	}
}
