using System;
using System.CodeDom;
using System.Web.UI;

using Dralenex;

namespace Dralenex.Present.Util
{
    /// <summary>Provides a delegate type for creating the value of an html attribute</summary>
    public delegate String HtmlAttributeValueProvider();

    /// <summary>Provides a delegate type for creating the inner text of an html tag</summary>
    public delegate String HtmlInnerTextProvider();
}
