/*
 * Holds dataset-level schema settings filled from a "Select/Schema" element: a title, chart
 * options, the builder type and builder urls, and a discussion url. It allows Column, Reference
 * and Link elements as children. It declares a typed list for each of those child kinds. All of
 * its string settings are optional. ChartType and BuildType also declare the options they accept.
 */
using System.Collections.Generic;
using Dralenex.Select.Schema;
using Dralenex.System;

namespace Dralenex.Select
{
  [TemplateChildrenAttribute(typeof(ColumnProperties), typeof(ReferenceProperties), typeof(LinkProperties))]
  [TemplateAttribute("Select/Schema", InterpreterType = typeof(DataTemplateInterpreter))]
  public class SchemaProperties : TemplateProperties
  {
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the title of the dataset.")]
    public string Title;
    
    /// <summary>
    /// Four options are declared. Only "Line" carries the extra true argument, which matches the
    /// documentation's listing of Line first.
    /// </summary>
    [TemplateAttributeOptionAttribute("Pie")]
    [TemplateAttributeOptionAttribute("Column")]
    [TemplateAttributeOptionAttribute("Bar")]
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the type of a chart to display for the dataset. Valid options are Line, Pie, Column and Bar.")]
    [TemplateAttributeOptionAttribute("Line", true)]
    public string ChartType;
    
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the title of a chart of the dataset.")]
    public string ChartTitle;
    
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the options of a chart of the dataset.")]
    public string ChartOptions;

    /// <summary>
    /// "Basic" carries the trailing true argument, as "Line" does for ChartType, and both options
    /// come with descriptions.
    /// </summary>
    [TemplateAttributeOptionAttribute("Basic", "Creates compose and search templates that provide basic features such as filtering and sorting, but not aggregation or comparison.", true)]
    [TemplateDocumentationAttribute("A string that specifies the type of builder to use for the compose and search templates (ex. BuildType=\"Advanced\").")]
    [OptionalTemplateAttributeAttribute]
    [TemplateAttributeOptionAttribute("Advanced", "Creates compose and search templates that provide advanced features such as aggregation and comparison.")]    
    public string BuildType;
    
    /// <summary>
    /// Plain strings, unlike the ScriptClosure urls on columns, so these urls are not
    /// script-evaluated by type.
    /// </summary>
    [TemplateDocumentationAttribute("A string that specifies the url of the build template for the compose template.")]
    [OptionalTemplateAttributeAttribute]
    public string BuildComposeUrl;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the url of the build template for the search template.")]
    public string BuildSearchUrl;

    [TemplateDocumentationAttribute("A string that specifies the url of the discussion page for this dataset.")]
    [OptionalTemplateAttributeAttribute]
    public string DiscussUrl;               
    
    /// <summary>
    /// Columns, References and Links carry no template-attribute markers, so they are not read from
    /// element attributes. Their element types match the three child types this class declares.
    /// </summary>
    public List<ColumnProperties> Columns;

    public List<ReferenceProperties> References;

    public List<LinkProperties> Links;
  }
}
