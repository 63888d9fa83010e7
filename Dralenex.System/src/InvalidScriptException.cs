/*
 * Serializable exception that flags an invalid script, with an optional message passed to the base
 * Exception.
 */
using System;

namespace Dralenex.System
{
    [Serializable()]
    public class InvalidScriptException : Exception
    {
        public InvalidScriptException()
            : base()
        { }

        public InvalidScriptException(string message)
            : base(message)
        { }
    }
}
