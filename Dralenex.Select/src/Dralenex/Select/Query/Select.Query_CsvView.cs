/*
 * Builds query results from a delimited text file. The interpreter joins Path and FileName, falls
 * back to a comma delimiter and keeps the non-filler child columns. It then opens a tab or
 * character-delimited stream, loads it into a DataView and types every file column as String. A
 * DataBufferBuilder is built from those names, types and columns. For a full query, the lists it
 * returns from DataViewPassThrough drive a chain of CreateView calls on the loaded view. A
 * schema-only query begins and ends a load with no rows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Dralenex;
using Dralenex.System;
using static Dralenex.System.DataStream;
using Dralenex.Select.Query.CsvView;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
    [Template("Select.Query/CsvView")]
    [ProhibitedTemplateAttributes("IgnoreTypeConversionErrors", "Trim", "RowFilter", "TransposeColumns")]
    [TemplateChildren(typeof(Dralenex.Select.Query.CsvView.ColumnProperties))]
    public class CsvViewProperties : QueryElementProperties
    {          
        [RequiredTemplateAttribute]
        [TemplateDocumentation("A string that specifies the path to the CSV file.")]
        public string Path;

        [TemplateDocumentation("A string that specifies the name of the CSV file.")]
        [RequiredTemplateAttribute]
        public string FileName;

        [TemplateDocumentation("A true/false value that indicates whether the first row of the CSV file contains field names.")]
        [OptionalTemplateAttribute]
        public bool FirstRowContainsFieldNames;

        [OptionalTemplateAttribute]
        [TemplateDocumentation("A string that specifies the column delimiter if not a comma.")]
        public string Delimiter;

        /// <summary>
        /// Set by the interpreter from Path and FileName; it is not a template attribute.
        /// </summary>
        public string PathAndFileName;

        /// <summary>
        /// Filled by the interpreter with every child column element, fillers included, in template
        /// order.
        /// </summary>
        public List<Dralenex.Select.Query.CsvView.ColumnProperties> Columns;

        public sealed class Interpreter : TemplateInterpreter<CsvViewProperties>
        {
            public override CsvViewProperties Execute(Template template, CsvViewProperties csvView, ITemplateContext context)
            {
                // Path.Combine returns FileName alone when it is an absolute path, so Path is then
                // ignored.
                csvView.PathAndFileName = global::System.IO.Path.Combine(csvView.Path, csvView.FileName);

                // Any null, empty or whitespace-only value becomes a comma, and that includes a
                // tab. Only the first character is used below.
                if (string.IsNullOrWhiteSpace(csvView.Delimiter))
                    csvView.Delimiter = ",";

                csvView.Columns = new List<Dralenex.Select.Query.CsvView.ColumnProperties>(ExecuteChildren<Dralenex.Select.Query.CsvView.ColumnProperties>(template, context));
                // Holds only the non-filler children, and it is what the builder receives.
                // csvView.Columns keeps every child for the DateFormat lookup further down.
                List<ColumnProperties> columns = new List<ColumnProperties>();

                foreach (Dralenex.Select.Query.CsvView.ColumnProperties column in csvView.Columns)
                {
                    // An unset Filler is decided by name and written back to the column. A column
                    // named "filler" is skipped unless Filler is explicitly false.
                    if (column.Filler == null)
                        column.Filler = column.Name.Equals("Filler", StringComparison.OrdinalIgnoreCase);

                    if (!column.Filler.Value)
                        columns.Add(column);
                }

                IDataStream dataStream;

                // TabDelimitedView uses this same interpreter, so the runtime type, not Delimiter,
                // selects the tab reader.
                if (csvView is TabDelimitedViewProperties)
                {
                    // With a header row the stream comes from GetCachedDataStream. Otherwise a new
                    // TabDelimitedFile is built, with FirstRowContainsFieldNames passed as false.
                    if (csvView.FirstRowContainsFieldNames)
                        dataStream = DataStream.TabDelimitedFile.GetCachedDataStream(csvView.PathAndFileName);
                    else
                        dataStream = new DataStream.TabDelimitedFile(csvView.PathAndFileName, csvView.FirstRowContainsFieldNames);
                }
                else
                {
                    // Only the first character is used, cast to a byte. A delimiter of "|;" splits
                    // on '|' alone, and a character above 255 keeps only its low eight bits.
                    byte delimiter = (byte)csvView.Delimiter[0];

                    if (csvView.FirstRowContainsFieldNames)
                        dataStream = DataStream.CsvFile.GetCachedDataStream(csvView.PathAndFileName, delimiter);
                    else
                        dataStream = new DataStream.CsvFile(csvView.PathAndFileName, csvView.FirstRowContainsFieldNames, delimiter);
                }

                // Column names and their count come from the loaded view, not from the template's
                // column elements.
                DataView dataView = dataStream.Load();
                List<string> columnNames = new List<string>();
                List<DataType> columnTypes = new List<DataType>();

                for (int i = 0; i < dataView.ColumnCount; i++)
                {
                    columnNames.Add(dataView.GetColumn(i).Name);
                    // Every file column is typed String here, whatever the file holds.
                    columnTypes.Add((DataType)"String");
                }

                // With no non-filler children, every file column is exposed under its own name.
                // This also happens when every child is a filler.
                if (columns.Count == 0)
                {
                    foreach (string name in columnNames)
                        columns.Add(new Dralenex.Select.Query.CsvView.ColumnProperties { Name = name });
                }

                DataBufferBuilder dataBufferBuilder = new DataBufferBuilder(
                    columnNames,
                    columnTypes,
                    columns,
                    csvView.DefaultSelect,
                    csvView.AutoSelect,
                    csvView.AutoFilter,
                    csvView.AutoSort,
                    csvView.RowFilter,
                    csvView.Group,
                    csvView.TransposeColumns,
                    csvView.UserAccessCriteriaType,
                    context);

                // On this path the builder loads no rows. The lists it fills are applied to the
                // already loaded DataView, and only Results is set here, not ResultsIndex.
                if (!csvView.SchemaOnly)
                {
                    List<DataView.Map> maps = new List<DataView.Map>();
                    List<object> set = new List<object>();
                    List<DataView.Select> selects = new List<DataView.Select>();
                    List<DataView.Group> groups = new List<DataView.Group>();
                    List<DataView.Sort> sorts = new List<DataView.Sort>();
                    List<string> appends = new List<string>();

                    dataBufferBuilder.DataViewPassThrough(
                        maps,
                        set,
                        selects,
                        groups,
                        sorts,
                        appends,
                        dataView.RowCount);

                    // Walks every child, fillers included, and copies a DateFormat onto the map
                    // whose ColumnName equals the column name, compared case-sensitively.
                    foreach (Dralenex.Select.Query.CsvView.ColumnProperties column in csvView.Columns)
                    {
                        if (!string.IsNullOrWhiteSpace(column.DateFormat))
                        {
                            maps.Find(delegate(DataView.Map m) { return m.ColumnName.Equals(column.Name); }).DateFormat = column.DateFormat;
                        }
                    }

                    // Each view is built on the previous one, in this order: column maps, then the
                    // column set, then select, group, sort and append, then the row cap.
                    dataView = dataView.CreateView(maps);

                    // Entries in set are either column names, looked up in the view just built, or
                    // Column objects used as they are.
                    dataView = dataView.CreateView(
                        set.ConvertAll<DataView.Column>(delegate(object v) { return v is string ? dataView.GetColumn((string)v) : (DataView.Column)v; }));

                    dataView = dataView.CreateView(
                        selects,
                        groups,
                        sorts,
                        appends);

                    // A RowLimit of -1 means no cap, so a sample takes SampleSize rows. SampleSize
                    // 100 with RowLimit 20 gives 20 rows, and with RowLimit -1 it gives 100.
                    if (csvView.SampleOnly)
                        dataView = dataView.CreateView(Math.Min(csvView.SampleSize, csvView.RowLimit != -1 ? csvView.RowLimit : int.MaxValue));
                    else
                        dataView = dataView.CreateView(csvView.RowLimit);

                    csvView.Results = dataView;
                }
                else
                {
                    // Schema-only queries begin and end a load with no rows, so Results and
                    // ResultsIndex both come from the builder's column setup alone.
                    dataBufferBuilder.BeginLoadData();
                    dataBufferBuilder.EndLoadData(out csvView.Results, out csvView.ResultsIndex);
                }

                return csvView;
            }
        }
    }
}
