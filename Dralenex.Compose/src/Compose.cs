/*
 * Renders a template into an HTTP response whose format comes from the requested resource's file
 * extension. The Compose interpreter first runs its element child through a light interpreter only
 * to learn the element's type. It then runs the frame and the real element child, and either
 * adopts the writer that child created (documents and lists) or builds a response writer itself
 * and streams a report or map through a format-specific writer. The Document interpreter picks a
 * writer by extension and stores it in a new scope as "$HttpWriter". It runs its style and
 * report-element children and, for layout formats, buffers an XML layout in memory before
 * converting it or handing its raw bytes to an enclosing report context. While
 * ComposeProperties.Http is null, its script result comes from report data instead of the base
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dralenex.System;

namespace Dralenex.Compose
{
    /// <summary>
    /// Root "Compose" template, allowing a frame child and a composable element child; after
    /// execution it holds the executed element and any response writer chosen for it.
    /// </summary>
    [Template("Compose")]
    [TemplateChildren(typeof(FrameProperties), typeof(ComposeElementProperties))]
    public sealed class ComposeProperties : RootTemplateProperties
    {
        /// <summary>
        /// Assigned by Interpreter.Execute from the re-executed child; ScriptFunctionResult casts
        /// it to a report, so it must be a ReportProperties whenever Http is still null.
        /// </summary>
        public ComposeElementProperties ComposeElementProperties;
        /// <summary>
        /// With no response writer, the script result is a list built from one report column; once
        /// Http is set, the base result is used instead.
        /// </summary>
        public override ScriptValue ScriptFunctionResult
        {
            get
            {
                if (this.Http == null)
                {
                    // Data is queried and then loaded before the cursor is read; both calls happen
                    // on each access to this property.
                    var rs = (Dralenex.Compose.RS.ReportProperties)this.ComposeElementProperties;
                    rs.QueryData();
                    rs.LoadData();
                    var column = (Dralenex.Compose.RS.ReportColumn)null;
                    // Picks the first column, in Sort order, whose GetDisplay is true; with sorted
                    // columns A (hidden), B (shown), C (shown), B is chosen and C is ignored.
                    foreach (var c in rs.Cursor.Columns.Sort())
                    {
                        if (c.GetDisplay())
                        {
                            column = c;
                            break;
                        }
                    }
                    if (column == null)
                    {
                        // No displayed column yields a null script value rather than an empty
                        // list.
                        return ScriptValue.Null;
                    }
                    else
                    {
                        var columnValues = new List<ScriptValue>();
                        // Rewinds the cursor so that every row is read from the start, whatever
                        // position loading left it at.
                        rs.Cursor.Reset();
                        while (rs.Cursor.MoveNext())
                        {
                            // Reads by the column's own Index, not its place in the sorted
                            // sequence, so three rows give a list of three values from that
                            // column.
                            columnValues.Add(new ScriptValue(rs.Cursor[column.Index]));
                        }
                        return (ScriptValue)columnValues;
                    }
                }
                // A response writer exists, so the report-column path is skipped entirely.
                return base.ScriptFunctionResult;
            }
        }

        public sealed class Interpreter : TemplateInterpreter<ComposeProperties>
        {
            public sealed class ComposeElementInterpreter : TemplateInterpreter
            {
                /// <summary>
                /// Prepare fills the properties, scope and trace flag through ref parameters, and
                /// the finally block undoes only what Prepare reached: the trace is ended first,
                /// then the scope is disposed, even if Prepare throws. The result is used by
                /// Compose only to test the element's type.
                /// </summary>
                public sealed override TemplateProperties Execute(Template template, ITemplateContext context)
                {
                    var properties = (TemplateProperties)null;
                    var scope = (TemplateContextScope)null;
                    var beginTrace = false;
                    try
                    {
                        Prepare(template, context, ref properties, ref scope, ref beginTrace);
                        return properties;
                    }
                    finally
                    {
                        if (beginTrace)
                        {
                            EndTrace(template);
                        }
                        if (scope != null)
                        {
                            scope.Dispose();
                        }
                    }
                }

            }
            public override ComposeProperties Execute(Template template, ComposeProperties compose, ITemplateContext context)
            {
                // This first pass only identifies the element type; the matching branch below
                // executes the child again with its own interpreter.
                var o = ExecuteChild<ComposeElementProperties>(template, context, new Interpreter.ComposeElementInterpreter());
                // The frame is executed before the branch so that InitializeFrame or
                // CreateHttpHtmlWriter can use it.
                var f = ExecuteChild<FrameProperties>(template, context);
                if (o is DocumentProperties)
                {
                    // The document's own interpreter creates and fills its writer; Compose adopts
                    // that writer, which also turns ScriptFunctionResult over to the base result.
                    compose.ComposeElementProperties = ExecuteChild<DocumentProperties>(template, context);
                    compose.Http = ((DocumentProperties)compose.ComposeElementProperties).Http;
                    compose.InitializeFrame(f);
                }
                else if (o is ListProperties)
                {
                    // Lists follow the same pattern as documents: the child's writer becomes the
                    // compose writer.
                    compose.ComposeElementProperties = ExecuteChild<ListProperties>(template, context);
                    compose.Http = ((ListProperties)compose.ComposeElementProperties).Http;
                    compose.InitializeFrame(f);
                }
                else if (o is RS.ReportProperties)
                {
                    // Path.GetExtension keeps the leading dot and takes text after the last dot,
                    // so "/r/sales.csv~xml" gives ".csv~xml".
                    var extension = Path.GetExtension(context.ResourcePathAndName);
                    if (context.HttpHandler.Cacheable)
                    {
                        // For cacheable handlers a previously stored report may be restored
                        // instead of rebuilt.
                        compose.ComposeElementProperties = RS.TableWriter.Html.Context.RestoreReport(template, context);
                    }
                    // The report child runs only when no report is held yet, inside its own scope
                    // so its variables end with it.
                    if (compose.ComposeElementProperties == null)
                    {
                        using (var scope = context.BeginScope())
                        {
                            compose.ComposeElementProperties = ExecuteChild<RS.ReportProperties>(template, context);
                        }
                    }
                    // A nested request for ".xml" only produces the report properties; no response
                    // is written here.
                    if (context.ParentContext == null || !extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        var writer = new RS.TableWriter()
                        {
                            Report = (RS.ReportProperties)compose.ComposeElementProperties
                        };
                        // ".xml" reaches this branch only at the top level, where it is rendered
                        // as HTML like ".html".
                        if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase) || extension.Equals(".html", StringComparison.OrdinalIgnoreCase))
                        {
                            compose.CreateHttpHtmlWriter(context, f);
                            RS.TableWriter.Html.WriteReport((HttpHtmlWriter)compose.Http, template, writer, context);
                        }
                        else if (extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                        {
                            // Each tabular format creates its writer with a matching content type
                            // and then casts Http to that writer's type, so the create call and
                            // the cast must change together.
                            compose.CreateHttpTextWriter(context, "text/csv");
                            RS.TableWriter.Csv.WriteReport((HttpTextWriter)compose.Http, writer, context);
                        }
                        else if (extension.Equals(".csv~xml", StringComparison.OrdinalIgnoreCase))
                        {
                            compose.CreateHttpTextWriter(context, "text/xml");
                            RS.TableWriter.CsvXml.WriteReport((HttpTextWriter)compose.Http, writer, context);
                        }
                        else if (extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                        {
                            compose.CreateHttpTextWriter(context, "application/vnd.ms-excel");
                            RS.TableWriter.Xls.WriteReport((HttpTextWriter)compose.Http, writer, context);
                        }
                        else if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            // PDF is the only report format written through a binary writer.
                            compose.CreateHttpBinaryWriter(context, "application/pdf");
                            RS.TableWriter.Pdf.WriteReport((HttpBinaryWriter)compose.Http, writer, context);
                        }
                        else if (extension.Equals(".map", StringComparison.OrdinalIgnoreCase))
                        {
                            // Map, chart and cht output are all HTML, built with the frame like
                            // the ".html" case.
                            compose.CreateHttpHtmlWriter(context, f);
                            RS.TableWriter.Map.WriteReport((HttpHtmlWriter)compose.Http, writer, context);
                        }
                        else if (extension.Equals(".chart", StringComparison.OrdinalIgnoreCase))
                        {
                            compose.CreateHttpHtmlWriter(context, f);
                            RS.TableWriter.Chart.WriteReport((HttpHtmlWriter)compose.Http, writer, context);
                        }
                        else if (extension.Equals(".cht", StringComparison.OrdinalIgnoreCase))
                        {
                            compose.CreateHttpHtmlWriter(context, f);
                            RS.TableWriter.Cht.WriteReport((HttpHtmlWriter)compose.Http, writer, context);
                        }
                    }
                }
                else if (o is MapProperties)
                {
                    // Maps are written only for ".xml", ".html" and ".map"; for any other
                    // extension the map is executed but nothing is written here.
                    var extension = Path.GetExtension(context.ResourcePathAndName);
                    compose.ComposeElementProperties = ExecuteChild<MapProperties>(template, context);
                    var writer = new MapWriter()
                    {
                        Map = (MapProperties)compose.ComposeElementProperties
                    };
                    if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase) || extension.Equals(".html", StringComparison.OrdinalIgnoreCase) || extension.Equals(".map", StringComparison.OrdinalIgnoreCase))
                    {
                        compose.CreateHttpHtmlWriter(context, f);
                        MapWriter.Html.WriteReport((HttpHtmlWriter)compose.Http, template, writer, context);
                    }
                }
                return compose;
            }

            /// <summary>
            /// Extensions are listed without the leading dot, unlike the dotted comparisons made in
            /// Execute.
            /// </summary>
            public override IEnumerable<string> Extensions
            {
                get
                {
                    return new string[] { "html", "xhtml", "xml", "xls", "csv", "csv~xml", "pdf", "map", "kml", "chart", "cht" };
                }
            }
        }
    }



    /// <summary>
    /// Document element whose optional attributes feed the print and download writers; Http
    /// receives the writer created for the requested extension.
    /// </summary>
    [Template("Compose/Document")]
    [TemplateChildren(typeof(LayoutProperties), typeof(ReportProperties), typeof(StyleProperties), typeof(StyleSheetProperties))]
    public sealed class DocumentProperties : ComposeElementProperties
    {
        /// <summary>
        /// PrintOrientation and PrintSize are used only by the PDF writer.
        /// </summary>
        [OptionalTemplateAttribute]
        public string PrintOrientation;
        [OptionalTemplateAttribute]
        public string PrintSize;
        /// <summary>
        /// DownloadSize is passed only to the Excel writer.
        /// </summary>
        [OptionalTemplateAttribute]
        public decimal? DownloadSize;
        public HttpWriter Http;

        public sealed class Interpreter : TemplateInterpreter<DocumentProperties>
        {
            public override DocumentProperties Execute(Template template, DocumentProperties compose, ITemplateContext context)
            {
                // The scope holds "$HttpWriter" for children executed below and ends when this
                // method returns.
                using (var scope = context.BeginScope())
                {
                    var extension = Path.GetExtension(context.ResourcePathAndName);
                    // Builds a name from the path; "/reports/sales.html" becomes "_reports_sales"
                    // and then "reports_sales" after trimming. A request for "/reports/sales.css"
                    // gives the same identifier, so the page and its stylesheet agree. Replace is
                    // case-sensitive, so "SALES.HTML" keeps its suffix as "SALES-HTML".
                    var identifier = context.ResourcePathAndName.Replace(".css", "").Replace(".html", "").Replace(".xhtml", "").Replace("/", "_").Replace(".", "-").Trim('_');
                    // CSS output runs styles only when present, then writes the report element's
                    // rules through the text writer.
                    if (extension.Equals(".css", StringComparison.OrdinalIgnoreCase))
                    {
                        compose.Http = new HttpTextWriter(context.HttpContext, "text/css");
                        scope["$HttpWriter"] = compose.Http;

                        if (template.ContainsChild(typeof(StyleProperties)))
                        {
                            ExecuteChildren<StyleProperties>(template, context);
                        }
                        var reportElement = ExecuteChild<ReportElementProperties>(template, context);
                        var writer = new CssReportWriter((HttpTextWriter)compose.Http, context.Browser);
                        writer.WriteReportElement(reportElement, new ReportContext(context), identifier);
                    }
                    else if (extension.Equals(".html", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xhtml", StringComparison.OrdinalIgnoreCase))
                    {
                        // The same branch serves ".html" and ".xhtml"; the flag tells the writer
                        // which markup to produce.
                        var xhtml = extension.Equals(".xhtml", StringComparison.OrdinalIgnoreCase);
                        compose.Http = new HttpHtmlWriter(context.HttpContext);
                        ((HttpHtmlWriter)compose.Http).Description = context.HttpHandler.Description;
                        ((HttpHtmlWriter)compose.Http).Xhtml = xhtml;
                        scope["$HttpWriter"] = compose.Http;

                        ((HttpHtmlWriter)compose.Http).AddLink("/dralenex-compose-document.css", "stylesheet", "text/css");
                        ((HttpHtmlWriter)compose.Http).AddLink("/custom-compose-document.css", "stylesheet", "text/css");
                        // Only a top-level page links its own stylesheet: "/r/sales.xhtml" with
                        // query "?y=1" links "/r/sales.css?y=1", with Embed set.
                        if (context.ParentContext == null)
                        {
                            var link = new HttpHtmlWriter.Link
                            {
                                HRef = context.ResourcePathAndName.Replace("." + (xhtml ? "x" : "") + "html", ".css") + context.HttpContext.Request.Url.Query,
                                Rel = "stylesheet",
                                Type = "text/css",
                                Embed = true
                            };
                            ((HttpHtmlWriter)compose.Http).AddLink(link);
                        }

                        // Stylesheet children run only when the template declares them.
                        if (template.ContainsChild(typeof(StyleSheetProperties)))
                        {
                            ExecuteChildren<StyleSheetProperties>(template, context);
                        }
                        var reportElement = ExecuteChild<ReportElementProperties>(template, context);
                        var writer = new HtmlReportWriter((HttpHtmlWriter)compose.Http, context.Browser);
                        writer.WriteReportElement(reportElement, new ReportContext(context), identifier);
                    }
                    else if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        // XML output is the raw layout document, written byte for byte.
                        compose.Http = new HttpBinaryWriter(context.HttpContext, "text/xml");
                        scope["$HttpWriter"] = compose.Http;

                        var styles = (List<StyleProperties>)ExecuteChildren<StyleProperties>(template, context);
                        var reportElement = ExecuteChild<ReportElementProperties>(template, context);

                        // Layout is built in order: ComposeBegin, styles, report element,
                        // ComposeEnd; the buffered bytes are used only after ComposeEnd.
                        var stream = new MemoryStream();
                        var writer = new LayoutReportWriter(stream, false);
                        writer.ComposeBegin();
                        writer.WriteStyles(styles);
                        writer.WriteReportElement(reportElement, new ReportContext(context), identifier);
                        writer.ComposeEnd();
                        var data = stream.ToArray();
                        ((HttpBinaryWriter)compose.Http).Write(data, data.Length);
                    }
                    else if (extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                    {
                        compose.Http = new HttpBinaryWriter(context.HttpContext, "application/vnd.ms-excel");
                        scope["$HttpWriter"] = compose.Http;

                        var styles = (List<StyleProperties>)ExecuteChildren<StyleProperties>(template, context);
                        var reportElement = ExecuteChild<ReportElementProperties>(template, context);

                        var stream = new MemoryStream();
                        var writer = new LayoutReportWriter(stream, false);
                        writer.ComposeBegin();
                        writer.WriteStyles(styles);
                        writer.WriteReportElement(reportElement, new ReportContext(context), identifier);
                        writer.ComposeEnd();

                        // The exact type check means a parent context derived from ReportContext
                        // counts as a different context and still gets a converted spreadsheet.
                        if (context.ParentContext == null || context.ParentContext.GetType() != typeof(ReportContext))
                        {
                            var document = new XmlDocument();
                            // Writing leaves the stream at its end, so it is rewound before
                            // XmlDocument.Load parses it.
                            stream.Seek(0L, SeekOrigin.Begin);
                            document.Load(stream);
                            var reportWriter = new ExcelReportWriter((HttpBinaryWriter)compose.Http);
                            reportWriter.WriteLayout(document, context.HttpHandler.Description, compose.DownloadSize);
                        }
                        else
                        {
                            // Inside a ReportContext parent the unconverted layout bytes are
                            // written instead of a spreadsheet.
                            var data = stream.ToArray();
                            ((HttpBinaryWriter)compose.Http).Write(data, data.Length);
                        }
                    }
                    else if (extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        // With a report parent context, the raw layout bytes may be written through
                        // the binary writer. Otherwise, the text writer is what CsvReportWriter
                        // expects.
                        compose.Http = context.ParentContext != null && context.ParentContext.GetType() == typeof(ReportContext)
                            ? (HttpWriter)new HttpBinaryWriter(context.HttpContext, "application/vnd.ms-excel")
                            : (HttpWriter)new HttpTextWriter(context.HttpContext, "application/vnd.ms-excel");
                        // Unlike the other layout formats, CSV executes no style children and
                        // passes true to LayoutReportWriter.
                        scope["$HttpWriter"] = compose.Http;
                        var reportElement = ExecuteChild<ReportElementProperties>(template, context);

                        var stream = new MemoryStream();
                        var writer = new LayoutReportWriter(stream, true);
                        writer.ComposeBegin();
                        writer.WriteReportElement(reportElement, new ReportContext(context), identifier);
                        writer.ComposeEnd();

                        if (context.ParentContext == null || context.ParentContext.GetType() != typeof(ReportContext))
                        {
                            var document = new XmlDocument();
                            stream.Seek(0L, SeekOrigin.Begin);
                            document.Load(stream);
                            // This cast relies on the text writer chosen above for contexts
                            // without a ReportContext parent.
                            var reportWriter = new CsvReportWriter((HttpTextWriter)compose.Http);
                            reportWriter.WriteLayout(document, context.HttpHandler.Description);
                        }
                        else
                        {
                            // This cast relies on the binary writer chosen above for a
                            // ReportContext parent.
                            var data = stream.ToArray();
                            ((HttpBinaryWriter)compose.Http).Write(data, data.Length);
                        }
                    }
                    else if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // PDF follows the spreadsheet pattern but also needs the script
                        // configuration and the print attributes.
                        compose.Http = new HttpBinaryWriter(context.HttpContext, "application/pdf");
                        scope["$HttpWriter"] = compose.Http;

                        var styles = (List<StyleProperties>)ExecuteChildren<StyleProperties>(template, context);
                        var reportElement = ExecuteChild<ReportElementProperties>(template, context);

                        var stream = new MemoryStream();
                        var writer = new LayoutReportWriter(stream, false);
                        writer.ComposeBegin();
                        writer.WriteStyles(styles);
                        writer.WriteReportElement(reportElement, new ReportContext(context), identifier);
                        writer.ComposeEnd();

                        if (context.ParentContext == null || context.ParentContext.GetType() != typeof(ReportContext))
                        {
                            var document = new XmlDocument();
                            stream.Seek(0L, SeekOrigin.Begin);
                            document.Load(stream);
                            var reportWriter = new PdfReportWriter((HttpBinaryWriter)compose.Http);
                            reportWriter.WriteLayout(((IScriptContext)context).Configuration, document, context.HttpHandler.Description, compose.PrintOrientation, compose.PrintSize);
                        }
                        else
                        {
                            var data = stream.ToArray();
                            ((HttpBinaryWriter)compose.Http).Write(data, data.Length);
                        }
                    }
                }
                // An extension matching no branch executes no children and leaves Http unchanged.
                return compose;
            }

            /// <summary>
            /// Unlike Compose, documents also answer "css" requests, which serve the stylesheet
            /// linked from HTML pages.
            /// </summary>
            public override IEnumerable<string> Extensions
            {
                get
                {
                    return new string[] { "html", "xhtml", "css", "xml", "xls", "csv", "pdf" };
                }
            }
        }
    }
}
