/*
 * Collects ReportTotal runs, merging each added total into a stored run of the same type that ends
 * on the row just before it, and otherwise storing a clone. TotalAmount nets the runs: Negative
 * runs are subtracted and Zero runs ignored. Totals are ordered by that net amount.
 */
using System;
using System.Collections.Generic;
using RD = Dralenex.Compose.RS.Report;

namespace Dralenex.Compose.RS
{
	public class ReportTotals : IComparable
	{
		private List<ReportTotal> _Totals;
		private bool _MultiType;

		public ReportTotals(bool multiType)
		{
			_Totals = new List<ReportTotal>();
			_MultiType = multiType;
		}

		public ReportTotal this[int index]
		{
			get { return _Totals[index]; }
		}

		public void Add(ReportTotal total)
		{
			for (int i = 0; i < _Totals.Count; i++)
			{
				// Stored Positive rows 3 to 5 absorb a Positive total starting at row 6 and become
				// rows 3 to 6. A total starting at row 8 is stored separately. Only the first
				// matching run is extended.
				if (_Totals[i].Type == total.Type && total.StartRowNumber == _Totals[i].EndRowNumber + 1)
				{
					_Totals[i].Add(total.Amount, total.EndRowNumber, total.DataSet);
					return;
				}
			}

			// Cloning keeps the caller's object from being changed by later merges.
			_Totals.Add(total.Clone());
		}

		public void Add(ReportTotals totals)
		{
			for (int i = 0; i < totals._Totals.Count; i++)
				Add(totals._Totals[i]);
		}

		public ReportTotals Clone()
		{
			ReportTotals totals = new ReportTotals(_MultiType);

			totals._Totals = new List<ReportTotal>();

			foreach (ReportTotal total in _Totals)
				totals._Totals.Add(total.Clone());

			return totals;
		}

		public int CompareTo(object obj)
		{
			// Any argument that is not a ReportTotals, null included, throws
			// InvalidOperationException.
			if (!(obj is ReportTotals))
				throw new InvalidOperationException();

			return TotalAmount.CompareTo(((ReportTotals) obj).TotalAmount);
		}

		public int Count
		{
			get { return _Totals.Count; }
		}

		public RD.DataSetProperties DataSet
		{
			get
			{
				RD.DataSetProperties dataSet = ReportProperties.NullDataSet;

				// One run gives its own data set. Several runs give a shared data set only if all
				// hold the same reference, and NullDataSet otherwise. No runs, or a null result,
				// also give NullDataSet.
				if (_Totals.Count == 1)
				{
					dataSet = _Totals[0].DataSet;
				}
				else
				{
					for (int i = 0; i < _Totals.Count; i++)
					{
						ReportTotal total = _Totals[i];

						if (i == 0)
							dataSet = total.DataSet;
						else if (!object.ReferenceEquals(dataSet, total.DataSet))
							dataSet = ReportProperties.NullDataSet;
					}
				}

				return dataSet ?? ReportProperties.NullDataSet;
			}
		}

		public bool MultiType
		{
			get { return _MultiType; }
		}

		public decimal TotalAmount
		{
			get
			{
				decimal amount = 0;

				// A single run is signed only when MultiType is set. Several runs are always
				// signed: Positive 10 plus Negative 4 nets 6.
				if (_Totals.Count == 1)
				{
					amount = _Totals[0].Amount;

					if (_MultiType)
					{
						if (_Totals[0].Type == ReportTotalType.Negative)
							amount = amount * -1;
						else if (_Totals[0].Type == ReportTotalType.Zero)
							amount = 0;
					}
				}
				else
				{
					for (int i = 0; i < _Totals.Count; i++)
					{
						ReportTotal total = _Totals[i];

						if (total.Type != ReportTotalType.Zero)
							amount += total.Amount * (total.Type == ReportTotalType.Negative ? -1 : 1);
					}
				}

				return amount;
			}
		}
	}
}
