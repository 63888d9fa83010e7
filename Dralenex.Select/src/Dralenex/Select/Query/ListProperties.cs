/*
 * Builds a single-column result set from the literal Values list of a List template element. Every
 * value starts in a source column called "Value", typed as String, and the one ColumnProperties
 * entry renames it to Name, can convert it to Type, and carries the filter and sort settings. The
 * Interpreter feeds one row per value through a DataBufferBuilder and stores what the builder
 * produces in Results and ResultsIndex. DefaultSelect, AutoSelect and TransposeColumns are passed
 * to the builder as fixed literals (true, false, false), which is why the class prohibits them as
 * template attributes.
 */
using System;
using System.Collections.Generic;
using Dralenex.Select.Util;
using Dralenex.System;

namespace Dralenex.Select.Query
{
  [TemplateAttribute("Select.Query/List")]
  [ProhibitedTemplateAttributes("DefaultSelect", "AutoSelect", "TransposeColumns")]
  public sealed class ListProperties : QueryElementProperties
  {
    [RequiredTemplateAttribute]
    [TemplateDocumentation("A string value that specifies the name of the column in the result set.")]
    public string Name;

    [OptionalTemplateAttribute]
    [TemplateDocumentation("A string value that specifies the data type of the column in the result set (ex. Type=\"Number\"). "
      + "If necessary, source data will be converted to the specified type.")]
    public string Type;

    [OptionalTemplateAttribute]
    [TemplateDocumentation("A true/false value that indicates whether the column is sorted.")]
    public bool? Sort;

    [OptionalTemplateAttribute]
    [TemplateDocumentation("A true/false value that indicates whether the column is sorted in descending order.")]
    public bool? SortDescending;

    [OptionalTemplateAttribute]
    [TemplateDocumentation("A list of text values that specify the data filters for the column.")]
    public List<string> Filters;

    [OptionalTemplateAttribute]
    [TemplateDocumentation("A true/false value (default = true) that indicates whether the filters values should be parsed.")]
    public bool? ParseFilters;

    [RequiredTemplateAttributeAttribute]
    public List<object> Values;

    #region Class ListProperties.Interpreter

    public sealed class Interpreter : TemplateInterpreter<ListProperties>
    {
      public override ListProperties Execute(Template template, ListProperties list, ITemplateContext context)
      {
        // Create a DataBufferBuilder instance
        string[] columnNames = { "Value" };
        DataType[] columnTypes = { DataType.String };
        // The column properties map the fixed source column "Value" onto the caller's column name,
        // so the builder always sees the same source schema whatever Name or Type the template
        // gives.
        ColumnProperties columnProperties = new ColumnProperties();
        columnProperties.Name = list.Name;
        columnProperties.Type = list.Type;
        columnProperties.SourceName = "Value";
        columnProperties.Filters = list.Filters;
        columnProperties.ParseFilters = list.ParseFilters;
        columnProperties.Sort = list.Sort;
        columnProperties.SortDescending = list.SortDescending;

        DataBufferBuilder dataBufferBuilder = new DataBufferBuilder(
          new List<string>(columnNames),
          new List<DataType>(columnTypes),
          new List<ColumnProperties>(new[] { columnProperties }),
          true,
          false,
          list.AutoFilter,
          list.AutoSort,
          list.RowFilter,
          list.Group,
          false,
          list.UserAccessCriteriaType,
          context);

        // BeginLoadData must come before any LoadData call and is paired with the EndLoadData call
        // below.
        dataBufferBuilder.BeginLoadData(list.SampleOnly, list.SampleSize);

        // When SchemaOnly is set or Values is null, no rows are loaded, but EndLoadData still
        // runs, so Results holds the column definition with zero rows.
        if (!list.SchemaOnly && list.Values != null)
        {
          foreach (object valueObject in list.Values)
          {
            // Each value becomes a one-element row that matches the single "Value" column; for
            // example, Values ["a", 3] load as the rows ["a"] and [3].
            object[] row = new[] { valueObject };
            DataSource.NormalizeRow(row, list.Trim);
            // A false return from LoadData ends the loop, so the remaining values are not loaded.
            if (!dataBufferBuilder.LoadData(row, list.IgnoreTypeConversionErrors))
              break;
          }
        }

        dataBufferBuilder.EndLoadData(out list.Results, out list.ResultsIndex);

        return list;
      }
    }

    #endregion
  }
}
