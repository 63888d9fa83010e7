/*
 * An exception used to control flow for redirects. It carries either a target URL or a handler
 * plus the name of the method to run on it, which defaults to "ProcessRequest". Configure throws
 * it, and DralenexExceptionAttribute never wraps it.
 */
using System;
using PostSharp.Aspects;
using System.Web;

namespace Dralenex.System
{
    public sealed class HttpRedirectException : Exception
    {
        public readonly string Url;
        public readonly HttpHandler Handler;
        public readonly string ResponseMethodName;

        public HttpRedirectException(string url)
            : base()
        {
            this.Url = url;
        }

        public HttpRedirectException(HttpHandler handler)
            : this(handler, "ProcessRequest")
        {
        }

        public HttpRedirectException(HttpHandler handler, string responseMethodName)
            : base()
        {
            this.Handler = handler;
            this.ResponseMethodName = responseMethodName;
        }
    }
}
