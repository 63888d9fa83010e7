/*
 * Declares the Column child type for XLSX queries and a template that lists the worksheet names of
 * a legacy XLS workbook, read through Koogra's Excel reader. Execute combines Path and FileName,
 * refreshes that file from Url when one is set and opens the workbook. It then feeds one
 * single-value String row per sheet, in the workbook's Sheets order, into a DataBufferBuilder
 * between BeginLoadData and EndLoadData, which fills Results and ResultsIndex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Net.SourceForge.Koogra.Excel;
using Dralenex.Select.Query.XlsFile;
using Dralenex.Select.Query.XlsxFile;
using Dralenex.System;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query.XlsxFile
{
    /// <summary>
    /// Column element for XlsxFile queries; it adds nothing to the base column, and its distinct
    /// type is the one XlsxFileProperties accepts as its child template.
    /// </summary>
    [Template("Select.Query.XlsxFile/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
    {
    }
}

namespace Dralenex.Select.Query
{
    /// <summary>
    /// Produces one row per worksheet, holding only the sheet's name; the prohibited attributes
    /// match the buffer options that Execute fixes instead of taking from the properties.
    /// </summary>
    [Template("Select.Query/XlsFile.Worksheets")]
    [ProhibitedTemplateAttributes("Group", "DefaultSelect", "AutoSelect", "IgnoreTypeConversionErrors", "TransposeColumns")]
    public sealed class XlsFileWorksheetsProperties : QueryElementProperties
    {
        [TemplateDocumentation("A string value that specifies the path to the XLS file.")]
        [RequiredTemplateAttribute]
        public string Path;

        [RequiredTemplateAttribute]
        [TemplateDocumentation("A string value that specifies the name of the XLS file.")]
        public string FileName;

        [TemplateDocumentation("A string value that specifies the url of the XLS file. Data from urls is downloaded and cached in the file specified by the Path and FileName attributes.")]
        [OptionalTemplateAttribute]
        public string Url;

        [TemplateDocumentation("A numeric value (default = 1) that indicates how many minutes should elapse before the url is checked for new data.")]
        [OptionalTemplateAttribute]
        public int UrlExpiration = 1;

        [TemplateDocumentation("A string value that specifies the name of the worksheets column in the result set. If name is not specified, the column is named 'Worksheet'.")]
        [OptionalTemplateAttribute]
        public string Name;

        [TemplateDocumentation("A true/false value that indicates whether the worksheets column is sorted.")]
        [OptionalTemplateAttribute]
        public bool? Sort;

        [TemplateDocumentation("A true/false value that indicates whether the worksheets column is sorted in descending order.")]
        [OptionalTemplateAttribute]
        public bool? SortDescending;

        [TemplateDocumentation("A list of text values that specify the data filters for the worksheets column.")]
        [OptionalTemplateAttribute]
        public List<string> Filters;

        [TemplateDocumentation("A true/false value (default = true) that indicates whether the filters values should be parsed.")]
        [OptionalTemplateAttribute]
        public bool? ParseFilters;

        /// <summary>
        /// Path combined with FileName by Execute; it is the download target and the file the
        /// workbook is read from.
        /// </summary>
        public string PathAndFileName;

        public sealed class Interpreter : TemplateInterpreter<XlsFileWorksheetsProperties>
        {
            public override XlsFileWorksheetsProperties Execute(Template template, XlsFileWorksheetsProperties xlsFileWorksheets, ITemplateContext context)
            {
                xlsFileWorksheets.PathAndFileName = global::System.IO.Path.Combine(xlsFileWorksheets.Path, xlsFileWorksheets.FileName);

                if (xlsFileWorksheets.Url != null)
                    ExecuteUrl(xlsFileWorksheets.Url, context, xlsFileWorksheets.PathAndFileName, xlsFileWorksheets.UrlExpiration, "xls");

                // Opened from the file that ExecuteUrl writes when Url is set, so that call must
                // come first.
                Workbook workbook = new Workbook(xlsFileWorksheets.PathAndFileName);

                List<string> headings = new List<string>() { "Worksheet" };
                List<DataType> dataTypes = new List<DataType>() { DataType.String };

                // Name changes only the displayed column name; SourceName stays 'Worksheet' to
                // match the single heading, and the template's filter and sort options apply to
                // this column.
                var worksheet = new ColumnProperties 
                {
                    Name = xlsFileWorksheets.Name ?? "Worksheet", 
                    SourceName = "Worksheet",
                    Filters = xlsFileWorksheets.Filters,
                    ParseFilters = xlsFileWorksheets.ParseFilters,
                    Sort = xlsFileWorksheets.Sort,
                    SortDescending = xlsFileWorksheets.SortDescending
                };

                // Fixed positional options: DefaultSelect true, AutoSelect false, Group false and
                // TransposeColumns false.
                DataBufferBuilder buffer = new DataBufferBuilder(
                    headings, 
                    dataTypes, 
                    new List<Dralenex.Select.Query.ColumnProperties> { worksheet }, 
                    true, 
                    false, 
                    xlsFileWorksheets.AutoFilter, 
                    xlsFileWorksheets.AutoSort, 
                    xlsFileWorksheets.RowFilter, 
                    false, 
                    false,
                    xlsFileWorksheets.UserAccessCriteriaType,
                    context);

                buffer.BeginLoadData(xlsFileWorksheets.SampleOnly, xlsFileWorksheets.SampleSize);

                // With SchemaOnly no sheet names are read, but EndLoadData still assigns Results
                // and ResultsIndex. Otherwise sheets are read by index, and a false from LoadData
                // stops the scan before the remaining sheets.
                if (!xlsFileWorksheets.SchemaOnly)
                    for (int i = 0; i < workbook.Sheets.Count; i++)
                    {
                        // note that the order of the fields much match the order of the headings
                        object[] row = new object[] { 
                            workbook.Sheets[i].Name };

                        DataSource.NormalizeRow(row, xlsFileWorksheets.Trim);

                        if (!buffer.LoadData(row, xlsFileWorksheets.IgnoreTypeConversionErrors))
                            break;
                    }

                buffer.EndLoadData(out xlsFileWorksheets.Results, out xlsFileWorksheets.ResultsIndex);

                return xlsFileWorksheets;
            }
        }
    }
}
