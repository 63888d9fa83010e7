/*
 * Rethrows exceptions while keeping their original stack trace, optionally after wrapping them in
 * a chosen exception type. It does this by writing private fields of System.Exception through
 * reflection.
 */
using System;
using System.Reflection;

namespace Dralenex.System
{
    public static class ExceptionExtensions
    {
        public static void Rethrow(this Exception exception)
        {
            // Copying the current trace into the private remote-trace field makes the runtime
            // prepend it to the fresh trace that the throw below starts.
            typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(exception, exception.StackTrace + Environment.NewLine);
            throw exception;
        }

        public static void Rethrow<T>(this Exception exception) where T : Exception, new()
        {
            exception.Wrap<T>().Rethrow();
        }

        public static Exception Wrap<T>(this Exception exception) where T : Exception, new()
        {
            // An exception whose type is exactly T is returned unchanged, while a subclass of T
            // still gets wrapped.
            if (exception.GetType() != typeof(T))
            {
                var exceptionT = new T();
                typeof(Exception).GetField("_innerException", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(exceptionT, exception);
                typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(exceptionT, exception.Message);
                typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(exception, exception.StackTrace + Environment.NewLine);
                exception = exceptionT;
            }
            return exception;
        }
    }

}
