using System;

namespace Dralenex.System
{
    public interface IResource : IDralenexExceptionContext
    {
        ResourceStream Open ();

        DateTime Version
        {
            get;
        }
    }
}
