/*
 * Each nested class renders one client-side step as a JavaScript statement through its Script
 * override, and HtmlEventActions joins these statements. The base Script throws
 * NotSupportedException, so only subclasses that override it can be rendered. A plain string
 * converts implicitly into an EvaluateScript, which escapes the text and passes it to the client
 * function Dralenex.Present.Util.HtmlEventAction.evaluateScript. The other actions build their
 * statement directly from their constructor arguments.
 */
namespace Dralenex.Present.Util
{
    using global::System;
    using global::System.Text;

    public class HtmlEventAction
    {
        public sealed class EvaluateScript : HtmlEventAction
        {
            public static implicit operator HtmlEventAction.EvaluateScript(string s) { return new HtmlEventAction.EvaluateScript(s); }

            public override string Script
            {
                get
                {
                    // Replace the following two characters to prepare the script for JavaScript string parsing.
                    // -  \  -->  \\
                    // -  '  -->  \'
                    StringBuilder script = new StringBuilder();
                    // Example: the text a'b\c becomes a\'b\\c inside the single-quoted argument.
                    foreach (var c in _Script)
                    {
                        if (c == '\\' || c == '\'') { script.Append('\\'); }
                        script.Append(c);
                    }

                    return ("Dralenex.Present.Util.HtmlEventAction.evaluateScript('" + script.ToString() + "');");
                }
            }

            private string _Script;

            public EvaluateScript(string script) { _Script = script; }
        }

        public sealed class CallFunction : HtmlEventAction
        {
            public override string Script
            {
                get
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(_FunctionName);
                    sb.Append("(");
                    // Parameters are inserted verbatim, so they must already be JavaScript
                    // expressions: CallFunction("show", "1", "'x'") gives show(1, 'x'); and no
                    // parameters give show();.
                    for (int i = 0; i < _Parameters.Length; i++)
                    {
                        if (i > 0) { sb.Append(", "); }
                        sb.Append(_Parameters[i]);
                    }
                    sb.Append(");");
                    return sb.ToString();
                }
            }

            private string _FunctionName;

            private string[] _Parameters;

            public CallFunction(string functionName, params string[] parameters) { _FunctionName = functionName; _Parameters = parameters; }
        }

        public sealed class Callback : HtmlEventAction
        {
            private string _ServerMethodName;

            private string[] _ParameterNames;
            private string _ReturnVariableName;

            public Callback(string serverMethodName, string[] parameterNames, string returnVariableName)
            {
                _ServerMethodName = serverMethodName;
                _ParameterNames = parameterNames;
                _ReturnVariableName = returnVariableName;
            }
        }

        public sealed class Navigate : HtmlEventAction
        {            
            public override string Script
            {
                get
                {
                    // _Url is inserted as an expression, not a quoted string, so a literal address
                    // must carry its own quotes, e.g. "'/home'".
                    return ("window.location.href = " + _Url + ";");
                }
            }

            private string _Url;

            public Navigate(string url) { _Url = url; }
        }

        public sealed class SetFormValue : HtmlEventAction
        {            
            public override string Script
            {
                get
                {
                    // Only the value is escaped for backslashes and single quotes; the form id and
                    // field name go in as they are.
                    return ("document.getElementById('" + _FormID + "').elements['" + _Name + "'].value = '" + _Value.Replace("\\", "\\\\").Replace("'", "\\'") + "';");
                }
            }

            private string _FormID;
            private string _Name;
            private string _Value;

            public SetFormValue(string formID, string name, string value) { _FormID = formID; _Name = name; _Value = value; }
        }

        public sealed class SubmitForm : HtmlEventAction
        {
            public override string Script
            {
                get
                {
                    return ("document.getElementById('" + _FormID + "').submit();");
                }
            }

            private string _FormID;

            public SubmitForm(string formID) { _FormID = formID; }
        }

        public static implicit operator HtmlEventAction(string s) { return new HtmlEventAction.EvaluateScript(s); }

        public virtual string Script { get { throw new NotSupportedException(); } }
    }
}
