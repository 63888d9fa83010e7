/*
 * Public partial class that nests the file readers and their shared cache.
 */
namespace Dralenex.System
{
    public partial class DataStream
    {
        public DataStream()
        {
        }
    }
}
