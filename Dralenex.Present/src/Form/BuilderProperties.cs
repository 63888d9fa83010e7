/*
 * Template properties for a Present.Form/Builder element, bound by the data-template interpreter,
 * where Write simply forwards to WriteBuilder.
 */
using System;
using System.Collections.Generic;

using Dralenex;
using Dralenex.System;

using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
    [Template("Present.Form/Builder", InterpreterType = typeof(DataTemplateInterpreter))]
    public class BuilderProperties : TemplateProperties
    {
        [OptionalTemplateAttribute]
        public String Title;
        [OptionalTemplateAttribute]
        public bool Required = true;

        public Dictionary<String, Object> Properties;

        public void Write(ITemplateContext context, HtmlWriter html)
        {
            this.WriteBuilder(context, html);
        }

        /// <summary>
        /// The base body writes nothing, so any builder output has to come from an override of this
        /// method.
        /// </summary>
        public virtual void WriteBuilder(ITemplateContext context, HtmlWriter html)
        {
        }
    }
}
