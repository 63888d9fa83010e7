namespace Dralenex.System
{
    public delegate void PurgeLongLivedObject(ILongLivedObject purgeObject);
}
