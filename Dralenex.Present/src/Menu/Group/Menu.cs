/*
 * Declares data classes for menu link templates, each bound by a Template attribute to a template
 * name and DataTemplateInterpreter, with fields marked required or optional. The dynamic-links
 * class holds ScriptClosure fields and a list of alternate links, while two same-named
 * alternate-link classes differ only in field types.
 */
using System;
using Dralenex.System;

namespace Dralenex.Present.Menu.Group
{
    [Template("Present.Menu.Group/DynamicLinks", InterpreterType=typeof(DataTemplateInterpreter))]
    [TemplateChildren(typeof(DynamicLinks.AlternateLinkProperties))]
    public class DynamicLinksProperties : LinkElementProperties
    {
        [OptionalTemplateAttribute]
        public ScriptClosure Include;

        [RequiredTemplateAttribute]
        public ScriptClosure Description;

        [RequiredTemplateAttribute]
        public ScriptClosure Url;

        [OptionalTemplateAttribute]
        public ScriptClosure Tooltip;
        
        [OptionalTemplateAttribute]
        public ScriptClosure Target;
        
        /// <summary>
        /// This resolves to the class in namespace Dralenex.Present.Menu.Group.DynamicLinks, the
        /// same type named in TemplateChildren above, and not the Link variant.
        /// </summary>
        public global::System.Collections.Generic.List<DynamicLinks.AlternateLinkProperties> AlternateLinks;
    }
}

namespace Dralenex.Present.Menu.Group.Link
{
    [Template("Present.Menu.Group.Link/AlternateLink", InterpreterType=typeof(DataTemplateInterpreter))]
    public class AlternateLinkProperties : TemplateProperties
    {
        [RequiredTemplateAttribute]
        public String Description;
        
        [RequiredTemplateAttribute]
        public String Url;
        
        [OptionalTemplateAttribute]
        public String Target;
    }
}

namespace Dralenex.Present.Menu.Group.DynamicLinks
{
    [Template("Present.Menu.Group.DynamicLinks/AlternateLink", InterpreterType=typeof(DataTemplateInterpreter))]
    public class AlternateLinkProperties : TemplateProperties
    {
        [RequiredTemplateAttribute]
        public String Description;
        
        /// <summary>
        /// Unlike the Link variant, Url and Target here are ScriptClosure values, while Description
        /// stays a String.
        /// </summary>
        [RequiredTemplateAttribute]
        public ScriptClosure Url;
        
        [OptionalTemplateAttribute]
        public ScriptClosure Target;
    }
}
