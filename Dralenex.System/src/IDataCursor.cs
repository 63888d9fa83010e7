namespace Dralenex.System
{
    public interface IDataCursor : IScriptClosureParameterValues
    {
        bool MoveNext ();

        void Reset ();

        int RowCount
        {
            get;
        }

        int RowNumber
        {
            get;
        }
    }
}
