/*
 * Exposes the current group's column values, held in an array of hashtables, as named script
 * parameters ahead of an outer ReportParameters. Names lists each distinct key across the
 * hashtables once, in first-seen order, followed by the outer names. _ColumnCount marks where the
 * outer names start.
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
    public sealed class GroupParameters : ReportParameters
    {
        Hashtable[] _groupValues;
        ReportParameters _ReportParameters;
        List<string> _Names;
        int _ColumnCount;

        public GroupParameters(Hashtable[] groupValues, ReportParameters reportParameters)
        {
            _groupValues = groupValues;
            _ReportParameters = reportParameters;

            _Names = new List<string>();

            for (int i = 0; i < _groupValues.Length; i++)
            {
                foreach (string key in _groupValues[i].Keys)
                {
                    // A key repeated in a later hashtable is skipped, so it counts only once
                    // toward _ColumnCount.
                    if (!_Names.Contains(key))
                    {
                        _Names.Add(key);
                    }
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
                // Lookup is by name, not by position: the first hashtable that holds the key wins.
                // Every index is checked this way, so an outer name equal to a group key also
                // yields the group value.
                for (int i = 0; i < _groupValues.Length; i++)
                {
                    if (_groupValues[i].ContainsKey(_Names[index]))
                    {
                        return _groupValues[i][_Names[index]];
                    }
                }

                // Only names found in no hashtable reach here, and subtracting _ColumnCount turns
                // their position into an index into the outer set.
                return _ReportParameters[index - _ColumnCount];
            }
        }

        public override IEnumerable<string> Names
        {
            get { return _Names; }
        }
    }
}
