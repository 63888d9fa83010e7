// Stands in for the Koogra Excel reader's class Excel.BoolErrValue (a boolean or error cell value), reading through ExcelDataReader.
namespace Net.SourceForge.Koogra.Excel
{
	/// <summary>
	/// The value of a boolean cell. ExcelDataReader 3.6.0 reads error cells as empty, so no cell
	/// gets an error value and IsError is always false.
	/// </summary>
	public class BoolErrValue
	{
		private bool _value;

		public BoolErrValue(bool value)
		{
			_value = value;
		}

		public object Value
		{
			get { return _value; }
		}

		public bool IsError
		{
			get { return false; }
		}
	}
}
