/*
 * A PostSharp aspect for methods that decides what happens to an exception escaping the method.
 * DralenexException instances and exceptions matching ExceptionTypes are handed to
 * DralenexException.Throw, together with Reason, Action, the target instance and the method's
 * argument names and values. Everything else is rethrown unchanged with its stack trace kept.
 */
using System;
using System.Reflection;
using PostSharp.Aspects;

namespace Dralenex.System
{
    [Serializable, AttributeUsage(AttributeTargets.Method)]
    public sealed class DralenexExceptionAttribute : OnExceptionAspect
    {
        /// <summary>
        /// Only the constructors set these. Reason stays null with the two-argument constructor.
        /// </summary>
        public readonly string Reason, Action;
        /// <summary>
        /// Null with the parameterless constructor, so then only exceptions that are already
        /// DralenexException reach the wrapping block.
        /// </summary>
        public Type[] ExceptionTypes;

        public DralenexExceptionAttribute()
        {
        }

        public DralenexExceptionAttribute(string action, params Type[] exceptionTypes)
        {
            this.Action = action;
            this.ExceptionTypes = exceptionTypes;
        }

        public DralenexExceptionAttribute(string reason, string action, params Type[] exceptionTypes)
        {
            this.Reason = reason;
            this.Action = action;
            this.ExceptionTypes = exceptionTypes;
        }

        public override void OnException(MethodExecutionArgs args)
        {
            // if the exception has not been wrapped yet
            if (!(args.Exception is DralenexException))
            {
                // only exceptions of the specified types are wrapped
                bool shouldBeWrapped = false;
                // UserException and HttpRedirectException are never wrapped, so user messages and
                // redirects such as those thrown by Configure pass through as they are.
                if (!(args.Exception is UserException) && !(args.Exception is HttpRedirectException) && this.ExceptionTypes != null)
                {
                    foreach (Type t in this.ExceptionTypes)
                    {
                        // The match counts derived types. With typeof(IOException) listed, a
                        // FileNotFoundException is wrapped but an ArgumentException is rethrown.
                        if (args.Exception.GetType() == t || args.Exception.GetType().IsSubclassOf(t))
                        {
                            shouldBeWrapped = true;
                            break;
                        }
                    }
                }
                if (!shouldBeWrapped)
                {
                    // this will set its source data member that will hold the original stack stace so that exception will look like it has not been re-thrown
                    typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(args.Exception, args.Exception.StackTrace + Environment.NewLine);
                    // re-throw the original exception
                    throw args.Exception;
                }
            }

            {
                // get the method's arguments
                ParameterInfo[] p = args.Method.GetParameters();
                // Out parameters leave a null at their index, so n stays aligned position by
                // position with args.Arguments.
                string[] n = new string[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    if (!p[i].IsOut && !p[i].Name.EndsWith("&"))
                    {
                        n[i] = p[i].Name;
                    }
                }
                DralenexException.Throw(args.Exception, Reason, Action, args.Instance, n, args.Arguments.ToArray());
            }
        }
    }
}
