/*
 * Accumulates the amount of one total type over a run of rows, recording its first and last row
 * and the data set it came from. When amounts from different data sets are mixed, the data set
 * becomes ReportProperties.NullDataSet.
 */
using System;
using RD = Dralenex.Compose.RS.Report;

namespace Dralenex.Compose.RS
{
	public class ReportTotal
	{
		private ReportTotalType _ReportTotalType;
		private decimal _Amount;
		private int _StartRowNumber;
		private int _EndRowNumber;
		private RD.DataSetProperties _DataSet;

		public ReportTotal(ReportTotalType reportTotalType, decimal amount, int rowNumber, RD.DataSetProperties dataSet)
		{
			_ReportTotalType = reportTotalType;
			_Amount = amount;
			_StartRowNumber = rowNumber;
			_EndRowNumber = rowNumber;
			_DataSet = dataSet;
		}

		public void Add(decimal amount, int rowNumber, RD.DataSetProperties dataSet)
		{
			_Amount += amount;
			_EndRowNumber = rowNumber;

			// A null argument leaves the data set unchanged. Once a mismatch sets NullDataSet,
			// that value stays for any later data set.
			if (_DataSet == null)
				_DataSet = dataSet;
			else if (dataSet != null && !object.ReferenceEquals(_DataSet, dataSet))
				_DataSet = ReportProperties.NullDataSet;
		}

		public decimal Amount
		{
			get { return _Amount; }
		}

		public ReportTotal Clone()
		{
			// The constructor sets the end row equal to the start row, so the end row is copied
			// separately.
			return new ReportTotal(_ReportTotalType, _Amount, _StartRowNumber, _DataSet) { _EndRowNumber = _EndRowNumber };
		}

		public RD.DataSetProperties DataSet
		{
			get { return _DataSet; }
		}

		public int EndRowNumber
		{
			get { return _EndRowNumber; }
		}

		public int StartRowNumber
		{
			get { return _StartRowNumber; }
		}

		public ReportTotalType Type
		{
			get { return _ReportTotalType; }
		}
	}
}
