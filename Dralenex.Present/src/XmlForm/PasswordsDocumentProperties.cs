/*
 * Defines the passwords document for the XML form. Its location, file name, name, namespace URI
 * and schema are fixed, so a template supplies only its elements, its attributes and optionally a
 * namespace prefix.
 */
using System;
using System.Collections.Generic;
using Ionic.Zip;
using Dralenex.System;
using Dralenex.Present.Menu;
using Dralenex.Present.Util;
using Dralenex.Present.Form;

namespace Dralenex.Present.XmlForm
{
  /// <summary>
  /// The attributes that Initialize fixes are prohibited in the template, since any value given
  /// there would be overwritten.
  /// </summary>
  [Template("Present.XmlForm/Document.Passwords")]
  [TemplateChildren(typeof(Document.ElementProperties), typeof(Document.AttributeProperties))]
  [ProhibitedTemplateAttributes("Path", "FileName", "Name", "DefaultNamespaceUri", "SchemaPath", "SchemaFileName")]
  public class PasswordsDocumentProperties : DocumentProperties
  {
    public sealed class Interpreter : TemplateInterpreter<PasswordsDocumentProperties>
    {
      /// <summary>
      /// Collects the element and attribute children into fresh lists, then calls
      /// AddNamespaceAndSchemaAttributes once both lists are built.
      /// </summary>
      public override PasswordsDocumentProperties Execute(Template template, PasswordsDocumentProperties document, ITemplateContext context)
      {
        document.Elements = new List<Document.ElementProperties>(ExecuteChildren<Document.ElementProperties>(template, context));
        document.Attributes = new List<Document.AttributeProperties>(ExecuteChildren<Document.AttributeProperties>(template, context));
        document.AddNamespaceAndSchemaAttributes();
        return document;
      }
    }

    /// <summary>
    /// base.Initialize runs first, so the fixed values below replace whatever it set. Only
    /// DefaultNamespacePrefix comes from the template, and it falls back to "ss" when blank or
    /// whitespace.
    /// </summary>
    public override void Initialize(Template template, ITemplateContext context)
    {
      base.Initialize(template, context);
      // Values that must be set even if not specified
      Path = Root.FilePath;
      FileName = "Passwords.xml";
      Name = "Passwords";
      if (String.IsNullOrWhiteSpace(DefaultNamespacePrefix))
      {
        DefaultNamespacePrefix = "ss";
      }
      DefaultNamespaceUri = "http://telvato.com/suite/passwords";
      SchemaPath = Root.FilePath;
      SchemaFileName = "Passwords.xsd";
    }
  }
}
