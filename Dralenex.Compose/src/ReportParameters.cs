/*
 * Base parameter set for report scripts, with no names and null at every index. Subclasses
 * override both members together, so the value at position i belongs to the i-th name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web;
using Dralenex;
using Dralenex.Compose.Report.Group;
using Dralenex.Select.Query;
using Dralenex.System;

namespace Dralenex.Compose
{
    public class ReportParameters : IScriptClosureParameters, IScriptClosureParameterValues
    {
        public virtual IEnumerable<string> Names
        {
            get { return new List<string>(); }
        }

        public virtual object this[int index]
        {
            get { return null; }
        }
    }
}
