namespace Dralenex.System
{
    public enum BuiltInFunction
    {
        DateNow,
        DateToday,
        ExecuteUrl,
        ListContains,
        ListCount,
        ListIndexOf,
        ListItemAt,
        StringLeft,
        StringLength
    }
}
