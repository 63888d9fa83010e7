/*
 * Declares the settings for a fixed-width file column. Each column has a required character width,
 * and may also carry a filler flag, a count of implied decimal places and a date format.
 */
using Dralenex.System;
using Dralenex.Select.Query.FixedWidthFile;

namespace Dralenex.Select.Query.FixedWidthFile
{
    [Template("Select.Query.FixedWidthFile/Column", InterpreterType = typeof(DataTemplateInterpreter))]
    [ProhibitedTemplateAttributes("SourceName")]
    public class ColumnProperties : Dralenex.Select.Query.ColumnProperties
    {
        [RequiredTemplateAttribute]
        public int Width;

        [OptionalTemplateAttribute]
        public bool? Filler;

        /// <summary>
        /// When set, a parsed Number is divided by ten to this power, so 2 turns "12345" into
        /// 123.45.
        /// </summary>
        [OptionalTemplateAttribute]
        public int? DecimalPlaces;

        [OptionalTemplateAttribute]
        public string DateFormat;
    }
}
