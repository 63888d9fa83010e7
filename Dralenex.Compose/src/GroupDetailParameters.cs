using System;
using System.Collections.Generic;
using System.Linq;
using Dralenex.Compose.Report.DataSet;
using Dralenex.System;

namespace Dralenex.Compose
{
    public sealed class GroupDetailParameters : ReportParameters
    {
        Dictionary<string, ColumnProperties.EvaluatedColumnProperties> _columns;
        ReportParameters _ReportParameters;
        List<string> _Names;
        int _ColumnCount;

        /// <summary>
        /// Names are the detail columns that have a Value or a SourceName, then the wrapped names.
        /// Other detail columns are read from the wrapped set by their own name.
        /// </summary>
        public GroupDetailParameters(List<ColumnProperties.EvaluatedColumnProperties> columns, ReportParameters reportParameters)
        {
            _columns = new Dictionary<string, ColumnProperties.EvaluatedColumnProperties>();
            _ReportParameters = reportParameters;

            _Names = new List<string>();

            foreach (ColumnProperties.EvaluatedColumnProperties column in columns)
            {
                if ((column.Value != null || column.SourceName != null) && !_Names.Contains(column.Name))
                {
                    _columns[column.Name] = column;
                    _Names.Add(column.Name);
                }
            }

            _ColumnCount = _Names.Count;

            if (_ReportParameters != null)
            {
                _Names.AddRange(reportParameters.Names);
            }
        }

        public override object this[int index]
        {
            get
            {
                if (index < _ColumnCount)
                {
                    ColumnProperties.EvaluatedColumnProperties column = _columns[_Names[index]];

                    // Value scripts run with this set as their parameters, as in
                    // DataSetParameters, so they can read the group values and totals.
                    if (column.Value != null)
                    {
                        if (column.Type == DataTypeCode.Date)
                        {
                            return column.Value.Execute<DateTime>(this);
                        }

                        if (column.Type == DataTypeCode.Decimal)
                        {
                            return column.Value.Execute<decimal>(this);
                        }

                        if (column.Type == DataTypeCode.String)
                        {
                            return column.Value.Execute<string>(this);
                        }

                        return column.Value.Execute<object>(this);
                    }

                    // A column without a Value reads the wrapped value named by its SourceName.
                    int sourceIndex = _ReportParameters == null ? -1 : _ReportParameters.Names.ToList().IndexOf(column.SourceName);

                    return sourceIndex == -1 ? null : _ReportParameters[sourceIndex];
                }

                return _ReportParameters[index - _ColumnCount];
            }
        }

        public override IEnumerable<string> Names
        {
            get { return _Names; }
        }
    }
}
