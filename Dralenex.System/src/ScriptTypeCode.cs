namespace Dralenex.System
{
    public enum ScriptTypeCode : int
    {
        Boolean,
        Date,
        Number,
        String,
        List,
        Url,
        Lambda,
        Error
    }
}
