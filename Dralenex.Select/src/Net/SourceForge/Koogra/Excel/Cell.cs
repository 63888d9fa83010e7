// Stands in for the Koogra Excel reader's class Excel.Cell (a cell of an .xls sheet), reading through ExcelDataReader.
using System;

namespace Net.SourceForge.Koogra.Excel
{
	public class Cell : ICell
	{
		private object _read;
		private object _value;
		private Style _style;

		/// <summary>
		/// Takes a cell value as ExcelDataReader gives it (string, double, bool, DateTime or
		/// TimeSpan; null for an empty cell) and the text of the cell's number format.
		/// </summary>
		public Cell(object value, string format)
		{
			_read = value;
			_style = new Style(new Format(format));

			// Value gives text as a string, a boolean as a BoolErrValue, and any number as a double;
			// a date or time goes back to its serial day number, which the number format shows as
			// a date.
			if (value == null || value is string)
				_value = value;
			else if (value is bool)
				_value = new BoolErrValue((bool)value);
			else if (value is DateTime)
				_value = ((DateTime)value).ToOADate();
			else if (value is TimeSpan)
				_value = ((TimeSpan)value).TotalDays;
			else
				_value = Convert.ToDouble(value);
		}

		public object Value
		{
			get { return _value; }
		}

		public Style Style
		{
			get { return _style; }
		}

		/// <summary>
		/// The value as text in the current culture: a date without a time of day shows only the
		/// date, and a boolean shows TRUE or FALSE.
		/// </summary>
		public string FormattedValue()
		{
			if (_read is DateTime)
				return ((DateTime)_read).ToString(((DateTime)_read).TimeOfDay == TimeSpan.Zero ? "d" : "G");

			if (_read is bool)
				return (bool)_read ? "TRUE" : "FALSE";

			return Convert.ToString(_read);
		}

		string ICell.GetFormattedValue()
		{
			return FormattedValue();
		}
	}
}
