// Stands in for the Koogra Excel reader's class Excel.Workbook (a BIFF .xls workbook), reading through ExcelDataReader.
using System.Collections.Generic;
using System.IO;
using ExcelDataReader;

namespace Net.SourceForge.Koogra.Excel
{
	/// <summary>
	/// An .xls workbook, read whole when it is opened. Sheets keeps the workbook's sheet order.
	/// </summary>
	public class Workbook : IWorkbook
	{
		private WorksheetCollection _sheets = new WorksheetCollection();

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
			using (IExcelDataReader reader = ExcelReaderFactory.CreateBinaryReader(stream, new ExcelReaderConfiguration { LeaveOpen = true }))
				do
				{
					Worksheet sheet = new Worksheet(reader.Name);

					// Depth is the 0-based row number (rows without cells are read too), and the
					// field index is the 0-based column number. Empty and error cells read as null
					// and are left out.
					while (reader.Read())
						for (int i = 0; i < reader.FieldCount; i++)
							if (reader.GetValue(i) != null)
								sheet.Rows.Add((uint)reader.Depth, (uint)i, new Cell(reader.GetValue(i), reader.GetNumberFormatString(i)));

					_sheets.Add(sheet);
				} while (reader.NextResult());
		}

		public WorksheetCollection Sheets
		{
			get { return _sheets; }
		}

		IWorksheets IWorkbook.Worksheets
		{
			get { return _sheets; }
		}
	}

	/// <summary>
	/// The sheets of a workbook, by 0-based position.
	/// </summary>
	public class WorksheetCollection : List<Worksheet>, IWorksheets
	{
		public IEnumerable<string> EnumerateWorksheetNames()
		{
			return ConvertAll(sheet => sheet.Name);
		}

		public IWorksheet GetWorksheetByName(string name)
		{
			return GetWorksheetByName(name, false);
		}

		public IWorksheet GetWorksheetByName(string name, bool ignoreCase)
		{
			return Find(sheet => string.Compare(sheet.Name, name, ignoreCase) == 0);
		}

		public IWorksheet GetWorksheetByIndex(int index)
		{
			return this[index];
		}
	}
}
