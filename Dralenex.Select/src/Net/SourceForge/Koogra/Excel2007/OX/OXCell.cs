// Stands in for the Koogra Excel reader's class Excel2007.OX.OXCell (a cell of an .xlsx sheet), reading through ExcelDataReader.
namespace Net.SourceForge.Koogra.Excel2007.OX
{
	/// <summary>
	/// A cell: its type, its value as text (see Worksheet.GetCellValue) and the index of its
	/// number format. ExcelDataReader gives no style index, so StyleIndex is the number format's
	/// index, which Workbook.GetFormat turns into the format's text.
	/// </summary>
	public class OXCell : ICell
	{
		private OXCellType _type;
		private string _value;
		private uint _styleIndex;

		public OXCell(OXCellType type, string value, uint styleIndex)
		{
			_type = type;
			_value = value;
			_styleIndex = styleIndex;
		}

		public OXCellType Type
		{
			get { return _type; }
		}

		public string Value
		{
			get { return _value; }
		}

		public uint StyleIndex
		{
			get { return _styleIndex; }
		}

		object ICell.Value
		{
			get { return _value; }
		}

		/// <summary>
		/// The value's text, with no number format applied.
		/// </summary>
		string ICell.GetFormattedValue()
		{
			return _value;
		}
	}
}
