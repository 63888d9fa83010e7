// Stands in for the Koogra Excel reader's class Excel.Row (a row of an .xls sheet), reading through ExcelDataReader.
using System;
using System.Collections.Generic;

namespace Net.SourceForge.Koogra.Excel
{
	public class Row : IRow
	{
		private CellCollection _cells = new CellCollection();

		public CellCollection Cells
		{
			get { return _cells; }
		}

		public bool IsEmpty()
		{
			return _cells.Count == 0;
		}

		ICell IRow.GetCell(uint index)
		{
			return _cells[index];
		}
	}

	/// <summary>
	/// The cells of a row by 0-based column number. MinCol and MaxCol are the row's first and last
	/// columns holding a cell; a column between them without a cell reads as an empty cell (whose
	/// Value is null), and a column outside them reads as null.
	/// </summary>
	public class CellCollection
	{
		private Dictionary<uint, Cell> _cells = new Dictionary<uint, Cell>();
		private uint _minCol, _maxCol;

		public Cell this[uint index]
		{
			get
			{
				Cell cell;

				if (!_cells.TryGetValue(index, out cell) && _cells.Count > 0 && index >= _minCol && index <= _maxCol)
					cell = new Cell(null, null);

				return cell;
			}
		}

		public uint MinCol
		{
			get { return _minCol; }
		}

		public uint MaxCol
		{
			get { return _maxCol; }
		}

		internal int Count
		{
			get { return _cells.Count; }
		}

		internal void Add(uint index, Cell cell)
		{
			_minCol = _cells.Count == 0 ? index : Math.Min(_minCol, index);
			_maxCol = _cells.Count == 0 ? index : Math.Max(_maxCol, index);
			_cells[index] = cell;
		}
	}
}
