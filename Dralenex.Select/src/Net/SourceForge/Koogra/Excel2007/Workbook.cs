// Stands in for the Koogra Excel reader's class Excel2007.Workbook (an .xlsx workbook), reading through ExcelDataReader.
using System;
using System.Collections.Generic;
using System.IO;
using ExcelDataReader;
using Net.SourceForge.Koogra.Excel2007.OX;

namespace Net.SourceForge.Koogra.Excel2007
{
	/// <summary>
	/// An .xlsx workbook, read whole when it is opened. It is also its own list of worksheets.
	/// </summary>
	public class Workbook : IWorkbook, IWorksheets
	{
		private List<Worksheet> _sheets = new List<Worksheet>();
		private Dictionary<uint, string> _formats = new Dictionary<uint, string>();

		public Workbook(string path)
		{
			using (Stream stream = File.OpenRead(path))
				_Read(stream);
		}

		/// <summary>
		/// The stream is read from its current position and left open.
		/// </summary>
		public Workbook(Stream stream)
		{
			_Read(stream);
		}

		private void _Read(Stream stream)
		{
			using (IExcelDataReader reader = ExcelReaderFactory.CreateOpenXmlReader(stream, new ExcelReaderConfiguration { LeaveOpen = true }))
				do
				{
					Worksheet sheet = new Worksheet(reader.Name, this);

					// Depth is the 0-based row number (rows without cells are read too), and the
					// field index is the 0-based column number. Empty and error cells read as null
					// and are left out.
					while (reader.Read())
						for (int i = 0; i < reader.FieldCount; i++)
						{
							object value = reader.GetValue(i);
							OXCell cell;

							if (value == null)
								continue;

							uint format = (uint)reader.GetNumberFormatIndex(i);
							_formats[format] = reader.GetNumberFormatString(i);

							// Text keeps its type; a boolean is "1" or "0"; any number, date or time
							// is a Double written in the current culture (as Convert.ToDouble reads
							// it back), a date or time as its serial day number.
							if (value is string)
								cell = new OXCell(OXCellType.String, (string)value, format);
							else if (value is bool)
								cell = new OXCell(OXCellType.Boolean, (bool)value ? "1" : "0", format);
							else
							{
								if (value is DateTime)
									value = ((DateTime)value).ToOADate();
								else if (value is TimeSpan)
									value = ((TimeSpan)value).TotalDays;

								cell = new OXCell(OXCellType.Double, Convert.ToDouble(value).ToString("R"), format);
							}

							sheet.CellMap.Add((uint)reader.Depth, (uint)i, cell);
						}

					_sheets.Add(sheet);
				} while (reader.NextResult());
		}

		/// <summary>
		/// The sheets in workbook order.
		/// </summary>
		public IEnumerable<Worksheet> GetWorksheets()
		{
			return _sheets;
		}

		/// <summary>
		/// The text of the cell's number format, such as "0.00" or "yyyy-mm-dd"; null for the
		/// "General" format, which stands for no format.
		/// </summary>
		public string GetFormat(OXCell cell)
		{
			string format;

			_formats.TryGetValue(cell.StyleIndex, out format);
			return format == "General" ? null : format;
		}

		IWorksheets IWorkbook.Worksheets
		{
			get { return this; }
		}

		IEnumerable<string> IWorksheets.EnumerateWorksheetNames()
		{
			return _sheets.ConvertAll(sheet => sheet.Name);
		}

		IWorksheet IWorksheets.GetWorksheetByName(string name)
		{
			return ((IWorksheets)this).GetWorksheetByName(name, false);
		}

		IWorksheet IWorksheets.GetWorksheetByName(string name, bool ignoreCase)
		{
			return _sheets.Find(sheet => string.Compare(sheet.Name, name, ignoreCase) == 0);
		}

		IWorksheet IWorksheets.GetWorksheetByIndex(int index)
		{
			return _sheets[index];
		}

		int IWorksheets.Count
		{
			get { return _sheets.Count; }
		}
	}
}
