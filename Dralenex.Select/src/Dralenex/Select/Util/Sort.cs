#region Using Directives

using Dralenex.System;

#endregion

namespace Dralenex.Select.Util
{
	/// <summary>
	/// One sort key of the result: the mapped field, its position among the sort keys and its
	/// direction.
	/// </summary>
	public sealed class Sort
	{
		private DataMap _DataMap;
		private int _Order;
		private bool _Descending;

		public Sort(DataMap dataMap, int order, bool descending)
		{
			_DataMap = dataMap;
			_Order = order;
			_Descending = descending;
		}

		public DataMap DataMap
		{
			get { return _DataMap; }
		}

		public bool Descending
		{
			get { return _Descending; }
		}

		public int Order
		{
			get { return _Order; }
		}

		public string SqlExpression(DataSource dataSource)
		{
			// Only plain column maps are passed down to SQL, so MapSql gives the delimited source
			// column.
			return _DataMap.MapSql(dataSource) + (_Descending ? " DESC" : "");
		}
	}
}
