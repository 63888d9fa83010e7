using System.Xml;

namespace Dralenex.System
{
    public interface ITraceable
    {
        void WriteTrace (XmlTextWriter xml, string name);
    }
}
