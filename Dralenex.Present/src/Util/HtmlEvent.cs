/*
 * Turns a target, an event type and a list of actions into one line of JavaScript built on
 * YAHOO.util.Event. The Script getter picks its form by reference identity: only the shared
 * HtmlEventTarget.Window paired with HtmlEventType.Load or DOMReady gets the special forms. A
 * target made from the string "window" is a new instance, so it goes through addListener like any
 * element id.
 */
namespace Dralenex.Present.Util
{
    using global::System;
    using global::System.Text;

    public sealed class HtmlEvent
    {
        public String Script
        {
            get
            {
                if (object.ReferenceEquals(_Target, HtmlEventTarget.Window) && object.ReferenceEquals(_Type, HtmlEventType.Load))
                {
                    return (_Actions.Script);
                }
                else if (object.ReferenceEquals(_Target, HtmlEventTarget.Window) && object.ReferenceEquals(_Type, HtmlEventType.DOMReady))
                {
                    return ("YAHOO.util.Event.onDOMReady(function() {" + _Actions.Script + "});");
                }
                else
                {
                    // The target string is passed again after the handler, and the library hands
                    // that extra argument to the handler as id; target and type are inserted
                    // without escaping.
                    return ("YAHOO.util.Event.addListener('" + (string)_Target + "', '" + (string)_Type + "', function(e, id) {" + _Actions.Script + "}, '" + (string)_Target + "');");
                }
            }
        }

        private HtmlEventTarget _Target;
        private HtmlEventType _Type;
        private HtmlEventActions _Actions;

        public HtmlEvent(HtmlEventTarget target, HtmlEventType type, HtmlEventActions actions)
        {
            _Target = target;
            _Type = type;
            _Actions = actions;
        }
    }
}
