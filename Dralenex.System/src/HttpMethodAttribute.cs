/*
 * A marker attribute with no data, placed on actions such as Configure.DataSource.
 */
using System;

namespace Dralenex.System
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpMethodAttribute : Attribute
    {
        public HttpMethodAttribute()
            : base()
        {
        }
    }
}
