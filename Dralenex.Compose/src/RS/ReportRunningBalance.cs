/*
 * Computes a running total of a per-row closure for one column, caching on each row's object the
 * sum of all earlier rows. GetBalance walks back through earlier rows, whose balance objects sit
 * at _ColumnIndex in cursor.Cursor. It stops at a row whose cache is set, or at the first row of
 * the report or parent group. It then steps forward, summing values and filling caches. The
 * cursor's RowNumber ends where it started.
 */
using System.Collections.Generic;
using Dralenex.System;
using RD = Dralenex.Compose.RS.Report;

namespace Dralenex.Compose.RS
{
	public class ReportRunningBalance
	{
		private ScriptClosure _Value;
		private int _ColumnIndex;
		private decimal? _PreviousValue;

		public ReportRunningBalance(ScriptClosure value, int columnIndex)
		{
			_Value = value;
			_ColumnIndex = columnIndex;
		}

		public decimal GetBalance(ReportCursor cursor)
		{
			Stack<ReportRunningBalance> stack = new Stack<ReportRunningBalance>();
			stack.Push(this);

			// The stop rows are row 0 when there is no parent group, or the parent's
			// ChildStartRowNumber, so each group starts its balance from zero.
			while (stack.Peek()._PreviousValue == null && ((cursor.ParentGroup == null && cursor.RowNumber != 0) || (cursor.ParentGroup != null && cursor.RowNumber != cursor.ParentGroup.Cursor.ChildStartRowNumber)))
			{
				cursor.RowNumber -= 1;
				stack.Push((ReportRunningBalance) cursor.Cursor[_ColumnIndex]);
			}

			ReportRunningBalance previousBalance = stack.Pop();
			decimal previousValue = previousBalance._PreviousValue ?? 0;

			while (stack.Count > 0)
			{
				// Rows 0, 1, 2 hold 5, 3, 4 and none is cached; called on row 2, this yields 5
				// (cached on row 1), then 8 (cached on row 2), and returns 8 + 4 = 12.
				previousValue = previousValue + previousBalance._Value._Execute<decimal>(cursor);
				cursor.RowNumber += 1;
				previousBalance = stack.Pop();
				previousBalance._PreviousValue = previousValue;
			}

			return previousValue + previousBalance._Value._Execute<decimal>(cursor);
		}
	}
}
