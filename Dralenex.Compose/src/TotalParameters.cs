/*
 * Puts the group name in front of an outer ReportParameters under the parameter name GroupName, so
 * a script can read it by that name. Every outer name follows it, one position later.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace Dralenex.Compose
{
    public sealed class TotalParameters : ReportParameters
    {
        string _GroupName;
        ReportParameters _ReportParameters;
        List<string> _Names;        

        public TotalParameters(string groupName, ReportParameters reportParameters)
        {
            _GroupName = groupName;
            _ReportParameters = reportParameters;
 
            _Names = new List<string>();
            _Names.Add("GroupName");

            if (_ReportParameters != null)
            {
                _Names.AddRange(reportParameters.Names);
            }
        }

        public override object this[int index]
        {
            get
            {
                if (index == 0)
                {
                    return _GroupName;
                }

                // Every other position shifts down by one: with outer names X, Y, index 2 returns
                // outer index 1, which is Y.
                return _ReportParameters[index - 1];
            }
        }

        public override IEnumerable<string> Names
        {
            get { return _Names; }
        }
    }
}
