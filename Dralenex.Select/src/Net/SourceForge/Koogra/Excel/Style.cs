// Stands in for the Koogra Excel reader's classes Excel.Style and Excel.Format (a cell's style and its number format), reading through ExcelDataReader.
namespace Net.SourceForge.Koogra.Excel
{
	/// <summary>
	/// The style of a cell; only its number format is kept.
	/// </summary>
	public class Style
	{
		private Format _format;

		public Style(Format format)
		{
			_format = format;
		}

		public Format Format
		{
			get { return _format; }
		}
	}

	/// <summary>
	/// A number format. FormatValue is its text, such as "General", "0.00" or "yyyy-mm-dd".
	/// </summary>
	public class Format
	{
		private string _formatValue;

		public Format(string formatValue)
		{
			_formatValue = formatValue;
		}

		public string FormatValue
		{
			get { return _formatValue; }
		}
	}
}
