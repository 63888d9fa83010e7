/*
 * Declares the TabDelimitedView template, which shares CsvView's interpreter and column children.
 * The interpreter tests for this type to read tab-separated data, so Delimiter is prohibited here.
 */
using Dralenex;
using Dralenex.System;
using static Dralenex.System.DataStream;
using CsvView = Dralenex.Select.Query.CsvView;

namespace Dralenex.Select.Query
{
    [Template("Select.Query/TabDelimitedView", InterpreterType = typeof(CsvViewProperties.Interpreter))]
    [ProhibitedTemplateAttributes("IgnoreTypeConversionErrors", "Trim", "RowFilter", "TransposeColumns", "Delimiter")]
    [TemplateChildren(typeof(Dralenex.Select.Query.CsvView.ColumnProperties))]
    public sealed class TabDelimitedViewProperties : CsvViewProperties
    {
    }
}
