/*
 * Wraps a DOM event name that HtmlEvent inserts into its addListener call, converting implicitly
 * to and from string. Load and DOMReady are special only as these exact static instances paired
 * with HtmlEventTarget.Window, because HtmlEvent checks them by reference. A new
 * HtmlEventType("load") is treated as an ordinary listener type.
 */
namespace Dralenex.Present.Util
{
    using global::System;

    public sealed class HtmlEventType
    {
        public static readonly HtmlEventType Change = (HtmlEventType)"change";
        public static readonly HtmlEventType Click = (HtmlEventType)"click";
        public static readonly HtmlEventType DOMReady = (HtmlEventType)"domready";
        public static readonly HtmlEventType Load = (HtmlEventType)"load";
        public static readonly HtmlEventType MouseOver = (HtmlEventType)"mouseover";
        public static readonly HtmlEventType MouseOut = (HtmlEventType)"mouseout";

        public static implicit operator HtmlEventType(string type) { return new HtmlEventType(type); }
        public static implicit operator string(HtmlEventType htmlEventType) { return htmlEventType._Type; }

        private string _Type;

        public HtmlEventType(string type) { _Type = type; }
    }
}
