/*
 * Declares the settings a CsvView column element may carry. It adds an optional filler flag and
 * date format to the shared column properties, and it prohibits several of the shared attributes.
 */
using Dralenex.System;
using Dralenex.Select.Query.CsvView;

namespace Dralenex.Select.Query.CsvView
{
    [Template("Select.Query.CsvView/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    [ProhibitedTemplateAttributes("Seek", "TransposeName", "TransposeValue", "XPath", "XPathValue")]
    public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
    {
        /// <summary>
        /// When left null, the CsvView interpreter sets this from whether the column is named
        /// Filler, in any case, and leaves filler columns out of the output.
        /// </summary>
        [OptionalTemplateAttribute]
        public bool? Filler;

        [OptionalTemplateAttribute]
        public string DateFormat;
    }
}
