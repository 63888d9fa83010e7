/*
 * Presents one data-set row as named script parameters: evaluated columns, subtotals and raw
 * cursor columns, followed by an outer ReportParameters. The constructor builds the name list in
 * that order and records how many names belong to the data set. The indexer resolves each name and
 * runs a column's Value closure with this object as its parameters, so a computed column can read
 * other columns of the same row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dralenex;
using Dralenex.Compose.Report.DataSet;
using Dralenex.Select.Query;
using Dralenex.System;

namespace Dralenex.Compose.Report.DataSet
{
    public sealed class DataSetParameters : ReportParameters
    {
        Dictionary<string, ColumnProperties.EvaluatedColumnProperties> _columns;
        DataCursor _dataCursor;
        Dictionary<string, decimal> _totals;
        ReportParameters _ReportParameters;
        List<string> _Names;
        int _DataSetParameterCount;

        public DataSetParameters(Dictionary<string, ColumnProperties.EvaluatedColumnProperties> columns, DataCursor dataCursor, Dictionary<string, decimal> totals, ReportParameters reportParameters)
        {
            _columns = columns;
            _dataCursor = dataCursor;
            _totals = totals;
            _ReportParameters = reportParameters;

            _Names = new List<string>();

            // Only columns with a Value closure or a SourceName become parameters here; any other
            // column is still reachable through the cursor loop below if the cursor has a column
            // of that name.
            foreach (string name in _columns.Keys)
            {
                if (_columns[name].Value != null || _columns[name].SourceName != null)
                {
                    _Names.Add(name);
                }
            }

            if (_totals != null)
            {
                foreach (string name in _totals.Keys)
                {
                    // Each total is exposed under a suffixed name, so a total keyed Amount is read
                    // as Amount.Subtotal.
                    _Names.Add(name + ".Subtotal");
                }
            }

            if (_dataCursor != null)
            {
                foreach (IDataBufferColumn dataBufferColumn in _dataCursor.Columns)
                {
                    // A cursor column already named by an evaluated column or a subtotal is not
                    // added again, so each name appears once.
                    if (!_Names.Contains(dataBufferColumn.Name))
                    {
                        _Names.Add(dataBufferColumn.Name);
                    }
                }
            }

            _DataSetParameterCount = _Names.Count;

            if (_ReportParameters != null)
            {
                _Names.AddRange(reportParameters.Names);
            }
        }

        public override object this[int index]
        {
            get
            {
                string name = _Names[index];

                // Subtotals are tried first: stripping the suffix from Amount.Subtotal gives
                // Amount, which is the key into _totals.
                if (_totals != null && name.EndsWith(".Subtotal"))
                {
                    name = name.Replace(".Subtotal", "");

                    if (_totals.ContainsKey(name))
                    {
                        return _totals[name];
                    }
                }

                if (_columns.ContainsKey(name))
                {
                    if (_columns[name].Value != null)
                    {
                        // The column's declared Type chooses the result type of the closure; any
                        // other type falls through to object.
                        if (_columns[name].Type == DataTypeCode.Date)
                        {
                            return _columns[name].Value.Execute<DateTime>(this);
                        }

                        if (_columns[name].Type == DataTypeCode.Decimal)
                        {
                            return _columns[name].Value.Execute<decimal>(this);
                        }

                        if (_columns[name].Type == DataTypeCode.String)
                        {
                            return _columns[name].Value.Execute<string>(this);
                        }

                        return _columns[name].Value.Execute<object>(this);
                    }

                    // Without a Value closure, the column reads the cursor field named by
                    // SourceName, or by the column's own name when SourceName is null.
                    return _dataCursor[_columns[name].SourceName ?? name];
                }

                if (_dataCursor != null && _dataCursor.Columns.IndexOf(name) != -1)
                {
                    return _dataCursor[name];
                }

                // Only names outside the data set reach here, and their position minus
                // _DataSetParameterCount is their index in the outer set.
                return _ReportParameters[index - _DataSetParameterCount];
            }
        }

        public override IEnumerable<string> Names
        {
            get { return _Names; }
        }
    }
}
