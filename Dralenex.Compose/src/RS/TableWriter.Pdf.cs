/*
 * Builds a paginated PDF of a report's displayed columns and writes it to the response stream.
 * Data is queried and loaded, and pages are seeded from the last group marked PageBreak, or as one
 * page for the whole cursor. The page is sized to fit letter or legal paper, then split by a
 * measuring pass that uses the same line heights as the drawing pass. Each page is then drawn with
 * header, criteria, footer, column titles, group headers, rows and totals. Large documents can be
 * flushed in batches through a merge document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.Merger;
using Dralenex;
using DralenexSystem = Dralenex.System;
using Dralenex.Compose.RS.Report;

namespace Dralenex.Compose.RS
{
    public sealed partial class TableWriter
    {
        public static partial class Pdf
        {
            /// <summary>
            /// Layout is in line units multiplied by reportScale, which is 9 at full size.
            /// Vertically, a row takes 1.5 units, a group header 2 and a group footer 1.5.
            /// </summary>
            public static void WriteReport(DralenexSystem.HttpBinaryWriter http, TableWriter compose, DralenexSystem.ITemplateContext context)
            {
                int startGroupIndex = 0;
                Document document = new Document();
                MergeDocument merge = new MergeDocument();
                compose.Report.QueryData();
                compose.Report.LoadData();
                ReportProperties report = compose.Report;
                ReportCursor cursor = report.Cursor;
                List<ReportColumn> columnList = new List<ReportColumn>();
                report.Cursor.Columns.Sort();
                foreach (ReportColumn c in report.Cursor.Columns.Sort())
                    if (c.GetDisplay() && !columnList.Contains(c))
                        columnList.Add(c);

                GroupProperties tableGroup = null;

                // Scans backward, so the highest-index group with PageBreak true decides where
                // pages start.
                for (int i = report.Groups.Count - 1; i >= 0; --i)
                {
                    if (report.Groups[i].PageBreak == true)
                    {
                        tableGroup = report.Groups[i];
                        break;
                    }
                }

                // Determine first/last rows of each page, for group totals, first/last page...

                List<Page> pageList = new List<Page>();

                // Create pages from nested table groups
                if (tableGroup != null)
                {
                    ReportGroupCursor firstGroupCursor = tableGroup.Cursor;
                    firstGroupCursor.Reset();
                    // Each move of the group cursor creates one page, chained to the previous page
                    // through NextPage.
                    while (firstGroupCursor.MoveNext())
                    {
                        Page page = new Page(cursor, report.Groups, int.MaxValue);
                        if (pageList.Count > 0) pageList[pageList.Count - 1].NextPage = page;
                        pageList.Add(page);
                    }
                }
                // Create pages from flat table
                else
                {
                    cursor.Reset();
                    cursor.MoveNext();
                    pageList.Add(new Page(cursor, report.Groups, int.MaxValue));
                }

                // Calculate the total nested groups (columns that should be indented)
                decimal indentCount = 0;
                // Every group with a header adds one unit of left indent, and the first column
                // starts after it.
                for (int i = 0; i < report.Groups.Count; ++i)
                    if (report.Groups[i].Header != null)
                        ++indentCount;

                // Calculate the starting horizontal coordinates for each column title and data...

                decimal[] columnX = new decimal[columnList.Count];
                // Columns sit side by side with a one-unit gap. With indentCount 1 and widths 10
                // and 20, columnX is [1, 12].
                for (int j = 0; j < columnList.Count; ++j)
                    if (j == 0) columnX[j] = indentCount;
                else columnX[j] = columnX[j - 1] + columnList[j - 1].GetWidth() + 1;

                // Calculate page size and scale based on table width...

                PageOrientation orientation = PageOrientation.Landscape;
                PageSize size = PageSize.Letter;
                // Margins are 36 on each side. The table width is the last column's right edge
                // times 9; for the example above, (12 + 20) * 9 = 288. That is at most 630, so the
                // page is portrait unless PrintOrientation says Landscape. Legal is chosen only
                // for landscape, either when requested or when the width exceeds 828 and Letter is
                // not explicitly set.
                float reportMargin = 36;

                // Calculate width of report

                float reportWidth = (float)(columnX[columnX.Length - 1] + columnList[columnList.Count - 1].GetWidth()) * 9;

                // Portrait-orientation only if explicitly specified or if data fits portrait page

                if (string.Equals(report.PrintOrientation, "Portrait", StringComparison.OrdinalIgnoreCase) || (!string.Equals(report.PrintOrientation, "Landscape", StringComparison.OrdinalIgnoreCase) && reportWidth <= 630))
                    orientation = PageOrientation.Portrait;

                // Use legal size if explicitly specified, or if data will not fit landscape letter...

                else if (string.Equals(report.PrintSize, "Legal", StringComparison.OrdinalIgnoreCase) || (!string.Equals(report.PrintSize, "Letter", StringComparison.OrdinalIgnoreCase) && orientation == PageOrientation.Landscape && reportWidth > 828))
                    size = PageSize.Legal;

                // Create page and calculate scale for report columns...

                ceTe.DynamicPDF.Page p = new ceTe.DynamicPDF.Page(size, orientation, reportMargin);

                // A table wider than the page body shrinks the scale proportionally. A 720-wide
                // table on a 540-wide body gives 540 / 720 * 9 = 6.75.
                float reportScale = 9;
                if (p.Dimensions.Body.Width < reportWidth)
                    reportScale = p.Dimensions.Body.Width / reportWidth * 9;

                // Narrower tables are centred. A 288-wide table on a 540-wide body shifts every
                // column right by (540 - 288) / 2 / 9 = 14 units.
                float reportIndent = Math.Max((p.Dimensions.Body.Width - reportWidth) / 2, 0) / reportScale;
                for (int j = 0; j < columnList.Count; ++j)
                    columnX[j] += (decimal)reportIndent;

                // Calculate column title lines required...

                decimal titleLines = 1.5M;
                // Each '|' in a title adds 1.25 units to the 1.5-unit base, so "Sales|Net|Total"
                // needs 2 * 1.25 + 1.5 = 4.
                for (int i = 0; i < columnList.Count; ++i)
                    if (columnList[i].GetTitle() != null)
                        titleLines = Math.Max((decimal)(columnList[i].GetTitle().Text.Split('|').Length - 1) * 1.25M + 1.5M, titleLines);

                // Calculate header criteria lines required...

                decimal headerLines = 0;
                // One Header parameter is enough to reserve 1.5 * PdfHeight units, or 1.5 when
                // PdfHeight is null.
                if (report.Criteria != null)
                {
                    foreach (Report.Criteria.ParameterProperties parameter in report.Criteria.Parameters)
                    {
                        if ((parameter.Location ?? report.Criteria.DefaultLocation) == "Header")
                        {
                            headerLines = 1.5M * (report.Criteria.PdfHeight ?? 1);
                            break;
                        }
                    }
                }

                // Calculate footer criteria lines required...

                decimal footerLines = 0;
                // Unlike the header, a footer with no PdfHeight reserves zero units.
                if (report.Criteria != null)
                {
                    foreach (Report.Criteria.ParameterProperties parameter in report.Criteria.Parameters)
                    {
                        if ((parameter.Location ?? report.Criteria.DefaultLocation) == "Footer")
                        {
                            footerLines = 1.5M * (report.Criteria.PdfHeight ?? 0);
                            break;
                        }
                    }
                }

                // Calculate number of data rows per page...

                decimal pdfPageLines = (decimal)(p.Dimensions.Body.Height / reportScale) - (4 + titleLines + headerLines + footerLines);

                // Split result rows and group totals into pages...

                if (cursor.RowCount > 0)
                {
                    // The usable height is the body height in scaled units less a fixed 4 units
                    // and the title, header and footer lines. For a body 540 high at scale 9 with
                    // 1.5 title lines, that leaves 60 - 5.5 = 54.5 units.
                    for (int i = 0; i < pageList.Count; ++i)
                    {
                        // The running height restarts for each page and must advance exactly as
                        // the drawing loop below does, or the split points will not match what is
                        // drawn.
                        decimal pdfPageLine = 0;
                        int lastRow = 0;
                        pageList[i].Reset();
                        while (pageList[i].MoveNext())
                        {
                            if (pageList[i].StartGroup)
                            {
                                for (int j = 0; j < pageList[i].StartGroups.Length; ++j)
                                    if (report.Groups[j].Header != null && pageList[i].StartGroups[j] != null)
                                        pdfPageLine += 2;
                            }

                            pdfPageLine += 1.5M;

                            if (pageList[i].EndGroup)
                            {
                                for (int j = pageList[i].EndGroups.Length - 1; j >= 0; --j)
                                {
                                    if (report.Groups[j].Footer != null && pageList[i].EndGroups[j] != null)
                                        pdfPageLine += 1.5M;
                                }
                            }

                            // Once the height exceeds the limit, Split(lastRow) returns a page
                            // that is inserted right after this one, so the outer loop measures it
                            // next. lastRow counts the rows already visited on this page.
                            if (pdfPageLine > pdfPageLines)
                            {
                                pageList.Insert(i + 1, pageList[i].Split(lastRow));
                            }

                            ++lastRow;
                        }
                    }
                }

                // Write the cached document...

                int pageNumber = 0;
                GC.GetTotalMemory(true);

                // Batched merging needs more than 250 pages and the PdfMergeEnabled setting equal
                // to Y in any letter case.
                bool mergeDocument = pageList.Count > 250 && string.Equals(context.Configuration.Settings["PdfMergeEnabled"], "Y", StringComparison.OrdinalIgnoreCase);
                if (mergeDocument)
                    GC.Collect();

                foreach (Page page in pageList)
                {
                    // The measuring pass advanced each page's cursor, so it is rewound before
                    // drawing.
                    page.Reset();

                    p = new ceTe.DynamicPDF.Page(size, orientation, reportMargin);
                    ++pageNumber;

                    WritePageHeader(p, report.Title ?? context.HttpHandler.Description, reportScale, pageNumber, pageList.Count, headerLines);
                    WriteCriteria(p, report.Criteria, context.HttpContext.Request.QueryString, "Header", reportScale, 0);
                    WritePageFooter(p, report.Criteria, context.HttpContext.Request.QueryString, report.Version, reportScale, footerLines);

                    decimal pdfPageLine = 2 + headerLines;

                    for (int j = 0; j < columnList.Count; ++j)
                        WriteColumnTitle(p, columnList[j], page, columnX[j], pdfPageLine, titleLines, reportScale);

                    pdfPageLine += titleLines;

                    if (cursor.RowCount > 0)
                    {
                        while (page.MoveNext())
                        {
                            if (page.StartGroup)
                            {
                                // startGroupIndex counts header-bearing groups from index 0 and
                                // gives the indent level passed to each group header. The footer
                                // calls on the same row reuse its last value.
                                startGroupIndex = 0;

                                for (int j = 0; j < page.StartGroups.Length; ++j)
                                {
                                    if (report.Groups[j].Header != null)
                                    {
                                        if (page.StartGroups[j] != null)
                                        {
                                            WriteGroupHeader(p, page.StartGroups[j], startGroupIndex, pdfPageLine, reportScale);
                                            pdfPageLine += 2;
                                        }
                                        ++startGroupIndex;
                                    }
                                }
                            }

                            for (int j = 0; j < columnList.Count; ++j)
                                WriteDetail(p, columnList[j], page, columnX[j], pdfPageLine, reportScale);

                            pdfPageLine += 1.5M;

                            // Footers are written from the last group backward. The loop stops
                            // after a group whose PageBreak is true, so lower-index groups get no
                            // footer on that row.
                            if (page.EndGroup)
                            {
                                for (int j = page.EndGroups.Length - 1; j >= 0; --j)
                                {
                                    if (report.Groups[j].Footer != null && page.EndGroups[j] != null)
                                    {
                                        WriteGroupFooter(p, page.EndGroups[j], startGroupIndex, pdfPageLine, reportScale);

                                        // Totals are drawn as grand totals when the group's
                                        // PageBreak is true, or, when PageBreak is unset, only for
                                        // group 0.
                                        for (int k = 0; k < columnList.Count; ++k)
                                            WriteTotal(p, page.EndGroups[j], columnList[k], columnX[k], pdfPageLine, reportScale, report.Groups[j].PageBreak ?? j == 0);

                                        pdfPageLine += 1.5M;

                                        if (page.EndGroups[j].PageBreak == true)
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    document.Pages.Add(p);

                    // Every 100 pages, the pending document is drawn, appended to the merge
                    // document and replaced by an empty one, then memory is collected.
                    if (mergeDocument && document.Pages.Count >= 100)
                    {
                        Dralenex.System.Log.Message("Merging at page #" + merge.Pages.Count + ", Current Memory consumption: " + GC.GetTotalMemory(false).ToString() + " bytes.");
                        merge.Append(new PdfDocument(document.Draw()));
                        document = new Document();
                        GC.Collect();
                    }
                }

                if (mergeDocument)
                {
                    merge.Append(new PdfDocument(document.Draw()));
                    merge.Draw(http.GetStream());
                }
                else
                    document.Draw(http.GetStream());

                // Done...

                compose.Http = http;
            }

            /// <summary>
            /// Draws nothing for a column without a total. Otherwise a thin rule is drawn just
            /// above the row. The group cursor's total for the column is formatted with the
            /// column's type and format, and coloured by evaluating the total's Color against that
            /// cursor. Grand totals also get a double rule beneath, at 1.6 and 1.8 units.
            /// </summary>
            private static void WriteTotal(ceTe.DynamicPDF.Page pdfPage, GroupProperties group, ReportColumn column, decimal pdfPageX, decimal pdfPageY, float reportScale, bool grandTotal)
            {
                ReportColumn.Total total = column.GetTotal();
                if (total != null)
                {
                    WriteLine(pdfPage, pdfPageX, pdfPageY + 0.1M, pdfPageX + column.GetWidth(), pdfPageY + 0.1M, 0.08M, reportScale);

                    WriteLabel(pdfPage, FormatValue(column.GetDataType(), group.Cursor.GetTotal(column).TotalAmount, column.GetFormat()), 1, pdfPageX, pdfPageY, column.GetWidth(), 1.5M, reportScale, column.GetAlignment(), group.Cursor.Evaluate<string>(total.Color), column.GetBold() ?? false, column.GetItalic() ?? false);

                    if (grandTotal)
                    {
                        WriteLine(pdfPage, pdfPageX, pdfPageY + 1.6M, pdfPageX + column.GetWidth(), pdfPageY + 1.6M, 0.08M, reportScale);
                        WriteLine(pdfPage, pdfPageX, pdfPageY + 1.8M, pdfPageX + column.GetWidth(), pdfPageY + 1.8M, 0.08M, reportScale);
                    }
                }
            }
        }
    }
}
