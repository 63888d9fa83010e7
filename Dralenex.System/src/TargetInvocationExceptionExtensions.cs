/*
 * Unwraps reflection's TargetInvocationException layers to reach the exception a reflected call
 * threw, and supplies an obsolete holder for script closure parameters that exposes values by
 * position but not by name.
 */
using System;
using System.Reflection;

namespace Dralenex.System
{
    public static class TargetInvocationExceptionExtensions
    {
        public static Exception Unwrap(this TargetInvocationException targetInvocationException)
        {
            // Peels nested layers in a loop; if a layer's InnerException is null, the loop ends
            // and null is returned.
            Exception exception = targetInvocationException;
            while (exception is TargetInvocationException) exception = exception.InnerException;
            return exception;
        }

        public static void UnwrapAndRethrow(this TargetInvocationException targetInvocationException)
        {
            targetInvocationException.Unwrap().Rethrow();
        }
    }

    [Obsolete]
    class ScriptClosureParameters : IScriptClosureParameters, IScriptClosureParameterValues
    {
        private object[] _Parameters;

        public ScriptClosureParameters(object[] parameters)
        {
            this._Parameters = parameters;
        }

        #region IScriptClosureParameters Members

        public object this[int index]
        {
            get { return _Parameters[index]; }
        }

        #endregion

        #region IScriptClosureParameterValues Members

        /// <summary>
        /// Always throws NotSupportedException, so callers can read values only through the
        /// positional indexer.
        /// </summary>
        public global::System.Collections.Generic.IEnumerable<string> Names
        {
            get { throw new NotSupportedException(); }
        }

        #endregion
    }
}
