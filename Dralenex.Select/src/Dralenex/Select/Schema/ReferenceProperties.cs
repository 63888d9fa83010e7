/*
 * Holds the settings of a reference column filled from a "Select.Schema/Reference" element, with
 * DataTemplateInterpreter as its interpreter. A reference is a column whose value comes from a url
 * script rather than from the result set. Name and Url are the only required attributes. The
 * display settings largely mirror ColumnProperties. Unlike that type, it has no filter, group,
 * total, sort, aggregate or assist settings, and it adds a Type for the value. The nullable fields
 * stay null when their attributes are absent.
 */
using Dralenex.Select.Util;
using Dralenex.System;

namespace Dralenex.Select.Schema {
  [TemplateAttribute("Select.Schema/Reference", InterpreterType = typeof(DataTemplateInterpreter))]
  public class ReferenceProperties : TemplateProperties {
    
    [TemplateDocumentationAttribute("A string that specifies the name of the reference (ex. Name=\"Reference1\").")]
    [RequiredTemplateAttribute]
    public string Name;
    
    /// <summary>
    /// Four options are declared: Boolean, String, Date and Number. None of them is marked with the
    /// extra true argument used for defaults elsewhere, so an omitted Type is left null.
    /// </summary>
    [TemplateAttributeOption("Boolean")]
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies the data type of the reference (ex. Type=\"Number\").")]
    [TemplateAttributeOption("String")]
    [TemplateAttributeOption("Date")]
    [TemplateAttributeOption("Number")]
    public string Type;

    /// <summary>
    /// Required, so every reference must supply a script. Per its documentation, the script runs
    /// once per row, and each row's returned value fills the column.
    /// </summary>
    [TemplateDocumentationAttribute("A script that specifies the reference url. This url will be executed for each row and the returned value will appear in the column.")]
    [RequiredTemplateAttribute]
    public ScriptClosure Url;
    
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
    /// A nullable decimal, so fractional widths can be held and an omitted width stays null.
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
    /// Nullable, so null (not given) differs from an explicit 0.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A number that specifies the number of decimal places diplayed for numeric values (ex. DecimalPlaces=\"2\").")]
    public int? DecimalPlaces;

    /// <summary>
    /// Display and Fixed are tri-state: true, false, or null when the attribute is absent.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether the column is displayed (ex. Display=\"N\").")]
    public bool? Display;

    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A true/false value that indicates whether the column is fixed (ex. Fixed=\"Y\"). If a column is fixed, the column and all columns to the left do not scroll horizontally.")]
    public bool? Fixed;

    /// <summary>
    /// Kept as a free string; no attribute-option list restricts it to the documented values.
    /// </summary>
    [OptionalTemplateAttributeAttribute]
    [TemplateDocumentationAttribute("A string that specifies how the column is presented in a chart. Valid values are Chart, Series, X, Y, and None.")]
    public string Chart;
  }
}
