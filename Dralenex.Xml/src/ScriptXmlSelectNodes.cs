/*
 * Builds script source text from a template instead of taking it from a Value attribute, which is
 * why Value is prohibited. The interpreter writes one line for an optional Name child, which calls
 * Xml.SelectNodeNames, and one line for each Attribute child, which calls Xml.SelectNodes. Every
 * line shares the parent's Path, FileName, Url, XPath and namespace lists, and names its variable
 * from IdentifierPrefix joined with the child's identifier. The finished text goes into Value.
 * ScriptTemplateXmlSelectNodesProperties instead takes Path and FileName from a template Url below
 * Root.FilePath, and fixes the namespace prefix ss to the template namespace.
 */
using System.Collections.Generic;
using System.Text;

using Dralenex.System;

namespace Dralenex.Xml
{
    namespace ScriptXmlSelectNodes
    {
        [Template("Xml.Script.XmlSelectNodes/Name", InterpreterType = typeof(DataTemplateInterpreter))]
        public class NameProperties : TemplateProperties
        {
            [RequiredTemplateAttribute]
            public Identifier Identifier;
        }

        [Template("Xml.Script.XmlSelectNodes/Attribute", InterpreterType = typeof(DataTemplateInterpreter))]
        public class AttributeProperties : TemplateProperties
        {
            [RequiredTemplateAttribute]
            public string Name;
            [OptionalTemplateAttribute]
            public string Type;
            [OptionalTemplateAttribute]
            public Identifier Identifier;
            [OptionalTemplateAttribute]
            public Script Default;
        }
    }

    [Template("Xml/Script.XmlSelectNodes")]
    [TemplateChildren(typeof(ScriptXmlSelectNodes.NameProperties), typeof(ScriptXmlSelectNodes.AttributeProperties))]
    [TemplateDocumentation("Defines a script to select names and attributes of xml nodes.")]
    [ProhibitedTemplateAttributes("Value")]
    public class ScriptXmlSelectNodesProperties : ScriptProperties
    {
        [OptionalTemplateAttribute]
        public string Path;
        [OptionalTemplateAttribute]
        public string FileName;
        [OptionalTemplateAttribute]
        public Url Url;

        [OptionalTemplateAttribute]
        public Script XPath;
        [OptionalTemplateAttribute]
        public List<string> NamespacePrefixes;
        [OptionalTemplateAttribute]
        public List<string> NamespaceUris;

        [OptionalTemplateAttribute]
        public Identifier IdentifierPrefix;

        public class Interpreter : TemplateInterpreter<ScriptXmlSelectNodesProperties>
        {
            /// <summary>
            /// Each argument goes into the call as the text returned by Quote(true); only XPath is
            /// a Script, and the other arguments are wrapped in ScriptValue first.
            /// </summary>
            public override ScriptXmlSelectNodesProperties Execute(Template template, ScriptXmlSelectNodesProperties xmlSelectNodes, ITemplateContext context)
            {
                ScriptXmlSelectNodes.NameProperties NameProperties = ExecuteChild<ScriptXmlSelectNodes.NameProperties>(template, context);

                List<ScriptXmlSelectNodes.AttributeProperties> AttributesProperties = new List<ScriptXmlSelectNodes.AttributeProperties >(ExecuteChildren<ScriptXmlSelectNodes.AttributeProperties>(template, context));

                StringBuilder Value = new StringBuilder();
                if (NameProperties != null)
                {
                    // With prefix p_ and Name identifier n, this line begins "p_n"
                    // {Xml.SelectNodeNames( and ends )} followed by a newline.
                    Value.Append("\"" + (string)xmlSelectNodes.IdentifierPrefix + NameProperties.Identifier.Value + "\" ");
                    Value.Append("{");
                    Value.Append("Xml.SelectNodeNames(" +
                        new ScriptValue(xmlSelectNodes.Path).Quote(true) + ", " +
                        new ScriptValue(xmlSelectNodes.FileName).Quote(true) + ", " +
                        new ScriptValue(xmlSelectNodes.Url).Quote(true) + ", " +
                        xmlSelectNodes.XPath.Quote(true) + ", " +
                        new ScriptValue(xmlSelectNodes.NamespacePrefixes).Quote(true) + ", " +
                        new ScriptValue(xmlSelectNodes.NamespaceUris).Quote(true) +
                        ")");
                    Value.Append("}");
                    Value.Append("\n");
                }

                foreach (ScriptXmlSelectNodes.AttributeProperties AttributeProperties in AttributesProperties)
                {
                    // When the identifier's value is null, the attribute name is used. With prefix
                    // p_, Name id and Type int, the line becomes "p_id" {Xml.SelectNodes(path,
                    // file, url, {xpath, '/@id'}, prefixes, uris)} as int.
                    Value.Append("\"" + (string)xmlSelectNodes.IdentifierPrefix + (AttributeProperties.Identifier.Value ?? AttributeProperties.Name) + "\" ");
                    Value.Append("{");
                    Value.Append("Xml.SelectNodes(" +
                        new ScriptValue(xmlSelectNodes.Path).Quote(true) + ", " +
                        new ScriptValue(xmlSelectNodes.FileName).Quote(true) + ", " +
                        new ScriptValue(xmlSelectNodes.Url).Quote(true) + ", " +
                        "{" + xmlSelectNodes.XPath.Quote(true) + ", '/@" + AttributeProperties.Name + "'}, " +
                        new ScriptValue(xmlSelectNodes.NamespacePrefixes).Quote(true) + ", " +
                        new ScriptValue(xmlSelectNodes.NamespaceUris).Quote(true));
                    // The default argument is added only when a Default is given, so the call has
                    // either six or seven arguments.
                    if (AttributeProperties.Default != null)
                    {
                        Value.Append(", " + AttributeProperties.Default.Quote(true));
                    }
                    Value.Append(")}");
                    // The as clause is added only when Type contains text other than whitespace.
                    if (!string.IsNullOrWhiteSpace(AttributeProperties.Type))
                    {
                        Value.Append(" as " + AttributeProperties.Type);
                    }
                    Value.Append("\n");
                }

                xmlSelectNodes.Value = Value.ToString();

                if (xmlSelectNodes.Trace)
                {
                    Log.Value("XmlSelectNodes script created", xmlSelectNodes.Value);
                }

                return xmlSelectNodes;
            }
        }
    }

    [Template("Xml/Script.XmlSelectNodes.Template", InterpreterType = typeof(ScriptXmlSelectNodesProperties.Interpreter))]
    [TemplateChildren(typeof(ScriptXmlSelectNodes.NameProperties), typeof(ScriptXmlSelectNodes.AttributeProperties))]
    [ProhibitedTemplateAttributes("Value", "NamespacePrefixes", "NamespaceUris")]
    public class ScriptTemplateXmlSelectNodesProperties : ScriptXmlSelectNodesProperties
    {
        [OptionalTemplateAttribute]
        public Url Template;

        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);

            if (this.Template != null)
            {
                // The extension is set before ResourcePath and ResourceName are read, so the file
                // name comes out with .xml.
                this.Template.ResourceExtension = ".xml";

                if (!string.IsNullOrEmpty(this.Template.ResourcePath))
                {
                    // Slashes in the resource path are turned into the platform separator; on
                    // Windows, a path of Forms/Orders becomes Root.FilePath followed by
                    // Forms\Orders.
                    this.Path = Dralenex.System.Root.FilePath + this.Template.ResourcePath.Replace('/', global::System.IO.Path.DirectorySeparatorChar);
                }
                else
                {
                    this.Path = Dralenex.System.Root.FilePath;
                }

                this.FileName = this.Template.ResourceName;
            }

            // These are set in every case; because both attributes are prohibited on this
            // template, they cannot be given any other way.
            this.NamespacePrefixes = new List<string>(new string[] { "ss" });
            this.NamespaceUris = new List<string>(new string[] { "http://telvato.com/suite" });
        }
    }
}
