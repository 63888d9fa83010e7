/*
 * Holds the settings of one schema column, which the template engine fills from a
 * "Select.Schema/Column" element, with DataTemplateInterpreter as its interpreter.
 * SchemaProperties names this type as one of its allowed children. Name is the only attribute
 * marked required; every other field is optional. Most flags and numbers are nullable, so a field
 * that is never assigned stays null. This lets a reader tell an omitted attribute apart from an
 * explicit false or zero. Assist is the exception, because it is a plain bool with a starting
 * value.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Select.Schema {

  [TemplateAttribute("Select.Schema/Column", InterpreterType = typeof(DataTemplateInterpreter))]
  public class ColumnProperties : TemplateProperties {

    /// <summary>
    /// Required, so a column element without Name does not meet the template's rules; the other
    /// fields here can all be left out.
    /// </summary>
    [RequiredTemplateAttribute]
    [TemplateDocumentationAttribute("A string that refers to the name of the column in the result set (ex. Name=\"Column1\").")]
    public string Name;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the title of the column. Use vertical bars (|) to indicate preferred line breaks (ex. Title=\"Column 1\").")]
    public string Title;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the description of the column (ex. Description=\"The first column\"). Descriptions are displayed as tooltips on compose column headers and search form labels.")]
    public string Description;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the alignment of the title (ex. TitleAlignment=\"Center\"). Valid options are Left, Right, and Center.")]
    public string TitleAlignment;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the alignment of the values (ex. Alignment=\"Right\"). Valid options are Left, Right, and Center.")]
    public string Alignment;

    /// <summary>
    /// Stored as a nullable decimal, so it can hold a fractional width such as 7.5, and it stays
    /// null when the attribute is absent.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A number that specifies the width in characters of the column (ex. Width=\"8\").")]
    public decimal? Width;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the format of values.")]
    public string Format;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the format of values in an Excel spreadsheet.")]
    public string ExcelFormat;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the format of numeric values (ex. NumberFormat=\"#\"). Valid options are '0', '#', and '%'.")]
    public string NumberFormat;

    /// <summary>
    /// Nullable, so null (not given) is distinct from an explicit zero decimal places.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A number that specifies the number of decimal places diplayed for numeric values (ex. DecimalPlaces=\"2\").")]
    public int? DecimalPlaces;

    /// <summary>
    /// Filter, Group, Total and SortDescending are bool? fields, so each has three states: true,
    /// false, or null when the attribute was not given.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether the column can be filtered (ex. Filter=\"Y\").")]
    public bool? Filter;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether the column can be grouped (ex. Group=\"Y\").")]
    public bool? Group;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether the column can be totaled (ex. Total=\"Y\").")]
    public bool? Total;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether the column, if sorted, should initially be sorted in descending order (ex. SortDescending=\"Y\").")]
    public bool? SortDescending;

    /// <summary>
    /// A list, so a single column can name several other columns to aggregate with.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that refers to the names of other columns to aggregate with.")]
    public List<string> AggregateWith;

    /// <summary>
    /// Held as a ScriptClosure rather than a string, so the value is a script to run instead of
    /// literal link text.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A script that specifies the hyperlink when the column is aggregated on.")]
    public ScriptClosure Link;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether the column is displayed (ex. Display=\"N\").")]
    public bool? Display;

    /// <summary>
    /// Nullable like Display, so an unset value can be told apart from an explicit N.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether the column is fixed (ex. Fixed=\"Y\"). If a column is fixed, the column and all columns to the left do not scroll horizontally.")]
    public bool? Fixed;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies how the column is presented in a chart. Valid values are Chart, Series, X, Y, and None.")]
    public string Chart;

    /// <summary>
    /// Plain bool, so unlike the bool? flags above it has no unset state; the field starts as
    /// true.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether input assistance is enabled for the column (ex. Assist=\"N\"). Assistance is enabled by default.")]
    public bool Assist = true;

    /// <summary>
    /// Null when the attribute is omitted; the documented default then applies.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the url of the assist query (ex. AssistUrl=\"/select.xml\"). The default assist url is the current select template.")]
    public string AssistUrl;

    /// <summary>
    /// A list of column names; the current column is not required to appear in it.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A list of other columns to include in the assist query. The current column is always included.")]
    public List<string> AssistParameters;
  }
}
