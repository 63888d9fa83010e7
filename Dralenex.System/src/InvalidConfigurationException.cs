/*
 * Exception for bad configuration. Both constructors set Data["Reason"], because the one-argument
 * constructor chains to the two-argument one.
 */
using System;

namespace Dralenex.System
{
    public class InvalidConfigurationException : ApplicationException
    {
        public InvalidConfigurationException(string message) : this(message, null)
        {
        }

        public InvalidConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
            this.Data["Reason"] = "an invalid configuration";
        }
    }
}
