/*
 * Wraps an element id for HtmlEvent, with shared Window and Document instances and implicit
 * conversions to and from string. HtmlEvent compares targets by reference, so only the static
 * fields trigger its window forms.
 */
namespace Dralenex.Present.Util
{
    using global::System;

    public sealed class HtmlEventTarget
    {
        public static readonly HtmlEventTarget Window = (HtmlEventTarget)"window";
        public static readonly HtmlEventTarget Document = (HtmlEventTarget)"document";

        public static implicit operator HtmlEventTarget(string s) { return new HtmlEventTarget(s); }
        public static implicit operator string(HtmlEventTarget htmlEventTarget) { return htmlEventTarget._ElementID; }

        private string _ElementID;

        public HtmlEventTarget(string elementID) { _ElementID = elementID; }
    }
}
