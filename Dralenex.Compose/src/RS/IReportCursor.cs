/*
 * Declares a report row cursor that combines a data cursor, script closure parameter values and
 * tracing. It adds report columns, closure evaluation, per-column totals and values by row number,
 * and a settable parent group.
 */
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Compose.RS.Report;

namespace Dralenex.Compose.RS
{
    public interface IReportCursor : IDataCursor, IScriptClosureParameterValues, ITraceable
    {
        ReportColumnCollection  Columns { get; }
        DataCursor              Cursor { get; }
        T                       Evaluate<T>(ScriptClosure closure);
        ReportTotals            GetTotal(ReportColumn column, int rowNumber); 
        List<object>            GetValues(ReportColumn column, int rowNumber);
        GroupProperties         ParentGroup { get; set; }
        int                     RowNumber { get; set; }
        void                    SyncToParentGroup();
    }
}
