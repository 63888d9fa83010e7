/*
 * Keeps report columns in insertion order alongside a case-insensitive map from name to position.
 * Add ignores a name already present and stamps each new column's Index with its position. Sort
 * returns a new collection ordered by each column's GetOrder value and leaves this one unchanged.
 * Tracing writes the sorted view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dralenex.System;
using RD = Dralenex.Compose.RS.Report;

namespace Dralenex.Compose.RS
{
	public class ReportColumnCollection : IEnumerable<ReportColumn>, ITraceable
	{
		private List<ReportColumn> _Columns;
		private Dictionary<string, int> _ColumnIndex;

		internal ReportColumnCollection()
		{
			_Columns = new List<ReportColumn>();
			_ColumnIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		}

		public ReportColumn this[int index]
		{
			get { return _Columns[index]; }
		}

		public ReportColumn this[string name]
		{
			// An unknown name gives IndexOf -1, and the list indexer then throws
			// ArgumentOutOfRangeException.
			get { return this[IndexOf(name)]; }
		}

		public void Add(ReportColumn column)
		{
			// A duplicate name, compared without case, is dropped silently, so the first column
			// added under that name is kept.
			if (!_ColumnIndex.ContainsKey(column.Name))
			{
				column.Index = _Columns.Count;

				_Columns.Add(column);
				_ColumnIndex.Add(column.Name, column.Index);
			}
		}

		public bool Contains(string name)
		{
			return _ColumnIndex.ContainsKey(name) ? true : false;
		}

		public int Count
		{
			get { return _Columns.Count; }
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<ReportColumn> GetEnumerator()
		{
			foreach (ReportColumn column in _Columns)
				yield return column;
		}

		public int IndexOf(string name)
		{
			return _ColumnIndex.ContainsKey(name) ? _ColumnIndex[name] : -1;
		}

		public IEnumerable<string> Names
		{
			get { foreach (ReportColumn column in _Columns) yield return column.Name; }
		}

		/// <summary>
		/// The sorted copy maps names to their new positions, but it does not renumber each
		/// column's Index. That field keeps the position from this collection, so Index and the
		/// copy's IndexOf can differ.
		/// </summary>
		public ReportColumnCollection Sort()
		{
			ReportColumn[] array = _Columns.ToArray();
			long[] orders = new long[array.Length];

			for (int i = 0; i < array.Length; i++)
				orders[i] = array[i].GetOrder();

			Array.Sort(orders, array);

			ReportColumnCollection collection = new ReportColumnCollection();

			foreach (ReportColumn column in array)
			{
				collection._Columns.Add(column);
				collection._ColumnIndex.Add(column.Name, collection._Columns.Count - 1);
			}

			return collection;
		}

		public void WriteTrace(XmlTextWriter xml, string name)
		{
			xml.WriteStartElement(name);

			foreach (ReportColumn column in Sort())
				column.WriteTrace(xml, "Column");

			xml.WriteEndElement();
		}
	}
}
