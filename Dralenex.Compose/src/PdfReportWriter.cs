/*
 * Renders an XML layout grid to a PDF with DynamicPDF and writes the finished document to an
 * HttpBinaryWriter's stream. WriteLayout collects column and row boundaries, header, footer and
 * page-break rows, and a map from each cell's top-left corner to its column node. It then picks
 * the page size, orientation and scale and walks the body rows between the header and the footer.
 * When a cell would run into the footer space, or its row carries a line pattern, it closes the
 * page with the footer and opens a new one. On the new page it repeats the header and, when page
 * breaks exist, the current page-break band. WriteSection, WriteFooter, WriteLabel and WriteImage
 * draw the cells, using styles that ParseStyle builds from CSS-like text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Drawing;
using System.IO;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;
using ceTe.DynamicPDF.Text;
using Dralenex.System;
using HttpContext = System.Web.HttpContext;

namespace Dralenex.Compose
{
   public class PdfReportWriter: ReportWriter
   {
      /// <summary>
      /// Set once by the constructor; WriteLayout draws the whole document into this writer's
      /// stream at the end.
      /// </summary>
      private HttpBinaryWriter _Http;

      /// <summary>
      /// Resolved drawing settings for one named style; the four borders stay null unless the style
      /// text has some key containing "border", and null borders are skipped by WriteLabel and
      /// WriteImage.
      /// </summary>
      internal class Style
      {
         public ceTe.DynamicPDF.Font Font;
         public ceTe.DynamicPDF.Color FontColor;
         public float FontSize;
         
         public Border TopBorder;
         public Border BottomBorder;
         public Border LeftBorder;
         public Border RightBorder;
      }

      /// <summary>
      /// One side's line: BorderStyle is a lower-cased keyword, Width is already multiplied by
      /// 0.75, and a null or unmatched BorderStyle makes DrawBorder draw nothing.
      /// </summary>
      internal class Border
      {
         public string BorderStyle;
         public float Width;
         public ceTe.DynamicPDF.Color Color;
      }

      public PdfReportWriter(HttpBinaryWriter http)
      {
         _Http = http;
      }
      
      /// <summary>
      /// Draws the cells whose top edge lies on a boundary from yFrom up to, but not including,
      /// yTo, shifted so that yFrom lands at yOffset; yFrom and yTo are looked up with IndexOf, so
      /// they are expected to be values in verticalBoundaries.
      /// </summary>
      private void WriteSection(Configuration configuration, ceTe.DynamicPDF.Page page, float xOffset, float yOffset, float reportScale, decimal yFrom, decimal yTo, 
                                 List<decimal> horizontalBoundaries, List<decimal> verticalBoundaries, Dictionary<PointF, XmlNode> columns,
                                 Dictionary<string, Style> styles)
      {
         for (int y = verticalBoundaries.IndexOf(yFrom) ; y < verticalBoundaries.IndexOf(yTo) ; y++)
         {
            for (int x = 0; x < horizontalBoundaries.Count - 1; x++)
            {
               XmlNode column = null;
               // Cells are looked up by their top-left corner as a float PointF, so a cell is
               // found only when these converted boundaries equal the stored key exactly.
               PointF key = new PointF((float)horizontalBoundaries[x], (float)verticalBoundaries[y]);
               
               if (columns.ContainsKey(key))
               {
                  column = columns[key];
               }
             
               if (column != null)
               {
                  // Taken together, these nested checks draw a cell only if its first child is a
                  // Label or an Image; empty cells and Layout children are never drawn in a fixed
                  // band.
                  if (column.FirstChild == null || column.FirstChild.Name != "Layout")
                  {
                     if (column.FirstChild != null)
                     {
                        if (column.FirstChild.Name == "Label" || column.FirstChild.Name == "Image")
                        {
                           XmlNode xmlLabel = column.FirstChild;

                           float pdfX = (float)horizontalBoundaries[x] * reportScale + xOffset;
                           // The row is placed relative to the band start: with yFrom 100, a row
                           // at 120, a scale of 0.5 and a yOffset of 30, pdfY is 20 × 0.5 + 30 =
                           // 40.
                           float pdfY = (float)(verticalBoundaries[y] - yFrom) * reportScale + yOffset;
                           // Every drawn column needs Width and Height attributes; if either is
                           // missing, reading .Value throws.
                           float pdfWidth = (float)Convert.ToDecimal(column.Attributes["Width"].Value) * reportScale;
                           float pdfHeight = (float)Convert.ToDecimal(column.Attributes["Height"].Value) * reportScale;

                           if (column.FirstChild.Name == "Label")
                           {                              
                              WriteLabel(page, styles, column, xmlLabel, pdfX, pdfY, pdfWidth, pdfHeight, reportScale);
                           }
                           else if (column.FirstChild.Name == "Image")
                           {
                              WriteImage(configuration, page, styles, column, xmlLabel, pdfX, pdfY, pdfWidth, pdfHeight, reportScale);
                           }                        
                        }
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Draws the band from bodyBottom to the last boundary at the bottom of the page body, using
      /// the same cell filtering as WriteSection; when bodyBottom is the last boundary, the loop
      /// draws nothing.
      /// </summary>
      private void WriteFooter(Configuration configuration, ceTe.DynamicPDF.Page page, float xOffset, float reportScale, decimal bodyBottom, 
                                 List<decimal> horizontalBoundaries, List<decimal> verticalBoundaries, Dictionary<PointF, XmlNode> columns,
                                 Dictionary<string, Style> styles)
      {
         // The offset puts the band's bottom on the body's bottom: with a body height of 720, a
         // last boundary of 500, bodyBottom 460 and a scale of 1, yOffset is 680, so the footer
         // occupies 680 to 720.
         float yOffset = page.Dimensions.Body.Height - reportScale * (float)(verticalBoundaries[verticalBoundaries.Count - 1] - bodyBottom);
         
         for (int y = verticalBoundaries.IndexOf(bodyBottom) ; y < verticalBoundaries.Count - 1; y++)
         {
            for (int x = 0; x < horizontalBoundaries.Count - 1; x++)
            {
               XmlNode column = null;
               PointF key = new PointF((float)horizontalBoundaries[x], (float)verticalBoundaries[y]);

               if (columns.ContainsKey(key))
               {
                  column = columns[key];
               }

               if (column != null)
               {
                  if (column.FirstChild == null || column.FirstChild.Name != "Layout")
                  {
                     if (column.FirstChild != null)
                     {
                        if (column.FirstChild.Name == "Label" || column.FirstChild.Name == "Image")
                        {
                           XmlNode xmlLabel = column.FirstChild;

                           float pdfX = (float)horizontalBoundaries[x] * reportScale + xOffset;
                           // Rows are measured from bodyBottom, so the first footer row sits
                           // exactly at yOffset.
                           float pdfY = (float)(verticalBoundaries[y] - bodyBottom) * reportScale + yOffset;
                           float pdfWidth = (float)Convert.ToDecimal(column.Attributes["Width"].Value) * reportScale;
                           float pdfHeight = (float)Convert.ToDecimal(column.Attributes["Height"].Value) * reportScale;

                           if (column.FirstChild.Name == "Label")
                           {                              
                              WriteLabel(page, styles, column, xmlLabel, pdfX, pdfY, pdfWidth, pdfHeight, reportScale);
                           }
                           else if (column.FirstChild.Name == "Image")
                           {
                              WriteImage(configuration, page, styles, column, xmlLabel, pdfX, pdfY, pdfWidth, pdfHeight, reportScale);
                           }                        
                        }
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// printOrientation and printSize are matched case-insensitively; a value such as null or any
      /// other word leaves the choice to the report width.
      /// </summary>
      public void WriteLayout(Configuration configuration, XmlDocument xmlLayout, string title, string printOrientation, string printSize)
      {
         Dictionary<PointF, XmlNode> columns = new Dictionary<PointF, XmlNode>();
         List<decimal> horizontalBoundaries = new List<decimal>();
         List<decimal> verticalBoundaries = new List<decimal>();
         // Read as start/end pairs of boundaries; the pair in effect for a row is repeated under
         // the header on each new page.
         List<decimal> pageBreaks = new List<decimal>();
         List<decimal> headerRows = new List<decimal>();
         List<decimal> footerRows = new List<decimal>();
         // Only the keys are used: a body row whose boundary is a key forces a page break.
         Dictionary<decimal, string> linePatterns = new Dictionary<decimal, string>();
         Dictionary<string, Style> styles = new Dictionary<string, Style>();
         // Set by a line-pattern row and cleared once the break it forces has been made.
         bool hasSplit = false;

         #region Get Layout Boundaries
         
         // ProcessLayout fills every collection; only the vertical, horizontal and header lists
         // are sorted afterwards, so pageBreaks and footerRows keep the order ProcessLayout
         // produced.
         ProcessLayout(xmlLayout, horizontalBoundaries, verticalBoundaries, pageBreaks, headerRows, footerRows, linePatterns, columns);

         #endregion

         #region Setup PDF Document

         verticalBoundaries.Sort();
         horizontalBoundaries.Sort();
         headerRows.Sort();

         // The rightmost column boundary, after Points, is the report width that the orientation,
         // size and scale choices below compare against.
         float reportWidth = (float)Points(horizontalBoundaries[horizontalBoundaries.Count - 1]);
         ceTe.DynamicPDF.PageOrientation pageOrientation = ceTe.DynamicPDF.PageOrientation.Landscape;
         ceTe.DynamicPDF.PageSize pageSize = ceTe.DynamicPDF.PageSize.Letter;
         float pageMargin = 36F;   

         // An explicit Portrait always wins; without an explicit Landscape, a width of at most 630
         // also gives portrait, so a width of 600 gives portrait and 700 gives landscape.
         if (String.Equals(printOrientation, "Portrait", StringComparison.OrdinalIgnoreCase) ||
               (!String.Equals(printOrientation, "Landscape", StringComparison.OrdinalIgnoreCase) && reportWidth <= 630F))
         {
            pageOrientation = ceTe.DynamicPDF.PageOrientation.Portrait;
         }

         // Legal is used when asked for, or automatically when the page is landscape, Letter was
         // not requested, and the width exceeds 828; for example, a width of 900 gives landscape
         // Legal.
         if (String.Equals(printSize, "Legal", StringComparison.OrdinalIgnoreCase) ||
               (!String.Equals(printSize, "Letter", StringComparison.OrdinalIgnoreCase) && pageOrientation == ceTe.DynamicPDF.PageOrientation.Landscape && reportWidth > 828F))
         {
            pageSize = ceTe.DynamicPDF.PageSize.Legal;
         }

         ceTe.DynamicPDF.Page page = new ceTe.DynamicPDF.Page(pageSize, pageOrientation, pageMargin);
         // The scale starts at Points(1) and is replaced, when the report is wider than the page
         // body, by Points of the ratio of body width to report width.
         float reportScale = (float)Points(1);

         if (page.Dimensions.Body.Width < reportWidth)
         {
            reportScale = (float)Points((decimal)((page.Dimensions.Body.Width) / reportWidth));
         }
            
         // Narrower reports are centred: a body width of 540 and a report width of 400 give an
         // offset of 70; wider reports get 0.
         float xOffset = Math.Max((page.Dimensions.Body.Width - reportWidth) / 2F, 0F);
         // yOffset builds up the shift for later pages, and lineIndex selects which pageBreaks
         // pair is repeated after a break.
         float yOffset = 0F;
         int lineIndex = 0;
         
         ceTe.DynamicPDF.Document pdfDocument = new Document();
         pdfDocument.Creator = "Dralenex Suite";
         pdfDocument.Title = title;
         
         // Style elements anywhere in the layout are stored by name, and a later duplicate name
         // replaces an earlier one.
         foreach (XmlNode xmlStyle in xmlLayout.SelectNodes("//Style"))
         {
            styles[xmlStyle.Attributes["Name"].Value] = ParseStyle(xmlStyle.Attributes["Value"].Value);
         }

         // These fixed styles are set after the layout's own styles, so they replace any layout
         // style named C, H, T1 or T2.
         styles["C"] = ParseStyle("border-bottom: solid 1px #000;");
         styles["H"] = ParseStyle("font-weight: bold;"); // Header Row
         styles["T1"] = ParseStyle("border-top: solid 1px #000;"); // Totals #1
         styles["T2"] = ParseStyle("border-top: solid 1px #000; border-bottom: double 3px #000;"); // Totals #2

         // One-based; pdfY subtracts a full body height for each earlier page.
         int pageIndex = 1;
         
         decimal headerTop;
         decimal footerTop;

         // The header is the band from 0 to headerTop and the footer is the band from footerTop to
         // the last boundary. With exactly two header rows, the sorted pair is used; otherwise,
         // with at least two footer rows, the first and last entries are used. Otherwise both
         // bands are empty, because footerTop is then the last boundary.
         if (headerRows.Count == 2)
         {                     
            headerTop = headerRows[0];
            footerTop = headerRows[1];
         }
         else if (footerRows.Count >= 2)
         {
            headerTop = footerRows[0];
            footerTop = footerRows[footerRows.Count - 1];
         }
         else
         {
            headerTop = 0; 
            footerTop = verticalBoundaries[verticalBoundaries.Count - 1];
         }

         float pdfHeaderBottom = (float)headerTop * reportScale;
         // The scaled footer height, kept free at the bottom of every page when deciding whether a
         // cell still fits.
         float pdfFooterHeight = (float)(verticalBoundaries[verticalBoundaries.Count - 1] - footerTop) * reportScale;
         
         // The header of the first page is drawn before any body rows.
         WriteSection(configuration, page, xOffset, 0F, reportScale, 0, headerTop, horizontalBoundaries, verticalBoundaries, columns, styles);

         #endregion

         #region Write PDF Columns

         for (int y = verticalBoundaries.IndexOf(headerTop) ; y < verticalBoundaries.IndexOf(footerTop) ; y++)
         {
            // A line-pattern row makes its first admitted cell start a new page, even if that cell
            // would still fit.
            if (linePatterns.ContainsKey(verticalBoundaries[y]))
            {
               hasSplit = true;
            }

            // Scans the pairs from the end and keeps the last one whose start lies above this row:
            // with pageBreaks [10, 30, 80, 100], a row at 90 picks index 2 and a row at 50 picks
            // index 0; if no pair matches, the previous index is kept.
            for (int i = pageBreaks.Count - 2; i >= 0 ; i -= 2)
            {
               if (pageBreaks[i] < verticalBoundaries[y])
               {
                  lineIndex = i;
                  break;
               }
            }

            for (int x = 0; x < horizontalBoundaries.Count - 1; x++)
            {
               XmlNode column = null;
               PointF key = new PointF((float)horizontalBoundaries[x], (float)verticalBoundaries[y]);

               if (columns.ContainsKey(key))
               {
                  column = columns[key];
               }
             
               // Layout cells are admitted only while a split is pending, so they can trigger the
               // break, but nothing is drawn for them because they are neither Label nor Image.
               if (column != null && (column.FirstChild == null || column.FirstChild.Name != "Layout" || hasSplit))
               {
                  float pdfX = (float)horizontalBoundaries[x] * reportScale + xOffset;
                  // The layout row is mapped onto the current page by adding yOffset and removing
                  // the body heights of the earlier pages.
                  float pdfY = (float)verticalBoundaries[y] * reportScale + yOffset - ((pageIndex - 1) * page.Dimensions.Body.Height);
                  float pdfWidth = (float)Convert.ToDecimal(column.Attributes["Width"].Value) * reportScale;
                  float pdfHeight = (float)Convert.ToDecimal(column.Attributes["Height"].Value) * reportScale;

                  // The page is closed when the cell's bottom plus the reserved footer would pass
                  // the body height, or when a split is pending.
                  if (pdfY + pdfHeight + pdfFooterHeight > page.Dimensions.Body.Height || hasSplit)
                  {
                     #region Write PDF Footer

                     WriteFooter(configuration, page, xOffset, reportScale, footerTop, horizontalBoundaries, verticalBoundaries, columns, styles);


                     #endregion

                     // The page is added only after its footer has been drawn.
                     pdfDocument.Pages.Add(page);

                     // The new page uses the same size, orientation and 36-point margin as the
                     // first one.
                     page = new ceTe.DynamicPDF.Page(pageSize, pageOrientation, 36F);

                     // Body rows on the new page are pushed down by the height of the repeated
                     // header.
                     yOffset = yOffset + pdfHeaderBottom;                                              
                     pageIndex += 1;

                     #region Header Rows

                     WriteSection(configuration, page, xOffset, 0F, reportScale, 0, headerTop, horizontalBoundaries, verticalBoundaries, columns, styles);

                     // For an overflow break (not a line-pattern split), the current page-break
                     // band is drawn under the header, and its height is added to the shift.
                     if (!hasSplit && pageBreaks.Count > 0)
                     {
                        WriteSection(configuration, page, xOffset, pdfHeaderBottom, reportScale, pageBreaks[lineIndex], pageBreaks[lineIndex + 1], horizontalBoundaries, verticalBoundaries, columns, styles);

                        yOffset = yOffset + (float)(pageBreaks[lineIndex + 1] - pageBreaks[lineIndex]) * reportScale; 
                     }
                     
                     #endregion
 
                     // This shift makes the overflowing row land just below the header and band:
                     // with a body height of 720, a header of 50, no band and pdfY 700, the row's
                     // next computed pdfY is 50, and the following rows keep their spacing.
                     yOffset = yOffset + page.Dimensions.Body.Height - pdfY;                     
                     // This cell is placed with the same result directly, since its pdfY was
                     // computed for the old page.
                     pdfY = pdfHeaderBottom;

                     if (!hasSplit && pageBreaks.Count > 0)
                     {
                        pdfY = pdfY + (float)(pageBreaks[lineIndex + 1] - pageBreaks[lineIndex]) * reportScale;
                     }                   
                     
                     // Cleared here, so a line-pattern row forces only one break.
                     hasSplit = false;
                  }

                  #region Write PDF Columns

                  if (column.FirstChild != null)
                  {
                     XmlNode xmlLabel = column.FirstChild;

                     if (column.FirstChild.Name == "Label")
                     {
                        WriteLabel(page, styles, column, xmlLabel, pdfX, pdfY, pdfWidth, pdfHeight, reportScale);                  
                     }
                     else if (column.FirstChild.Name == "Image")
                     {
                        WriteImage(configuration, page, styles, column, xmlLabel, pdfX, pdfY, pdfWidth, pdfHeight, reportScale);
                     }
                  }

                  #endregion                  
               }
            }
         }

         #endregion

         #region Write PDF Footer

         // The last page gets its footer and is added before the whole document is drawn to the
         // stream.
         WriteFooter(configuration, page, xOffset, reportScale, footerTop, horizontalBoundaries, verticalBoundaries, columns, styles);

         pdfDocument.Pages.Add(page);
         pdfDocument.Draw(_Http.GetStream());

         #endregion
      }
      
      private void WriteImage(Configuration configuration, ceTe.DynamicPDF.Page page, Dictionary<string, Style> styles, XmlNode column, XmlNode firstChild, float x, float y, float width, float height, float reportScale)
      {
         // The handler is called with no HTTP context, an empty query and no user, and an
         // unregistered Url throws a KeyNotFoundException.
         HttpBinaryWriter httpImage = (HttpBinaryWriter)configuration.HttpHandlers[firstChild.Attributes["Url"].Value].CreateResponse(configuration, (HttpContext)null, firstChild.Attributes["Url"].Value, new global::System.Collections.Specialized.NameValueCollection(), null, (User)null).ProcessRequest();
         // The handler's output is copied into memory and rewound, so the PDF image reads it from
         // the start.
         MemoryStream image = new MemoryStream();

         httpImage.WriteTo(image);
         image.Position = 0;

         // The image is placed at the cell's corner with a fixed factor of 0.75; the cell's width
         // and height are used only for its border lines.
         ceTe.DynamicPDF.PageElements.Image pdfImage = new ceTe.DynamicPDF.PageElements.Image(image, x, y, 0.75F);

         // A style on the column takes precedence over one on the image, and the name must exist
         // in styles or the lookup throws; for images, only the borders are used.
         if (column.Attributes["Style"] != null || firstChild.Attributes["Style"] != null)
         {
            Style pdfStyle = styles[(column.Attributes["Style"] ?? firstChild.Attributes["Style"]).Value];

            if (pdfStyle.TopBorder != null)
            {
               DrawBorder(x, y, x + width, y, pdfStyle.TopBorder, page.Elements, reportScale);
            }

            if (pdfStyle.BottomBorder != null)
            {
               DrawBorder(x, y + height, x + width, y + height , pdfStyle.BottomBorder, page.Elements, reportScale);
            }

            if (pdfStyle.LeftBorder != null)
            {
               // LeftBorder is drawn on the left edge and RightBorder on the right edge; the same
               // mapping is used in WriteLabel.
               DrawBorder(x, y, x, y + height, pdfStyle.LeftBorder, page.Elements, reportScale);
            }

            if (pdfStyle.RightBorder != null)
            {
               DrawBorder(x + width, y, x + width, y + height, pdfStyle.RightBorder, page.Elements, reportScale);
            }
         }

         // The image is added after its border lines, so it follows them in the page's element
         // order.
         page.Elements.Add(pdfImage);
      }

      /// <summary>
      /// The Text attribute is required; the label box covers the whole cell, and text is aligned
      /// within it.
      /// </summary>
      private void WriteLabel(ceTe.DynamicPDF.Page page, Dictionary<string, Style> styles, XmlNode column, XmlNode xmlLabel, float x, float y, float width, float height, float reportScale)
      {
         ceTe.DynamicPDF.PageElements.Label pdfLabel = new ceTe.DynamicPDF.PageElements.Label(xmlLabel.Attributes["Text"].Value, x, y, width, height);

         if (column.Attributes["Style"] != null || xmlLabel.Attributes["Style"] != null)
         {
            // The column's Style attribute overrides the label's own, and the name must be a key
            // in styles.
            Style pdfStyle = styles[(column.Attributes["Style"] ?? xmlLabel.Attributes["Style"]).Value];

            pdfLabel.Font = pdfStyle.Font;
            pdfLabel.TextColor = pdfStyle.FontColor;
            // ParseStyle gives a font size relative to 1, so the final size is that factor times
            // reportScale.
            pdfLabel.FontSize = pdfStyle.FontSize * reportScale;

            if (pdfStyle.TopBorder != null)
            {
               DrawBorder(x, y, x + width, y, pdfStyle.TopBorder, page.Elements, reportScale);
            }

            if (pdfStyle.BottomBorder != null)
            {
               DrawBorder(x, y + height, x + width, y + height, pdfStyle.BottomBorder, page.Elements, reportScale);
            }

            if (pdfStyle.LeftBorder != null)
            {
               DrawBorder(x, y, x, y + height, pdfStyle.LeftBorder, page.Elements, reportScale);
            }

            if (pdfStyle.RightBorder != null)
            {
               DrawBorder(x + width, y, x + width, y + height, pdfStyle.RightBorder, page.Elements, reportScale);
            }
         }
         else
         {
            // Without any style, the label gets the same font and size as a style with no font
            // settings.
            pdfLabel.Font = ceTe.DynamicPDF.FontFamily.Helvetica.Regular;
            pdfLabel.FontSize = reportScale;
         }

         // Unless overridden, text is left-aligned and vertically centred; alignment values are
         // matched case-insensitively, and unknown values keep the defaults.
         ceTe.DynamicPDF.TextAlign pdfTextAlign = TextAlign.Left;
         VAlign pdfVerticalAlign = VAlign.Center;

         if (column.Attributes["Alignment"] != null)
         {
            switch (column.Attributes["Alignment"].Value.ToLower())
            {
               case "left": pdfTextAlign = TextAlign.Left; break;
               case "center": pdfTextAlign = TextAlign.Center; break;
               case "right": pdfTextAlign = TextAlign.Right; break;
            }
         }

         if (column.Attributes["VerticalAlignment"] != null)
         {
            switch (column.Attributes["VerticalAlignment"].Value.ToLower())
            {
               case "top": pdfVerticalAlign = VAlign.Top; break;
               case "center": pdfVerticalAlign = VAlign.Center; break;
               case "bottom": pdfVerticalAlign = VAlign.Bottom; break;
            }
         }

         pdfLabel.Align = pdfTextAlign;
         pdfLabel.VAlign = pdfVerticalAlign;
         page.Elements.Add(pdfLabel);
      }

      /// <summary>
      /// Scales the parsed width by reportScale / Points(1), so borders keep their parsed width at
      /// the unscaled size and shrink with the report. Only solid, dashed, dotted and double draw
      /// anything.
      /// </summary>
      private void DrawBorder(float x1, float y1, float x2, float y2, Border border, ceTe.DynamicPDF.PageElements.Group group, float reportScale)
      {
         float width = border.Width * (reportScale / (float)Points(1));

         if (border.BorderStyle == "solid")
         {
            group.Add(new ceTe.DynamicPDF.PageElements.Line(x1, y1, x2, y2, width, border.Color, ceTe.DynamicPDF.LineStyle.Solid));
         }
         else if (border.BorderStyle == "dashed")
         {
            group.Add(new ceTe.DynamicPDF.PageElements.Line(x1, y1, x2, y2, width, border.Color, ceTe.DynamicPDF.LineStyle.Dash));
         }
         else if (border.BorderStyle == "dotted")
         {
            group.Add(new ceTe.DynamicPDF.PageElements.Line(x1, y1, x2, y2, width, border.Color, ceTe.DynamicPDF.LineStyle.Dots));
         }
         else if (border.BorderStyle == "double")
         {
            // A double border becomes two solid lines, each a third of the width, offset into the
            // cell: for a width of 3, both are 1 thick and centred 0.5 and 2.5 from the edge,
            // leaving a gap of 1.
            if (x1 == x2)
            {
               group.Add(new ceTe.DynamicPDF.PageElements.Line(x1 + width / 6, y1, x1 + width / 6, y2, width / 3, border.Color, ceTe.DynamicPDF.LineStyle.Solid));
               group.Add(new ceTe.DynamicPDF.PageElements.Line(x1 + width - width / 6, y1, x1 + width - width / 6, y2, width / 3, border.Color, ceTe.DynamicPDF.LineStyle.Solid));
            }

            if (y1 == y2)
            {
               group.Add(new ceTe.DynamicPDF.PageElements.Line(x1, y1 + width / 6, x2, y2 + width / 6, width / 3, border.Color, ceTe.DynamicPDF.LineStyle.Solid));
               group.Add(new ceTe.DynamicPDF.PageElements.Line(x1, y1 + width - width / 6, x2, y2 + width - width / 6, width / 3, border.Color, ceTe.DynamicPDF.LineStyle.Solid));
            }
         }
      }
      
      private ceTe.DynamicPDF.Color ParseColor(string value)
      {
         // Color.FromName resolves only named colors, such as "Black"; a hex string such as "#000"
         // is not a name and yields R, G and B of 0.
         global::System.Drawing.Color colorDefinition = global::System.Drawing.Color.FromName(value);
         ceTe.DynamicPDF.Color pdfColor = new ceTe.DynamicPDF.RgbColor(colorDefinition.R, colorDefinition.G, colorDefinition.B);
         
         return pdfColor;
      }

      /// <summary>
      /// Splits the text on ';' and then ':', trimming names and values, so "border-bottom: solid
      /// 1px #000;" gives border-bottom = "solid 1px #000". Later duplicates replace earlier ones.
      /// Only entries that are exactly empty are skipped; an entry with no ':', such as one holding
      /// only spaces, throws.
      /// </summary>
      private Style ParseStyle(string value)
      {
         Style result = new Style();
         Dictionary<string, string> styleProperties = new Dictionary<string, string>();
         
         if (value != null)
         {
            foreach (string style in value.Split(';'))
            {
               if (style != "")
               {
                  string[] styleNameValue = style.Split(':');

                  // Only the text between the first and second colon is kept as the value.
                  styleProperties[styleNameValue[0].Trim()] = styleNameValue[1].Trim();
               }
            }
         }

         #region Parse Borders

         // Any key containing "border" gives all four sides a Border object, even sides that no
         // rule sets; those keep a null style and are not drawn.
         bool hasBorder = false;

         foreach (string key in styleProperties.Keys)
         {
            if (key.Contains("border"))
            {
               hasBorder = true;
               break;
            }
         }

         if (hasBorder)
         {
            string[] borderSides = new string[] { "Top", "Right", "Bottom", "Left" };

            // Per side, the order of precedence is border-<side>, then its -style/-width/-color
            // longhands, then the border-style lists.
            foreach (string borderSide in borderSides)
            {
               Border border = new Border();

               //border-bottom: solid 1pt #000
               if (styleProperties.ContainsKey("border-" + borderSide.ToLower()))
               {
                  // The shorthand must hold style, width and color in that order, separated by
                  // single spaces; fewer tokens throw.
                  string[] borderDetails = styleProperties["border-" + borderSide.ToLower()].Split(' ');
                  
                  border.BorderStyle = borderDetails[0].ToLower();
                  border.Width = (float)Points(borderDetails[1]) * 0.75F;
                  border.Color = ParseColor(borderDetails[2]);
               }
               //border-bottom-style: solid;
               //border-bottom-width: 1pt
               //border-bottom-color: #000
               else if (styleProperties.ContainsKey("border-" + borderSide.ToLower() + "-style"))
               {
                  border.BorderStyle = styleProperties["border-" + borderSide.ToLower() + "-style"].ToLower();

                  if (styleProperties.ContainsKey("border-" + borderSide.ToLower() + "-width"))
                  {
                     border.Width = (float)Points(styleProperties["border-" + borderSide.ToLower() + "-width"]) * 0.75F;
                  }

                  if (styleProperties.ContainsKey("border-" + borderSide.ToLower() + "-color"))
                  {
                     border.Color = ParseColor(styleProperties["border-" + borderSide.ToLower() + "-color"]);
                  }
               }
               //border-style: solid;
               //border-width: 1pt
               //border-color: #000
               else if (styleProperties.ContainsKey("border-style"))
               {
                  string[] arrBorderStyles = styleProperties["border-style"].Split(' ');

                  // Lists are indexed by side position modulo their length, with sides ordered
                  // Top, Right, Bottom, Left: "solid dashed" gives Top solid, Right dashed, Bottom
                  // solid and Left dashed.
                  border.BorderStyle = arrBorderStyles[Array.IndexOf(borderSides, borderSide) % arrBorderStyles.Length].ToLower();

                  if (styleProperties.ContainsKey("border-width"))
                  {
                     arrBorderStyles = styleProperties["border-width"].Split(' ');
                     border.Width = (float)Points(arrBorderStyles[Array.IndexOf(borderSides, borderSide) % arrBorderStyles.Length]) * 0.75F;
                  }

                  if (styleProperties.ContainsKey("border-color"))
                  {
                     arrBorderStyles = styleProperties["border-color"].Split(' ');
                     border.Color = ParseColor(arrBorderStyles[Array.IndexOf(borderSides, borderSide) % arrBorderStyles.Length]);
                  }
               }

               // A plain border property overrides whatever the earlier branches set, for every
               // side.
               if (styleProperties.ContainsKey("border"))
               {
                  string[] arrBorderStyles = styleProperties["border"].Split(' ');

                  border.BorderStyle = arrBorderStyles[0].ToLower();
                  border.Width = (float)Points(arrBorderStyles[1]) * 0.75F;
                  border.Color = ParseColor(arrBorderStyles[2]);
               }

               switch (borderSide)
               {
                  case "Top": result.TopBorder = border; break;
                  case "Right": result.RightBorder = border; break;
                  case "Bottom": result.BottomBorder = border; break;
                  case "Left": result.LeftBorder = border; break;
               }
            }
         }

         #endregion

         #region Parse Font

         bool isBold = false;
         bool isItalic = false;
         string fontFamily = null;

         // Bold and italic match only the exact lower-case values after trimming.
         if (styleProperties.ContainsKey("font-weight") && styleProperties["font-weight"] == "bold")
         {
            isBold = true;
         }

         if (styleProperties.ContainsKey("font-style") && styleProperties["font-style"] == "italic")
         {
            isItalic = true;
         }

         if (styleProperties.ContainsKey("color"))
         {
            result.FontColor = ParseColor(styleProperties["color"]);
         }
         else
         {
            result.FontColor = ceTe.DynamicPDF.RgbColor.Black;
         }

         if (styleProperties.ContainsKey("font-family"))
         {
            fontFamily = styleProperties["font-family"];
         }

         if (styleProperties.ContainsKey("font-size"))
         {
            // The size is stored relative to Points(1.8M), so WriteLabel can multiply it by
            // reportScale; with no font-size, the factor is 1.
            result.FontSize = (float)(Points(styleProperties["font-size"]) / Points(1.8M));
         }
         else
         {
            result.FontSize = 1F;
         }

         // Every style resolves to a Helvetica variant chosen only by bold and italic.
         if (isBold && isItalic)
         {
            result.Font = ceTe.DynamicPDF.FontFamily.Helvetica.BoldItalic;
         }
         else if (isBold)
         {
            result.Font = ceTe.DynamicPDF.FontFamily.Helvetica.Bold;
         }
         else if (isItalic)
         {
            result.Font = ceTe.DynamicPDF.FontFamily.Helvetica.Italic;
         }
         else
         {
            result.Font = ceTe.DynamicPDF.FontFamily.Helvetica.Regular;
         }

         #endregion

         return result;
      }
   }
}
