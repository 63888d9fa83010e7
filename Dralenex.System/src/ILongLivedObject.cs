namespace Dralenex.System
{
    public interface ILongLivedObject
    {
        string GetName ();

        void Purge ();
    }
}
