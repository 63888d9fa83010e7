/*
 * Reads XLSX workbooks through Koogra's Excel2007 reader into a DataBufferBuilder, either as a
 * one-column list of worksheet names or as rows of cell values from one worksheet. Each Execute
 * first combines Path and FileName and refreshes that file through ExecuteUrl when a Url is set.
 * It then opens the Workbook and builds parallel lists of headings and data types. Rows go through
 * BeginLoadData, one LoadData per row and EndLoadData, which fills Results and ResultsIndex. In
 * the cell reader, the data type chosen for a column before loading decides how each cell is
 * converted, and number formats are looked up once per style index through a cache that lives for
 * one Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Net.SourceForge.Koogra.Excel2007;
using Net.SourceForge.Koogra.Excel2007.OX;
using Dralenex.Select.Query.XlsxFile;
using Dralenex.Select.Util;
using Dralenex.System;
using System.Runtime.InteropServices;

namespace Dralenex.Select.Query
{
    /// <summary>
    /// Yields one String row per worksheet, holding the sheet's name. The attributes listed as
    /// prohibited match the buffer options that Execute fixes instead of taking from the
    /// properties.
    /// </summary>
    [Template("Select.Query/XlsxFile.Worksheets")]
    [ProhibitedTemplateAttributes("Group", "DefaultSelect", "AutoSelect", "IgnoreTypeConversionErrors", "TransposeColumns")]
    public sealed class XlsxFileWorksheetsProperties : QueryElementProperties
    {
        [TemplateDocumentation("A string value that specifies the path to the XLSX file.")]
        [RequiredTemplateAttribute]
        public string Path;

        [TemplateDocumentation("A string value that specifies the name of the XLSX file.")]
        [RequiredTemplateAttribute]
        public string FileName;

        [TemplateDocumentation("A string value that specifies the url of the XLSX file. Data from urls is downloaded and cached in the file specified by the Path and FileName attributes.")]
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
        /// Set by Execute to Path combined with FileName; any Url download is written here and the
        /// workbook is opened from it.
        /// </summary>
        public string PathAndFileName;

        public sealed class Interpreter : TemplateInterpreter<XlsxFileWorksheetsProperties>
        {
            public override XlsxFileWorksheetsProperties Execute(Template template, XlsxFileWorksheetsProperties xlsxFileWorksheets, ITemplateContext context)
            {
                xlsxFileWorksheets.PathAndFileName = global::System.IO.Path.Combine(xlsxFileWorksheets.Path, xlsxFileWorksheets.FileName);

                // Must run before the Workbook is constructed, since the workbook is read from the
                // file this call writes.
                if (xlsxFileWorksheets.Url != null)
                    ExecuteUrl(xlsxFileWorksheets.Url, context, xlsxFileWorksheets.PathAndFileName, xlsxFileWorksheets.UrlExpiration, "xls");

                Workbook workbook = new Workbook(xlsxFileWorksheets.PathAndFileName);

                // One heading and one type, in the same order as the single value in each row.
                List<string> headings = new List<string>() { "Worksheet" };
                List<DataType> dataTypes = new List<DataType>() { DataType.String };

                // Name changes only the displayed column name; SourceName stays 'Worksheet' so the
                // column still binds to the heading above, and the template's filter and sort
                // options apply to it.
                var worksheet = new ColumnProperties 
                {
                    Name = xlsxFileWorksheets.Name ?? "Worksheet", 
                    SourceName = "Worksheet",
                    Filters = xlsxFileWorksheets.Filters,
                    ParseFilters = xlsxFileWorksheets.ParseFilters,
                    Sort = xlsxFileWorksheets.Sort,
                    SortDescending = xlsxFileWorksheets.SortDescending
                };

                // Positional options, in the order used by XlsxFileProperties.Interpreter:
                // DefaultSelect true, AutoSelect false, Group false and TransposeColumns false.
                DataBufferBuilder buffer = new DataBufferBuilder(
                    headings,
                    dataTypes,
                    new List<ColumnProperties> { worksheet },
                    true,
                    false,
                    xlsxFileWorksheets.AutoFilter,
                    xlsxFileWorksheets.AutoSort,
                    xlsxFileWorksheets.RowFilter,
                    false,
                    false,
                    xlsxFileWorksheets.UserAccessCriteriaType,
                    context);

                // With SchemaOnly the loop is skipped, but EndLoadData still runs, so Results and
                // ResultsIndex are assigned even with no rows.
                buffer.BeginLoadData(xlsxFileWorksheets.SampleOnly, xlsxFileWorksheets.SampleSize);

                if (!xlsxFileWorksheets.SchemaOnly)
                    foreach (var item in workbook.GetWorksheets())
                    {
                        // note that the order of the fields much match the order of the headings
                        object[] row = new object[] {
                        item.Name };

                        DataSource.NormalizeRow(row, xlsxFileWorksheets.Trim);

                        // A false return ends the scan; the remaining sheets are not read.
                        if (!buffer.LoadData(row, xlsxFileWorksheets.IgnoreTypeConversionErrors))
                            break;
                    }

                buffer.EndLoadData(out xlsxFileWorksheets.Results, out xlsxFileWorksheets.ResultsIndex);

                return xlsxFileWorksheets;
            }
        }
    }

    /// <summary>
    /// Reads the cells of one worksheet as rows. Headings come from a header row or from child
    /// Column elements, and types are either all String or inferred from the first rows.
    /// </summary>
    [Template("Select.Query/XlsxFile")]
    [TemplateChildren(typeof(Dralenex.Select.Query.XlsxFile.ColumnProperties))]
    public sealed class XlsxFileProperties : QueryElementProperties
    {
        [RequiredTemplateAttribute]
        [TemplateDocumentation("A string value that specifies the path to the XLSX file.")]
        public string Path;

        [RequiredTemplateAttribute]
        [TemplateDocumentation("A string value that specifies the name of the XLSX file.")]
        public string FileName;

        [TemplateDocumentation("A string value that specifies the url of the XLSX file. Data from urls is downloaded and cached in the file specified by the Path and FileName attributes.")]
        [OptionalTemplateAttribute]
        public string Url;

        [TemplateDocumentation("A numeric value (default = 1) that indicates how many minutes should elapse before the url is checked for new data.")]
        [OptionalTemplateAttribute]
        public int UrlExpiration = 1;

        [TemplateDocumentation("A true/false value that indicates whether the first row of the XLSX file contains field names.")]
        [OptionalTemplateAttribute]
        public bool FirstRowContainsFieldNames;

        [TemplateDocumentation("A true/false value that indicates whether the first 32 rows of the XLSX file should be analyzed to determine the data type of each columns.")]
        [OptionalTemplateAttribute]
        public bool InferDataTypes = false;

        /// <summary>
        /// One-based; Execute turns it into a zero-based row index, so 0 and 1 both start at the
        /// first row.
        /// </summary>
        [TemplateDocumentation("A numeric value that indicates at which row number data starts. If StartRowNumber is not specified, the data is assumed to begin at the first row of the file.")]
        [OptionalTemplateAttribute]
        public int StartRowNumber;

        [TemplateDocumentation("A string value that specifies the name of the worksheet. If WorksheetName is not specified, the data is assumed to be on the first worksheet in the file.")]
        [OptionalTemplateAttribute]
        public string WorksheetName;

        public string PathAndFileName;

        /// <summary>
        /// Filled from child Column templates; if it is still empty once the headings are known,
        /// Execute adds one column per heading.
        /// </summary>
        public List<Dralenex.Select.Query.XlsxFile.ColumnProperties> Columns;

        public sealed class Interpreter : TemplateInterpreter<XlsxFileProperties>
        {
            /// <summary>
            /// Format string per cell style index, including null for styles with no usable format;
            /// it is recreated at the start of each Execute, so entries from one workbook are not
            /// reused for another.
            /// </summary>
            private Dictionary<uint, string> _Styles;

            /// <summary>
            /// Binding to the OLE Automation VarFormat function, which formats a VARIANT with a
            /// format string into a BSTR and returns an HRESULT that is negative on failure.
            /// </summary>
            [DllImport("oleaut32.dll")]
            public static extern int VarFormat(ref object o, [MarshalAs(UnmanagedType.BStr)] string format, int firstDay, int firstWeek, uint flags, [MarshalAs(UnmanagedType.BStr)] ref string output);

            public override XlsxFileProperties Execute(Template template, XlsxFileProperties xlsFile, ITemplateContext context)
            {
                _Styles = new Dictionary<uint, string>();

                xlsFile.PathAndFileName = global::System.IO.Path.Combine(xlsFile.Path, xlsFile.FileName);
                // Child Column templates run first, because they supply the headings when there is
                // no header row and the column options for the buffer.
                xlsFile.Columns = new List<Dralenex.Select.Query.XlsxFile.ColumnProperties>(ExecuteChildren<Dralenex.Select.Query.XlsxFile.ColumnProperties>(template, context));

                // Must run before the Workbook is opened, since the workbook is read from the file
                // this call writes.
                if (xlsFile.Url != null)
                    ExecuteUrl(xlsFile.Url, context, xlsFile.PathAndFileName, xlsFile.UrlExpiration, "xls");

                Workbook workbook = new Workbook(xlsFile.PathAndFileName);

                List<string> headings = new List<string>();
                List<DataType> dataTypes = new List<DataType>();
                Worksheet worksheet = null;

                // With WorksheetName null, the first sheet is chosen. Otherwise the first sheet
                // whose trimmed name matches, ignoring case, is chosen, and with no match the
                // first sheet is kept. Example: sheets ' Data ' and 'Summary' with WorksheetName
                // 'data' select ' Data '.
                foreach (Worksheet sheet in workbook.GetWorksheets())
                {
                    if (worksheet == null)
                        worksheet = sheet;

                    if (xlsFile.WorksheetName == null || xlsFile.WorksheetName.Equals(sheet.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        worksheet = sheet;
                        break;
                    }
                }

                // firstColumn stays 0 unless a header row is read, so without one the data is read
                // from the first column. Example: StartRowNumber 3 gives rowIndex 2.
                uint firstColumn = 0;
                uint rowIndex = (uint)xlsFile.StartRowNumber;
                if (rowIndex > 0)
                    rowIndex--;

                // Headings come from each cell of the header row, from the cell map's first to its
                // last column. A blank cell gets 'Column' plus its zero-based column index, e.g.
                // an empty cell at index 3 becomes 'Column3'. The header row is then skipped, so
                // data starts one row below it.
                if (xlsFile.FirstRowContainsFieldNames)
                {
                    worksheet.GetRow(rowIndex);
                    firstColumn = worksheet.CellMap.FirstCol;

                    for (uint column = firstColumn; column <= worksheet.CellMap.LastCol; column++)
                    {
                        string heading = (string)_GetCellValue(worksheet, rowIndex, column, DataType.String);
                        if (!string.IsNullOrWhiteSpace(heading))
                            headings.Add(heading.Trim());
                        else
                            headings.Add("Column" + column);
                    }

                    rowIndex++;
                }
                else
                    foreach (var column in xlsFile.Columns)
                        if (column.Value == null)
                            headings.Add(column.Name);

                // dataTypes gets exactly one entry per heading in the same order, so dataTypes[j]
                // matches row[j] during loading.
                for (uint columnIndex = 0; columnIndex < headings.Count; columnIndex++)
                {
                    // Inferred types are ranked: any text cell makes the column String, otherwise
                    // a date-formatted cell makes it Date, then Boolean, then Number. A column
                    // with no cells in the scanned rows falls back to String. The scan stops early
                    // when LastRow is below 32. Example: 31 date cells and one text cell give
                    // String.
                    if (xlsFile.InferDataTypes) // scan the first 32 rows to infer data types
                    {
                        bool stringApplies = false;
                        bool dateApplies = false;
                        bool booleanApplies = false;
                        bool numberApplies = false;

                        for (uint i = 0; i < Math.Min(32, worksheet.CellMap.LastRow); i++)
                        {
                            OXCell oxcell = worksheet.CellMap.GetCell(i + rowIndex, columnIndex + firstColumn);
                            if (oxcell != null)
                            {
                                OXCellType type = oxcell.Type;

                                if (type == OXCellType.String || type == OXCellType.SharedString || type == OXCellType.InlineString)
                                    stringApplies = true;
                                else if (type == OXCellType.Boolean)
                                    booleanApplies = true;
                                else
                                {
                                    // Cells that are neither text nor Boolean are told apart by
                                    // their format: a date-like format counts as Date, and
                                    // anything else, including no format, counts as Number.
                                    string format = _GetCellFormat(worksheet, oxcell);
                                    if (_IsDateFormat(format))
                                        dateApplies = true;
                                    else
                                        numberApplies = true;
                                }
                            }
                        }

                        if (stringApplies)
                            dataTypes.Add(DataType.String);
                        else if (dateApplies)
                            dataTypes.Add(DataType.Date);
                        else if (booleanApplies)
                            dataTypes.Add(DataType.Boolean);
                        else if (numberApplies)
                            dataTypes.Add(DataType.Number);
                        else
                            dataTypes.Add(DataType.String);
                    }
                    else
                        dataTypes.Add(DataType.String);
                }

                // With no child columns, one column is created per heading, each named after that
                // heading.
                if (xlsFile.Columns.Count == 0)
                    foreach (string heading in headings)
                        xlsFile.Columns.Add(new Dralenex.Select.Query.XlsxFile.ColumnProperties { Name = heading });

                // The ConvertAll delegate returns each item unchanged; it only retypes the list to
                // the base ColumnProperties that the buffer takes.
                DataBufferBuilder buffer = new DataBufferBuilder(
                    headings,
                    dataTypes,
                    new List<ColumnProperties>(xlsFile.Columns.ConvertAll<Dralenex.Select.Query.ColumnProperties>(delegate(XlsxFile.ColumnProperties v)
                    {
                        return v;
                    })),
                    xlsFile.DefaultSelect,
                    xlsFile.AutoSelect,
                    xlsFile.AutoFilter,
                    xlsFile.AutoSort,
                    xlsFile.RowFilter,
                    xlsFile.Group,
                    xlsFile.TransposeColumns,
                    xlsFile.UserAccessCriteriaType,
                    context);

                buffer.BeginLoadData(xlsFile.SampleOnly, xlsFile.SampleSize);

                // Reads from the data start through LastRow inclusive and skips rows the worksheet
                // reports as empty. Each row holds one value per heading, read from column j +
                // firstColumn and converted to dataTypes[j].
                if (!xlsFile.SchemaOnly)
                    for (uint i = rowIndex; i <= worksheet.CellMap.LastRow; i++)

                        if (!worksheet.IsEmpty(i))
                        {
                            // note that the order of the fields much match the order of the headings
                            object[] row = new object[headings.Count];

                            for (uint j = 0; j < row.Length; j++)
                                row[j] = _GetCellValue(worksheet, i, j + firstColumn, dataTypes[(int)j]);

                            DataSource.NormalizeRow(row, xlsFile.Trim);

                            // A false return stops reading; later rows are not loaded.
                            if (!buffer.LoadData(row, xlsFile.IgnoreTypeConversionErrors))
                                break;
                        }

                // Runs even when SchemaOnly skipped the row loop, so Results and ResultsIndex are
                // assigned either way.
                buffer.EndLoadData(out xlsFile.Results, out xlsFile.ResultsIndex);

                return xlsFile;
            }

            /// <summary>
            /// Returns the number format for a cell's style, computed once per StyleIndex and then
            /// served from _Styles. A GetFormat exception, a blank format or the text format '@'
            /// all give null, and that null is cached too. In kept formats the '_(' and '_)'
            /// sequences are removed, e.g. '_(#,##0_)' becomes '#,##0'.
            /// </summary>
            private string _GetCellFormat(Worksheet worksheet, OXCell oxcell)
            {
                string format;

                if (!_Styles.TryGetValue(oxcell.StyleIndex, out format))
                {
                    try
                    {
                        format = worksheet.Workbook.GetFormat(oxcell);
                    }
                    catch
                    {
                        format = null;
                    }

                    if (!string.IsNullOrWhiteSpace(format) && format != "@")
                        format = format.Replace("_(", "").Replace("_)", "");
                    else
                        format = null;

                    _Styles.Add(oxcell.StyleIndex, format);
                }

                return format;
            }

            /// <summary>
            /// Converts one cell to the column's data type and returns null when the cell map has
            /// no cell at that position. Number, Date and Boolean use the stored value when the
            /// cell's own type matches. Otherwise they parse the cell text with the current culture
            /// and give null when parsing fails. Any other data type gets the raw text.
            /// </summary>
            private object _GetCellValue(Worksheet worksheet, uint rowIndex, uint columnIndex, DataType dataType)
            {
                var oxcell = worksheet.CellMap.GetCell(rowIndex, columnIndex);
                if (oxcell == null)
                    return null;

                // String columns return the cell text run through VarFormat with the cell's format
                // when there is a format and the platform is Windows; otherwise the unformatted
                // text is returned.
                if (dataType == DataType.String)
                {
                    string value = worksheet.GetCellValue(oxcell);
                    string format = _GetCellFormat(worksheet, oxcell);
                    if (format != null)
                    {
                        object cellValue = value;
                        string formattedValue = null;
                        // A negative result is a failed HRESULT. In that case the raw cell text is
                        // returned instead of the formatted text, as it is off Windows, where there is no oleaut32.dll.
                        int result = Environment.OSVersion.Platform == PlatformID.Win32NT ? VarFormat(ref cellValue, format, 0, 0, 0, ref formattedValue) : -1;

                        if (result < 0)
                            return value;
                        else
                            return formattedValue;
                    }
                    else
                        return value;
                }
                else if (dataType == DataType.Number)
                {
                    // A Double cell's stored value is converted directly; other cell types fall
                    // back to parsing the text, so '12.5' stored as text still yields 12.5.
                    if (oxcell.Type == OXCellType.Double)
                        return Convert.ToDouble(oxcell.Value);

                    double value;

                    if (double.TryParse(worksheet.GetCellValue(oxcell), out value))
                        return value;
                    else
                        return null;
                }
                else if (dataType == DataType.Date)
                {
                    // A numeric cell is a day serial: the integer part counts days and the
                    // fraction is the time of day, e.g. 45000.5 is day 45000 plus 12 hours. Serial
                    // 0 means a time with no date and lands on DateTime.MinValue. Below 60, days
                    // count from the later base date and from 60 on from the earlier one, so
                    // serials 59 and 60 land on the same day and 61 follows it. Serials at or
                    // above 2958466 give null.
                    if (oxcell.Type == OXCellType.Double)
                    {
                        double value = Convert.ToDouble(oxcell.Value);
                        double dDateOffset = Math.Truncate(value);
                        double dTimeOffset = 24 * (value - dDateOffset);
                        DateTime date;

                        if (dDateOffset == 0)
                            date = DateTime.MinValue;
                        else if (dDateOffset < 60)
                            date = new DateTime(1899, 12, 31);
                        else if (dDateOffset < 2958466)
                            date = new DateTime(1899, 12, 30);
                        else
                            return null;

                        date = date.AddDays(dDateOffset);

                        // Only a positive fraction adds hours, e.g. 0.25 adds 6 hours.
                        if (dTimeOffset > 0)
                            date = date.AddHours(dTimeOffset);

                        return date;
                    }

                    DateTime dt;

                    if (DateTime.TryParse(worksheet.GetCellValue(oxcell), out dt))
                        return dt;
                    else
                        return null;
                }
                else if (dataType == DataType.Boolean)
                {
                    // A Boolean cell is true only when its stored value equals "1"; any other
                    // stored value gives false.
                    if (oxcell.Type == OXCellType.Boolean)
                        return oxcell.Value == "1";

                    bool value;

                    if (bool.TryParse(worksheet.GetCellValue(oxcell), out value))
                        return value;
                    else
                        return null;
                }
                else
                    return worksheet.GetCellValue(oxcell);
            }

            /// <summary>
            /// Reads the format left to right, skipping anything inside square brackets, and
            /// decides on the first character that matters: '0', '#' or '$' mean a number, and a
            /// date or time letter means a date. A null or '@' format, or one with neither kind of
            /// character such as 'General', gives false. Example: '[$-409]d-mmm' skips the bracket
            /// and returns true at 'd'; '#,##0' returns false at '#'.
            /// </summary>
            private bool _IsDateFormat(string format)
            {
                if (format != null && format != "@")
                {
                    int bracketCount = 0;

                    foreach (char ch in format)
                    {
                        switch (bracketCount)
                        {
                            case 0:
                                if (ch == '[')
                                    bracketCount = 1;
                                else
                                    switch (ch)
                                    {
                                        case '0':
                                        case '#':
                                        case '$':
                                            return false;

                                        case 'Y':
                                        case 'y':
                                        case 'M':
                                        case 'm':
                                        case 'D':
                                        case 'd':
                                        case 'S':
                                        case 's':
                                        case 'H':
                                        case 'h':
                                            return true;
                                    }
                                    break;

                            case 1:
                                if (ch == ']')
                                    bracketCount = 0;
                                break;
                        }
                    }
                }

                return false;
            }
        }
    }
}
