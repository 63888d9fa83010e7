/*
 * Binds the inner text of a Present.Form/Help template element to Value through the data-template
 * interpreter.
 */
using Dralenex;
using Dralenex.System;
using Dralenex.Xml;

using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
    [Template("Present.Form/Help", InterpreterType = typeof(DataTemplateInterpreter))]
    public class HelpProperties : TemplateProperties
    {
        [TemplateInnerText]
        public string Value;        
    }
}
