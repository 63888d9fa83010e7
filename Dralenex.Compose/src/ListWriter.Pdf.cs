/*
 * Renders the evaluated list as a landscape Legal PDF and supplies the width and height
 * measurements shared with the CSS writer. Layout works in units of 9 points. NameWidth and
 * ValueWidth size the two columns, and CalculateHeights stores each item's row height and records
 * every vertical step in order. A pre-pass over those heights counts pages for the "Page n of m"
 * header. WriteItems then walks the same tree, starting a new page with header and footer whenever
 * the next section or item would pass the body height, and the finished document is written to the
 * response as bytes.
 */
using System;
using System.Collections.Generic;

using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;

using Dralenex.Compose.List;
using Dralenex.Compose;
using Dralenex.System;

using TextRenderer = System.Windows.Forms.TextRenderer;
using DrawingFont  = System.Drawing.Font;

namespace Dralenex.Compose
{
    public partial class ListWriter
    {
        /// <summary>
        /// Widest item label in the tree, measured with 10-point Helvetica through TextRenderer and
        /// converted at 14 pixels per unit, rounded up; e.g. a 100-pixel label gives ceiling(7.14)
        /// = 8. Sections add no width, but their nested items are searched.
        /// </summary>
        public static Int32 NameWidth (List<ListElementProperties> list)
        {
            Int32 width;

            width = 0;
            foreach (var element in list)
            {
                if (element is EvaluatedItemProperties)
                {
                    var item = (EvaluatedItemProperties) element;
                    width = Math.Max (width, (Int32) Math.Ceiling (TextRenderer.MeasureText (item.Label, new DrawingFont ("Helvetica", 10)).Width / 14.0M));
                }

                if (element.Items != null)
                {
                    width = Math.Max (width, NameWidth (element.Items));
                }
            }
            return width;
        }

        /// <summary>
        /// Same measure as NameWidth over item Text; items without text are skipped, and an empty
        /// tree gives 0.
        /// </summary>
        public static Int32 ValueWidth (List<ListElementProperties> list)
        {
            Int32 width;

            width = 0;
            foreach (var element in list)
            {
                if (element is EvaluatedItemProperties)
                {
                    var item = (EvaluatedItemProperties) element;
                    if (item.Text != null)
                    {
                        width = Math.Max (width, (Int32) Math.Ceiling (TextRenderer.MeasureText (item.Text, new DrawingFont ("Helvetica", 10)).Width / 14.0M));
                    }
                }

                if (element.Items != null)
                {
                    width = Math.Max (width, ValueWidth (element.Items));
                }
            }
            return width;
        }

        /// <summary>
        /// Appends one height per step in the order WriteItems advances y: 3 before a section, each
        /// item's height, then 1 after the section's nested items. Item heights are also stored in
        /// item.Height, which WriteItems uses both for placement and for page breaks.
        /// </summary>
        public static void CalculateHeights (List<ListElementProperties> list, Int32 width, ref List<Decimal> heights)
        {
            foreach (var element in list)
            {
                if (element is EvaluatedItemProperties)
                {
                    var item = (EvaluatedItemProperties) element;
                    if (item.Text != null)
                    {
                        // The text is wrapped to the given width at font size 1, and the row keeps
                        // the larger of that required height and its current Height.
                        item.Height = Math.Max (item.Height, (Decimal) new TextArea (item.Text, 0,0, width,0, FontFamily.Helvetica.Regular, 1).GetRequiredHeight ());
                    }
                    // Wrapped rows get one extra unit of spacing; e.g. a required height of 3
                    // becomes 4, while a row left at 1.75 is unchanged.
                    if (item.Height > 1.75M) item.Height++;

                    heights.Add (item.Height);
                }

                if (element is EvaluatedSectionProperties)
                {
                    heights.Add (3);
                }

                if (element.Items != null)
                {
                    CalculateHeights (element.Items, width, ref heights);
                }

                if (element is EvaluatedSectionProperties)
                {
                    heights.Add (1);
                }
            }
        }
    }

    public partial class ListWriter
    {
        internal class Pdf
        {
            public static void WriteList (ListProperties list, ITemplateContext context)
            {
                var http  = (HttpBinaryWriter) list.Http;

                // Points per layout unit; every unit position, width and font size is multiplied
                // by it when drawn.
                Single scale  = 9;

                var page = new Page (PageSize.Legal, PageOrientation.Landscape, 36);
                var document = new Document ();
                document.Creator = "Dralenex Suite";
                document.Title   = context.HttpHandler.Description;

                Int32  nameWidth  = list.NameWidth  ?? NameWidth (list.Items);
                // The measured value width is capped so the name column, a one-unit gap and the
                // value column fit across the page body.
                Int32  valueWidth = list.ValueWidth ?? (Int32) Math.Min (page.Dimensions.Body.Width / scale - (nameWidth + 1), ValueWidth (list.Items));

                var heights = new List<Decimal>();  CalculateHeights (list.Items, valueWidth, ref heights);
                // Usable height in units, leaving 2 units at the bottom for the footer rule and
                // run time.
                Decimal bodyHeight = (Decimal) (page.Dimensions.Body.Height / scale) - 2;
                var y = 3M;
                Int32 pages = 1;
                // A title takes 2.5 units, matching the advance after the title label below.
                if (list.Title != null) y += 2.5M;
                foreach (var height in heights)
                {
                    // This pre-pass must break pages the same way WriteItems does to make "Page n
                    // of m" correct; content starts at y 3, below the header rule at 2. The unit
                    // after a section, the only height of 1, is added there without a fit check.
                    if (height != 1 && y + height > bodyHeight)
                    {
                        pages++;
                        y = 3;
                    }
                    y += height;
                }

                var pageNbr = 1;
                // Only the first page's header and footer are drawn here; WriteItems draws them
                // for each page it starts.
                WritePageHeader (page, context.HttpHandler.Description, scale, pageNbr, pages);
                WritePageFooter (page, scale);

                y = 3M;
                if (list.Title != null)
                {
                    WriteLabel (page, list.Title, 1.4M, 0, y, (Decimal) (page.Dimensions.Body.Width / scale), 2, scale, "left", "bottom", null, true, false);
                    y += 2.5M;
                }

                WriteItems (document, ref page, list.Items, nameWidth, valueWidth, ref y, scale, list.NameAlignment ?? "left", bodyHeight, ref pageNbr, pages, context.HttpHandler.Description);

                // WriteItems adds every page it leaves behind, so the last page is still held in
                // page and is added here.
                document.Pages.Add (page);

                var buf = document.Draw ();
                http.Write (buf, buf.Length);
            }

            /// <summary>
            /// The page and y are passed by reference so breaks made at any depth of recursion
            /// carry back to the caller and on to later siblings.
            /// </summary>
            private static void WriteItems (Document document, ref Page pdfPage, List<ListElementProperties> list, Int32 nameWidth, Int32 valueWidth, ref Decimal y, Single reportScale, String nameAlignment, Decimal bodyHeight, ref Int32 pageNbr, Int32 totalPages, String title)
            {
                foreach (var element in list)
                {
                    // A section needs 3 units and an item its Height, the same sizes
                    // CalculateHeights recorded for the page count.
                    if ((element is EvaluatedSectionProperties && y + 3 > bodyHeight)
                        || 
                        (element is EvaluatedItemProperties    && y + ((EvaluatedItemProperties) element).Height > bodyHeight)
                       )
                    {
                        document.Pages.Add (pdfPage);

                        pdfPage = new Page (PageSize.Legal, PageOrientation.Landscape, 36);
                        pageNbr++;
                        WritePageHeader (pdfPage, title, reportScale, pageNbr, totalPages);
                        WritePageFooter (pdfPage, reportScale);
                        y = 3;
                    }

                    if (element is EvaluatedSectionProperties)
                    {
                        var section = (EvaluatedSectionProperties) element;
                        // A bold size 1.2 heading in a 2.25-unit box aligned to its bottom,
                        // spanning the full body width.
                        WriteLabel (pdfPage, section.Description, 1.2M, 0, y, (Decimal) (pdfPage.Dimensions.Body.Width / reportScale), 2.25M, reportScale, "left", "bottom", "black", true, false);
                        y += 3;
                    }
                    else if (element is EvaluatedItemProperties)
                    {
                        var item = (EvaluatedItemProperties) element;
                        WriteLabel (pdfPage, item.Label, 1, 0, y, nameWidth, item.Height, reportScale, nameAlignment, "top", "black", false, false);

                        if (item.Text != null)
                        {
                            // The value column starts one unit after the name column, leaving a
                            // gap.
                            WriteLabel (pdfPage, item.Text, 1, nameWidth + 1, y, valueWidth, item.Height, reportScale, item.Alignment, "top", "black", false, false);
                        }
                        
                        y += item.Height;
                    }

                    if (element.Items != null)
                    {
                        WriteItems (document, ref pdfPage, element.Items, nameWidth, valueWidth, ref y, reportScale, nameAlignment, bodyHeight, ref pageNbr, totalPages, title);
                    }

                    if (element is EvaluatedSectionProperties)
                    {
                        // One unit of space below a section's nested items.
                        y++;
                    }
                }
            }

            private static void WritePageFooter (Page page, Single scale)
            {
                // The run time sits in the 1.5 units above the body's bottom edge, with a thin
                // rule drawn along its top.
                WriteLabel (page, "Run: " + DateTime.Now.ToString ("g"), 1, 0, (Decimal) (page.Dimensions.Body.Height / scale) - 1.5M, (Decimal) (page.Dimensions.Body.Width / scale), 1.5M, scale, "right", "bottom", null, false, false);
                WriteLine  (page, 0, (Decimal) (page.Dimensions.Body.Height / scale) - 1.5M, (Decimal) (page.Dimensions.Body.Width / scale), (Decimal) (page.Dimensions.Body.Height / scale) - 1.5M, .08M, scale);
            }

            private static void WritePageHeader (Page pdfPage, String title, Single reportScale, Int32 pageNbr, Int32 totalPages)
            {
                // The title and page number share the band from 0 to 2 at the top, left and right
                // aligned, above the rule at y 2 that content starts below.
                WriteLabel (pdfPage, title, 1.5M, 0, 0, (Decimal) (pdfPage.Dimensions.Body.Width / reportScale), 1.75M, reportScale, "left", "bottom", null, true, false);

                WriteLabel (pdfPage, "Page " + pageNbr + " of " + totalPages, 1, 0, 0, (Decimal) (pdfPage.Dimensions.Body.Width / reportScale), 1.5M, reportScale, "right", "bottom", null, false, false);

                WriteLine (pdfPage, 0, 2, (Decimal) (pdfPage.Dimensions.Body.Width / reportScale), 2, .16M, reportScale);
            }

            static void WriteLabel (Page pdfPage, String text, Decimal size, Decimal x, Decimal y, Decimal width, Decimal height, Single scale, String alignment, String verticalAlignment, String color, Boolean bold, Boolean italic)
            {
                
                // Inputs are in units; position, size and font size are all multiplied by scale,
                // so size 1 gives 9-point text at the scale of 9 used by WriteList.
                var label = new Label (text, (Single) x * scale, (Single) y * scale, (Single) width * scale, (Single) height * scale);
                label.Font = bold ? (italic ? FontFamily.Helvetica.BoldItalic : FontFamily.Helvetica.Bold) : (italic ? FontFamily.Helvetica.Italic : FontFamily.Helvetica.Regular);
                label.FontSize = (Single) size * scale;

                // An alignment string not matched below leaves the Label's own default in place.
                switch (verticalAlignment)
                {
                    case "top":    label.VAlign = VAlign.Top;      break;
                    case "center": label.VAlign = VAlign.Center;   break;
                    case "bottom": label.VAlign = VAlign.Bottom;   break;
                }

                switch (alignment)
                {
                    case "left":   label.Align = TextAlign.Left;   break;
                    case "right":  label.Align = TextAlign.Right;  break;
                    case "center": label.Align = TextAlign.Center; break;
                }
                
                pdfPage.Elements.Add (label);
            }

            static void WriteLine (Page page, Decimal x1, Decimal y1, Decimal x2, Decimal y2, Decimal size, Single scale)
            {
                // Thickness is scaled too; e.g. .16 becomes 1.44 points.
                page.Elements.Add (new Line ((Single) x1 * scale, (Single) y1 * scale, (Single) x2 * scale, (Single) y2 * scale, (Single) size * scale));
            }
        }
    }
}
