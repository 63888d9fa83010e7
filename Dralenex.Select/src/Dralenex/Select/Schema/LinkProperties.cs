/*
 * Holds the settings of a link column filled from a "Select.Schema/Link" element, with
 * DataTemplateInterpreter as its interpreter. Name is the only required attribute, and it may
 * double as the name of a column in the result set. Both destinations, Url and TitleUrl, are
 * scripts rather than plain strings.
 */
using Dralenex.Select.Util;
using Dralenex.System;

namespace Dralenex.Select.Schema {
  [TemplateAttribute("Select.Schema/Link", InterpreterType = typeof(DataTemplateInterpreter))]
  public class LinkProperties : TemplateProperties {
    
    [TemplateDocumentationAttribute("A string that specifies the name of the link and optionally refers to the name of the column in the result set (ex. Name=\"Link1\").")]
    [RequiredTemplateAttribute]
    public string Name;

    [TemplateDocumentationAttribute("A string that specifies the link text. If the link text is not specified, the link name is used.")]
    [OptionalTemplateAttributeAttribute]
    public string Text;

    /// <summary>
    /// A ScriptClosure, so the destination is computed by a script; per the documentation, a script
    /// that returns null leaves the column empty.
    /// </summary>
    [TemplateDocumentationAttribute("A script that specifies the link destination. If the link url is not specified, the value of the column refered to by the link name is used. If the script returns null (ex. Url=\"{}\") the column will be empty.")]
    [OptionalTemplateAttributeAttribute]
    public ScriptClosure Url;
    
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the title of the column. Use vertical bars (|) to indicate preferred line breaks (ex. Title=\"Column 1\").")]
    public string Title;
    
    /// <summary>
    /// Also a script, though its documentation text calls it a string.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies link destination of the title of the column.")]
    public ScriptClosure TitleUrl;
    
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the link target (ex. Target=\"_blank\").")]
    public string Target;
    
    /// <summary>
    /// Nullable, so it stays null unless a Width attribute is given.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A number that specifies the width in characters of the column (ex. Width=\"8\").")]
    public decimal? Width;
  }
}
