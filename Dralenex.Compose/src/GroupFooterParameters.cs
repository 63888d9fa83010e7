/*
 * Exposes a group's accumulated decimal totals as named script parameters, placed in front of an
 * outer ReportParameters. The constructor fixes a name list with the total names first and the
 * outer names after, and the indexer maps a position in that list back to either a total or the
 * outer set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dralenex;
using Dralenex.Compose.Report.Group;
using Dralenex.Select.Query;
using Dralenex.System;

namespace Dralenex.Compose
{
    public sealed class GroupFooterParameters : ReportParameters
    {
        Dictionary<string, decimal> _totals;
        ReportParameters _ReportParameters;
        List<string> _totalNames;
        List<string> _Names;

        public GroupFooterParameters(Dictionary<string, decimal> totals, ReportParameters reportParameters)
        {
            _totals = totals;
            _ReportParameters = reportParameters;

            _totalNames = new List<string>();

            // Copying the keys once fixes their order, so position i in Names and position i in
            // the indexer refer to the same total.
            foreach (string name in _totals.Keys)
            {
                _totalNames.Add(name);
            }

            _Names = new List<string>();
            _Names.AddRange(_totalNames);

            if (_ReportParameters != null)
            {
                _Names.AddRange(reportParameters.Names);
            }
        }

        public override object this[int index]
        {
            get
            {
                if (index < _totals.Count)
                {
                    return _totals[_totalNames[index]];
                }

                // Positions past the totals shift down into the outer set: with totals A, B and
                // outer names X, Y, index 3 returns outer index 1, which is Y.
                return _ReportParameters[index - _totals.Count];
            }
        }

        public override IEnumerable<string> Names
        {
            get { return _Names; }
        }
    }
}
