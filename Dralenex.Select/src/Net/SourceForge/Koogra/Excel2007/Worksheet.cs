// Stands in for the Koogra Excel reader's class Excel2007.Worksheet (a sheet of an .xlsx workbook), reading through ExcelDataReader.
using System;
using System.Collections.Generic;
using Net.SourceForge.Koogra.Excel2007.OX;

namespace Net.SourceForge.Koogra.Excel2007
{
	/// <summary>
	/// A sheet, whose cells are all in CellMap once the workbook is open. It is also its own list
	/// of rows.
	/// </summary>
	public class Worksheet : IWorksheet, IRows
	{
		private string _name;
		private Workbook _workbook;
		private CellMap _cellMap = new CellMap();

		public Worksheet(string name, Workbook workbook)
		{
			_name = name;
			_workbook = workbook;
		}

		public string Name
		{
			get { return _name; }
		}

		public Workbook Workbook
		{
			get { return _workbook; }
		}

		public CellMap CellMap
		{
			get { return _cellMap; }
		}

		/// <summary>
		/// The row with this 0-based number, or null when it holds no cell.
		/// </summary>
		public IRow GetRow(uint index)
		{
			return _cellMap.GetRow(index);
		}

		public bool IsEmpty(uint index)
		{
			return _cellMap.GetRow(index) == null;
		}

		/// <summary>
		/// The cell's value as text: the text itself, "1" or "0" for a boolean, and a number in the
		/// current culture (a date or time as its serial day number).
		/// </summary>
		public string GetCellValue(OXCell cell)
		{
			return cell.Value;
		}

		IRows IWorksheet.Rows
		{
			get { return this; }
		}

		uint IWorksheet.FirstRow
		{
			get { return _cellMap.FirstRow; }
		}

		uint IWorksheet.LastRow
		{
			get { return _cellMap.LastRow; }
		}

		uint IWorksheet.FirstCol
		{
			get { return _cellMap.FirstCol; }
		}

		uint IWorksheet.LastCol
		{
			get { return _cellMap.LastCol; }
		}
	}

	/// <summary>
	/// The cells of a sheet by 0-based row and column numbers; a place without a cell reads as
	/// null. FirstRow to LastRow and FirstCol to LastCol bound the places holding a cell over the
	/// whole sheet (all 0 when it is empty).
	/// </summary>
	public class CellMap
	{
		private Dictionary<uint, Row> _rows = new Dictionary<uint, Row>();
		private uint _firstRow, _lastRow, _firstCol, _lastCol;

		public OXCell GetCell(uint row, uint col)
		{
			Row cells = GetRow(row);

			return cells == null ? null : cells.GetCell(col);
		}

		public uint FirstRow
		{
			get { return _firstRow; }
		}

		public uint LastRow
		{
			get { return _lastRow; }
		}

		public uint FirstCol
		{
			get { return _firstCol; }
		}

		public uint LastCol
		{
			get { return _lastCol; }
		}

		internal Row GetRow(uint index)
		{
			Row row;

			_rows.TryGetValue(index, out row);
			return row;
		}

		internal void Add(uint rowIndex, uint columnIndex, OXCell cell)
		{
			Row row = GetRow(rowIndex);

			_firstRow = _rows.Count == 0 ? rowIndex : Math.Min(_firstRow, rowIndex);
			_lastRow = _rows.Count == 0 ? rowIndex : Math.Max(_lastRow, rowIndex);
			_firstCol = _rows.Count == 0 ? columnIndex : Math.Min(_firstCol, columnIndex);
			_lastCol = _rows.Count == 0 ? columnIndex : Math.Max(_lastCol, columnIndex);

			if (row == null)
				_rows.Add(rowIndex, row = new Row());

			row.Add(columnIndex, cell);
		}
	}

	/// <summary>
	/// The cells of one row by 0-based column number.
	/// </summary>
	public class Row : IRow
	{
		private Dictionary<uint, OXCell> _cells = new Dictionary<uint, OXCell>();

		public OXCell GetCell(uint index)
		{
			OXCell cell;

			_cells.TryGetValue(index, out cell);
			return cell;
		}

		public bool IsEmpty()
		{
			return _cells.Count == 0;
		}

		ICell IRow.GetCell(uint index)
		{
			return GetCell(index);
		}

		internal void Add(uint index, OXCell cell)
		{
			_cells[index] = cell;
		}
	}
}
