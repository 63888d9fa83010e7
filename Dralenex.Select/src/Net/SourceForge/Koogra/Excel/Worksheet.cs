// Stands in for the Koogra Excel reader's class Excel.Worksheet (a sheet of an .xls workbook), reading through ExcelDataReader.
using System;
using System.Collections.Generic;

namespace Net.SourceForge.Koogra.Excel
{
	public class Worksheet : IWorksheet
	{
		private string _name;
		private RowCollection _rows = new RowCollection();

		public Worksheet(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}

		public RowCollection Rows
		{
			get { return _rows; }
		}

		IRows IWorksheet.Rows
		{
			get { return _rows; }
		}

		public uint FirstRow
		{
			get { return _rows.MinRow; }
		}

		public uint LastRow
		{
			get { return _rows.MaxRow; }
		}

		public uint FirstCol
		{
			get { return _rows.MinCol; }
		}

		public uint LastCol
		{
			get { return _rows.MaxCol; }
		}
	}

	/// <summary>
	/// The rows of a sheet by 0-based row number. Only rows holding a cell are kept; others read
	/// as null. MaxRow is the last such row number (0 when the sheet is empty).
	/// </summary>
	public class RowCollection : IRows
	{
		private Dictionary<uint, Row> _rows = new Dictionary<uint, Row>();
		private uint _minRow, _maxRow, _minCol, _maxCol;

		public Row this[uint index]
		{
			get
			{
				Row row;

				_rows.TryGetValue(index, out row);
				return row;
			}
		}

		IRow IRows.GetRow(uint index)
		{
			return this[index];
		}

		public uint MaxRow
		{
			get { return _maxRow; }
		}

		internal uint MinRow
		{
			get { return _minRow; }
		}

		internal uint MinCol
		{
			get { return _minCol; }
		}

		internal uint MaxCol
		{
			get { return _maxCol; }
		}

		internal void Add(uint rowIndex, uint columnIndex, Cell cell)
		{
			Row row = this[rowIndex];

			_minRow = _rows.Count == 0 ? rowIndex : Math.Min(_minRow, rowIndex);
			_maxRow = _rows.Count == 0 ? rowIndex : Math.Max(_maxRow, rowIndex);
			_minCol = _rows.Count == 0 ? columnIndex : Math.Min(_minCol, columnIndex);
			_maxCol = _rows.Count == 0 ? columnIndex : Math.Max(_maxCol, columnIndex);

			if (row == null)
				_rows.Add(rowIndex, row = new Row());

			row.Cells.Add(columnIndex, cell);
		}
	}
}
