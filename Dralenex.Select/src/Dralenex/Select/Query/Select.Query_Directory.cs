/*
 * Lists the files under a directory as rows with Path, FileName, Updated and Size. The interpreter
 * first checks that the path exists, then fixes those four column names and types. It shows all
 * four when the template gives no column children and builds a DataBufferBuilder. Rows go through
 * BeginLoadData, then one LoadData per file, then EndLoadData, which writes Results and
 * ResultsIndex. A schema-only query skips the file scan but still begins and ends the load.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Dralenex;
using Dralenex.System;
using Dralenex.Select.Query.Directory;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
    [Template("Select.Query/Directory")]
    [TemplateChildren(typeof(Dralenex.Select.Query.Directory.ColumnProperties))]
    public sealed class DirectoryProperties : QueryElementProperties
    {
        [RequiredTemplateAttribute]
        public string Path;

        [OptionalTemplateAttribute]
        public bool IncludeSubdirectories;

        /// <summary>
        /// Holds the template's child columns, or all four fixed columns when none are given.
        /// </summary>
        public List<Dralenex.Select.Query.Directory.ColumnProperties> Columns;


        public sealed class Interpreter : TemplateInterpreter<DirectoryProperties>
        {
            public override DirectoryProperties Execute(Template template, DirectoryProperties directory, ITemplateContext context)
            {
                // A null or empty Path fails here. A whitespace-only one reaches Directory.Exists,
                // which returns false, so it fails with the next message.
                if (string.IsNullOrEmpty(directory.Path))
                   throw new ApplicationException("Path is empty.");

                if (!global::System.IO.Directory.Exists(directory.Path))
                    throw new ApplicationException("Path '" + directory.Path + "' does not exist.");

                // Each row item below is built in this same order, so the names, the types and
                // every item must stay aligned by position.
                List<string> columnNames = new List<string>(new string[] {"Path", "FileName", "Updated", "Size" });
                List<DataType> columnTypes = new List<DataType>(new DataType[] { (DataType)"String", (DataType)"String", (DataType)"Date", (DataType)"Number" });

                directory.Columns = new List<Dralenex.Select.Query.Directory.ColumnProperties>(ExecuteChildren<Dralenex.Select.Query.Directory.ColumnProperties>(template, context));

                if (directory.Columns.Count == 0)
                {
                    foreach (string name in columnNames)
                        directory.Columns.Add(new Dralenex.Select.Query.Directory.ColumnProperties { Name = name });
                }

                DataBufferBuilder dataBufferBuilder = new DataBufferBuilder(
                    columnNames,
                    columnTypes,
                    directory.Columns.ConvertAll(
                        delegate(Dralenex.Select.Query.Directory.ColumnProperties v)
                        {
                            // Upcasts to the shared base type the builder takes. ConvertAll
                            // returns a new list, so directory.Columns itself is not what is
                            // passed.
                            return (ColumnProperties)v;
                        }
                        ),
                    directory.DefaultSelect,
                    directory.AutoSelect,
                    directory.AutoFilter,
                    directory.AutoSort,
                    directory.RowFilter,
                    directory.Group,
                    directory.TransposeColumns,
                    directory.UserAccessCriteriaType,
                    context);

                // The load begins before the SchemaOnly test, so EndLoadData always has a matching
                // BeginLoadData.
                dataBufferBuilder.BeginLoadData(directory.SampleOnly, directory.SampleSize);

                if (!directory.SchemaOnly)
                {
                    // "*.*" matches every file. Because GetFiles returns an array, the whole tree
                    // is listed, including subdirectories when requested, before the first row is
                    // loaded.
                    foreach (string pathAndFileName in global::System.IO.Directory.GetFiles(directory.Path, "*.*", directory.IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        List<object> item = new List<object>();

                        // The Path column holds the containing folder, so C:\data\a.txt gives
                        // C:\data, with a.txt in FileName.
                        item.Add(global::System.IO.Path.GetDirectoryName(pathAndFileName));
                        item.Add(global::System.IO.Path.GetFileName(pathAndFileName));
                        // Updated is the last write time in UTC, not local time.
                        item.Add(File.GetLastWriteTimeUtc(pathAndFileName));

                        // Size is found by opening the file for reading, so a file that cannot be
                        // opened throws and ends the query.
                        using (var fileStream = File.OpenRead(pathAndFileName))
                            item.Add(fileStream.Length);

                        // The row is normalized with the template's Trim setting before it is
                        // loaded.
                        DataSource.NormalizeRow(item, directory.Trim);

                        // A false return stops the scan, and the remaining files are not read.
                        if (!dataBufferBuilder.LoadData(item.ToArray()))
                            break;
                    }
                }

                dataBufferBuilder.EndLoadData(out directory.Results, out directory.ResultsIndex);

                return directory;
            }
        }
    }

}
