using System.Collections.Specialized;

namespace Dralenex.System
{
    public interface IDralenexExceptionContext
    {
        NameValueCollection GetExceptionContext ();
    }
}
