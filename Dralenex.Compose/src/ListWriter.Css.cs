/*
 * Writes CSS rules that size, in em, the name and value cells of item rows, using the list's
 * explicit widths or widths measured from the evaluated items; the measured value width is capped
 * at 50, and both alignments default to left.
 */
using System;
using Dralenex.Compose.List;
using Dralenex.Compose;
using Dralenex.System;

namespace Dralenex.Compose
{
    public partial class ListWriter
    {
        internal class Css
        {
            public static void WriteList(ListProperties list, ITemplateContext context)
            {
                var http = (HttpTextWriter)list.Http;
                Int32 nameWidth = list.NameWidth ?? NameWidth(list.Items);
                // An explicit ValueWidth bypasses the cap of 50.
                Int32 valueWidth = list.ValueWidth ?? Math.Min(50, ValueWidth(list.Items));

                http.Write("tr.i td.n {");
                http.Write("width: " + nameWidth + "em;");
                http.Write("text-align: " + (list.NameAlignment ?? "left") + ";");
                http.Write("}");

                http.Write("tr.i td.v {");
                http.Write("width: " + valueWidth + "em;");
                http.Write("text-align: " + (list.ValueAlignment ?? "left") + ";");
                http.Write("}");
            }
        }
    }
}
