/*
 * Holds an ordered list of HtmlEventAction objects and renders them as one script for HtmlEvent. A
 * single action or an array converts to it implicitly. Script appends each action's script in list
 * order, separated by spaces, and null entries add no script of their own.
 */
namespace Dralenex.Present.Util
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text;

    public sealed class HtmlEventActions
    {
        public static implicit operator HtmlEventActions(HtmlEventAction action) { return new HtmlEventActions(action); }
        public static implicit operator HtmlEventActions(HtmlEventAction[] actions) { return new HtmlEventActions(actions); }

        public void Add(HtmlEventAction action) { _Actions.Add(action); }

        public String Script
        {
            get
            {
                StringBuilder script = new StringBuilder();
                foreach (HtmlEventAction action in _Actions)
                {
                    if (script.Length > 0) { script.Append(' '); }
                    if (action != null) { script.Append(action.Script); }
                }
                return script.ToString();
            }
        }

        private List<HtmlEventAction> _Actions;

        public HtmlEventActions() { _Actions = new List<HtmlEventAction>(); }
        public HtmlEventActions(params HtmlEventAction[] actions) : this() { _Actions.AddRange(actions); }
    }
}
