/*
 * Renders a report as an HTML table, both as the first full response and as fragments for later
 * asynchronous requests. TableWriter.WriteHtmlReport and the static Html.WriteReport fill an Html
 * object from the template context, run ProcessRequest and copy the resulting writer back.
 * ProcessRequest registers scripts and images, then writes the header, the pages and the footer.
 * Parts that are not built yet are written as placeholders whose data-content-url points at entry
 * points such as Page, PageNumber and ColumnTitles. Those entry points, like the other HttpMethod
 * ones, restore the report context from the query string and write into a fresh text/plain writer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Web;
using System.Web.SessionState;

using Dralenex.System;

using HttpUtility = Dralenex.System.HttpUtility;
using HttpWriter = Dralenex.System.HttpWriter;

namespace Dralenex.Compose.RS {
	/// <summary>
	/// Writes a report as an HTML table.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification="Many types are involved in this class.")]
	public sealed partial class TableWriter {

		/// <summary>
		/// Receives the writer that holds the rendered output once WriteHtmlReport has returned.
		/// </summary>
		public HttpWriter Http;
		public ReportProperties Report;

		/// <summary>
		/// Writes a report page for the context of an HttpResponse.
		/// </summary>
		public void WriteHtmlReport(HttpHtmlWriter http, Template template, ITemplateContext templateContext) {
			// Every field must be set before ProcessRequest runs, because it casts Http to
			// HttpHtmlWriter and reads the context's title, handle and report. The new Context is
			// built from the template, this writer and the template context.
			Html html = new Html();

			#region Copy, do not move, all fields from this instance into `html'.

			html.Configuration = templateContext.Configuration;
			html.HttpContext = templateContext.HttpContext;
			html.TemplateContext = templateContext;
			html.QueryString = templateContext.HttpContext.Request.QueryString;
			html.HtmlContext = new Html.Context(template, this, templateContext);
			html.Http = http;

			#endregion Copy, do not move, all fields from this instance into `html'.

			// Process the request into an HTML fragament.
			html.ProcessRequest();

			// Move all relevent fields back into this instance.
			this.Http = html.Http;
		}

		internal partial class Html : IHttpResponse, IRequiresQueryString {

			/// <summary>
			/// State for one rendering pass: the report context, configuration, HTTP context, query
			/// string and the writer that all output goes to. Each endpoint method replaces
			/// _Context and _Http before it writes anything.
			/// </summary>
			Context _Context;
			Configuration _Configuration;
			HttpContext _HttpContext;
			ITemplateContext _TemplateContext;
			NameValueCollection _QueryString;
			HttpTextWriter _Http;

			string CssClass(string @class) {
				// With YuiVersion 3, class "page" and no IFrame this gives "compose-table-page";
				// with an empty class it gives "compose-table"; with IFrame "x" it gives
				// "compose-table-page x". Trim drops the trailing space left when IFrame is null.
				return ((YuiVersion == 2 ? "report" : "compose-table") + (!string.IsNullOrEmpty(@class) ? "-"  : "") + @class + " " + ((_Context == null ? null : _Context.IFrame) ?? "")).Trim();
			}

			[HttpMethod]
			public HttpWriter Column() {
				// Writes the cells of one column on one page. Page is one-based and Column is
				// zero-based, so Page=2&Column=0 reads Pages[1]. A missing Page converts to 0,
				// giving index -1, which is rejected below. If the context cannot be restored, the
				// empty writer is returned.
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");
				int pageIndex = Convert.ToInt32(_QueryString["Page"]) - 1;
				int columnIndex = Convert.ToInt32(_QueryString["Column"]);
				if (_Context != null) {
					// Pages not built yet, a stored failure, an empty result or an out-of-range
					// index all end in a redirect to the not-found handler instead of content.
					if (_Context.InitializedPages) {
						// The lock makes checking the exception, cursor and page list and then
						// writing the page one step on the shared context.
						lock (_Context) {
							if (_Context.Exception != null || _Context.Cursor.RowCount == 0 || pageIndex < 0 || pageIndex >= _Context.Pages.Count || columnIndex >= _Context.Columns.Count)
								throw new HttpRedirectException(HttpHandler.NotFound);

							Page page = _Context.Pages[pageIndex];
							// The page is reset before writing, as Link also does before stepping
							// through rows.
							page.Reset();
							_Context.Columns.WritePage(this, page, columnIndex);
							WriteIndexDOM();
						}
					}
					else {
						throw new HttpRedirectException(HttpHandler.NotFound);
					}
				}

				return _Http;
			}

			[HttpMethod]
			public HttpWriter ColumnTitles() {
				// Fills the column-titles placeholder. Because initialResponse is false, titles
				// that are still not built produce status 399 instead of markup.
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");
				if (_Context != null) {
					WriteColumnTitles(false);
					WriteIndexDOM();
				}

				return _Http;
			}

			public Configuration Configuration {
				set {
					_Configuration = value;
				}
			}

			public string GetVersion() {
				return null;
			}

			/// <summary>
			/// Null becomes an empty string. Any other value is HTML-encoded from its ToString
			/// text.
			/// </summary>
			static string __Encode(object o) {
				return (o == null ? "" : global::System.Web.HttpUtility.HtmlEncode(o.ToString()));
			}

			public Context HtmlContext {
				get {
					return _Context;
				}
				set {
					_Context = value;
				}
			}

			public HttpContext HttpContext {
				set {
					_HttpContext = value;
				}
			}

			public HttpTextWriter Http {
				get {
					return _Http;
				}
				set {
					_Http = value;
				}
			}

			public string Index(string id, params string[] classes) {
				// Registers the id and classes in the writer's node index and returns the
				// attribute text, for example ` id="X"`, where X is whatever NodeIndex.Add
				// returns.
				return " id=\"" + (_Http.NodeIndex.Add(id, classes)) + "\"";
			}

			[HttpMethod]
			public HttpWriter Link() {
				// Resolves the link of one cell and answers with a redirect. When the context is
				// restored and its pages exist, the result is either the link target or not found.
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");
				int pageIndex = Convert.ToInt32(_QueryString["Page"]) - 1;
				int columnIndex = Convert.ToInt32(_QueryString["Column"]);
				int rowIndex = Convert.ToInt32(_QueryString["Row"]);
				if (_Context != null) {
					if (_Context.InitializedPages) {
						lock (_Context) {
							if (_Context.Exception != null || _Context.Cursor.RowCount == 0 || pageIndex < 0 || pageIndex >= _Context.Pages.Count || columnIndex >= _Context.Columns.Count)
								throw new HttpRedirectException(HttpHandler.NotFound);

							Page page = _Context.Pages[pageIndex];
							ReportColumn reportColumn = ((DataColumn) _Context.Columns[columnIndex]).ReportColumn;
							page.Reset();
							// Steps the reset page forward Row times: Row=3 calls MoveNext three
							// times and Row=0 calls it none. Running out of rows early redirects
							// to not found.
							for (int i = 1; i <= rowIndex; i++) {
								if (!page.MoveNext()) throw new HttpRedirectException(HttpHandler.NotFound);
							}
							// The column's link expression is taken for its data set, evaluated
							// against the current row to a string, and made root-relative by
							// AppendPath.
							string l = page.Evaluate<string>(reportColumn.GetLink(page.GetDataSet(reportColumn.Index)));
							throw new HttpRedirectException(Root.AppendPath(l));
						}
					}
					else {
						throw new HttpRedirectException(HttpHandler.NotFound);
					}
				}

				return _Http;
			}

			[HttpMethod]
			public HttpWriter Page() {
				// Unlike the other endpoints, this calls WritePage even when the context could not
				// be restored. An expired report therefore gets the "no longer available" message
				// rather than an empty body.
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");
				WritePage(false, Convert.ToInt32(_QueryString["Page"]));
				WriteIndexDOM();

				return _Http;
			}

			[HttpMethod]
			public HttpWriter PageNumber() {
				// Fills the page-number placeholder. If the page count is still unknown, the
				// response carries status 399.
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");
				if (_Context != null) {
					WritePageNumber(false);
					WriteIndexDOM();
				}

				return _Http;
			}

			public HttpWriter ProcessRequest() {
				// The cast requires the writer set by WriteReport to be an HttpHtmlWriter. Scripts
				// and stylesheets are added only for YUI 2; the arrow and loading images are
				// registered for every version.
				HttpHtmlWriter http = (HttpHtmlWriter) _Http;
				http.Description = _Context.Title;
				if (YuiVersion == 2) {
					http.AddScript("/yui/build/connection/connection-min.js");
					http.AddScript("/yui/build/selector/selector-min.js");
					http.AddScript("/dralenex-compose-table.js");
					http.AddScript("/custom-compose.js");
					http.AddLink("/dralenex-compose-table.css", "stylesheet", "text/css");
					http.AddLink("/custom-compose.css", "stylesheet", "text/css");
				}
				http.AddRelatedResource("/images/arrow_first.gif");
				http.AddRelatedResource("/images/arrow_last.gif");
				http.AddRelatedResource("/images/arrow_next.gif");
				http.AddRelatedResource("/images/arrow_previous.gif");
				http.AddRelatedResource("/images/loading.gif");

				// YUI 2 script expects the fixed id "report". Later versions get an indexed id
				// instead.
				if (http.YuiVersion == 2)
					Write("<div id=\"report\" class=\"" + CssClass("") + " dock dock-fill\" style=\"overflow: hidden\">", Indent.Indent);
				else
					Write("<div" + Index("-" + CssClass(""), "dock") + " class=\"" + CssClass("") + " dock dock-fill\" style=\"overflow: hidden\">", Indent.Indent);

				// With logging enabled, an exception already stored in an initialized context is
				// rethrown under the lock. It then surfaces from this request instead of being
				// drawn as an error message inside the page.
				if (Log.Enabled) {
					_Context.Timeout = -1;
					if (_Context.Initialized) {
						lock (_Context) {
							if (_Context.Exception != null) _Context.Exception.Rethrow();
						}
					}
				}
				// Timeout is set to 750 for YUI 3 and later, or 500 otherwise, while header, pages
				// and footer are written. It is set to 1000 afterwards.
				_Context.Timeout = (YuiVersion >= 3 ? 750 : 500);
				WriteReportHeader();
				WritePages();
				WriteReportFooter();

				Write("</div>", Indent.Unindent);
				_Context.Timeout = 1000;

				return _Http;
			}

			public NameValueCollection QueryString {
				set {
					_QueryString = value;
				}
			}

			[HttpMethod]
			public HttpWriter Statistics() {
				_Context = Context.Restore(_QueryString);
				_Http = new HttpTextWriter(_HttpContext, "text/plain");
				if (_Context != null) {
					WriteStatistics(false);
					WriteIndexDOM();
				}

				return _Http;
			}

			public ITemplateContext TemplateContext {
				get {
					return _TemplateContext;
				}
				set {
					_TemplateContext = value;
				}
			}

			public bool Touch {
				get {
					return _Http.Touch;
				}
			}

			public void Unindent() {
				Unindent(_Http);
			}

			public static void Unindent(HttpTextWriter http) {
				Write(http, null, false, Indent.Unindent);
			}

			public void Write(string s) {
				Write(_Http, s);
			}

			public static void Write(HttpTextWriter http, string s) {
				Write(http, s, true, Indent.None);
			}

			public void Write(string s, bool newLine) {
				Write(_Http, s, newLine);
			}

			public static void Write(HttpTextWriter http, string s, bool newLine) {
				Write(http, s, newLine, Indent.None);
			}

			public void Write(string s, Indent indent) {
				Write(_Http, s, indent);
			}

			public static void Write(HttpTextWriter http, string s, Indent indent) {
				Write(http, s, true, indent);
			}

			public void Write(string s, bool newLine, Indent indent) {
				Write(_Http, s, newLine, indent);
			}

			public static void Write(HttpTextWriter http, string s, bool newLine, Indent indent) {
				if (s != null) http.Write(s);
			}

			public void Write(HttpTextWriter http) {
				_Http.Write(http);
			}

			/// <summary>
			/// Writes the previous and next column buttons only for YUI 2.
			/// </summary>
			public void WriteColumnControls() {
				if (YuiVersion == 2) {
					Write("<div class=\"" + CssClass("column-controls") + "\">", Indent.Indent);
					Write("<button><img src=\"" + Root.AppendPath("/images/arrow_previous.gif") + "\" width=\"15\" height=\"15\"></button>");
					Write("<button><img src=\"" + Root.AppendPath("/images/arrow_next.gif") + "\" width=\"15\" height=\"15\"></button>");
					Write("</div>", Indent.Unindent);
				}
			}

			public void WriteColumnTitles(bool initialResponse) {
				// There are three outcomes: built titles, or a placeholder when stored failure
				// rules them out; a placeholder on the first response; otherwise status 399 for a
				// polling request.
				if (_Context.InitializedColumns) {
					lock (_Context) {
						if (_Context.Exception != null) {
							Write("<div class=\"" + CssClass("column-titles") + "\">&nbsp;</div>");
						}
						else {
							_Context.Columns.WriteTitles(this, CssClass("column-titles"));
						}
					}
				}
				else if (initialResponse) {
					// The placeholder's URL carries the encoded context handle so the ColumnTitles
					// endpoint can restore the same report.
					Write("<div" + (YuiVersion == 2 ? " id=\"report-column-titles\"" : Index("-" + CssClass("column-titles"), "async")) + " class=\"" + CssClass("column-titles") + " async\" data-content-url=\"" + Root.AppendPath("/compose/html.sys;ColumnTitles?__Report=" + HttpUtility.QueryStringEncode(_Context.Handle)) + "\">&nbsp;</div>");
				}
				else {
					_Http.StatusCode = 399; // column titles were still not initialized
				}
			}

			public void WriteCriteria(string location) {
				// Writes the criteria for one location, either as a plain summary or as an
				// embedded search toolbar. Nothing is written when the report has no criteria or
				// no parameter belongs to this location.
				Report.CriteriaProperties report = _Context.Report.Criteria;
				if (report == null) return;
				List<Report.Criteria.ParameterProperties> parameterList = new List<Report.Criteria.ParameterProperties>();
				foreach (Report.Criteria.ParameterProperties i in report.Parameters) {
					// A parameter without its own Location falls back to the criteria's
					// DefaultLocation. With default "Footer", a parameter with no location is
					// written only for "Footer".
					if ((i.Location ?? report.DefaultLocation) == location) parameterList.Add(i);
				}
				if (parameterList.Count == 0) return;

				HttpHandler searchHandler;
				string displayValue;
				// Search needs the criteria flag, a SearchUrl in the frame, a handler registered
				// for that URL's path, and either no user on the context or a user authorized for
				// that handler.
				bool searchEnabled = report.SearchEnabled && ((HttpHtmlWriter) _Http).Frame["SearchUrl"] != null;
				if (searchEnabled) {
					searchHandler = _Configuration.HttpHandlers[new Url((string) ((HttpHtmlWriter) _Http).Frame["SearchUrl"]).ResourcePathAndName];
					searchEnabled = searchHandler != null && (_Context.User == null || _Configuration.AccessControl.IsAuthorized(_Configuration, searchHandler, _Context.User));
				}
				// The plain summary is used for YUI 2, for the footer, when search is off, or when
				// the writer is not an HttpHtmlWriter.
				if (YuiVersion == 2 || location == "Footer" || !searchEnabled || !(_Http is HttpHtmlWriter)) {
					StringBuilder sb = new StringBuilder();
					foreach (Report.Criteria.ParameterProperties i in parameterList) {
						// The parameter's own Value wins over the query string. For example, Label
						// "Region" with value "West", plus a second parameter with no value, gives
						// "Criteria: Region = West". With no values at all it gives "Criteria:
						// None".
						displayValue = i.Value ?? _QueryString[i.Name];
						if (!string.IsNullOrEmpty(displayValue)) {
							if (sb.Length > 0) sb.Append("; ");
							sb.Append((i.Label ?? i.Name) + " = " + displayValue);
						}
					}
					if (sb.Length == 0) sb.Append("None");
					Write("<div class=\"" + CssClass("criteria") + "\">" + __Encode((report.Label ?? "Criteria") + ": " + sb.ToString()) + "</div>");
				}
				else {
					// The toolbar branch passes the names of parameters that have non-empty query
					// values, comma-joined, as the search page's Input.
					StringBuilder sb = new StringBuilder();
					foreach (Report.Criteria.ParameterProperties i in parameterList) {
						if (!string.IsNullOrEmpty(_QueryString[i.Name])) {
							if (sb.Length > 0) sb.Append(",");
							sb.Append(i.Name);
						}
					}
					// "0" stands for no filled-in parameters in Input.
					if (sb.Length == 0) sb.Append("0");
					// The search URL is parsed together with the current request's query, so its
					// parameters travel with it.
					Url searchUrl = new Url((string) ((HttpHtmlWriter) _Http).Frame["SearchUrl"], Dralenex.System.HttpUtility.ParseQueryString(_HttpContext.Request.Url.Query));
					searchUrl.QueryString["Input"] = sb.ToString();
					// NextId gives the toolbar dock an id distinct from other toolbars on the
					// page.
					string id = "compose-table-toolbar-" + _Configuration.NextId;
					Write("<div class=\"" + CssClass("criteria") + " toolbar\"><div" + Index(id, "dock") + " class=\"dock dock-fill\">");
					Write((HttpTextWriter) new IFrame().ExecuteUrl(_Configuration, searchUrl.ToString(false, true, true), "toolbar", _HttpContext, _Context.User));
					Write("</div></div>");
				}
			}

			public void WriteIndexDOM() {
				if (YuiVersion >= 3) {
					_Http.NodeIndex.WriteIndexDOM(_Http, true);
				}
			}

			public void WritePage(bool initialResponse, int pageNumber) {
				// Renders a one-based page. The possible results are: an expired-report message,
				// an error or no-rows message, the page itself, a "does not exist" message, a
				// loading placeholder, or status 399.
				if (_Context == null) {
					Write("<div class=\"" + CssClass("page") + (YuiVersion >= 3 ? " -page" + pageNumber.ToString() : "") + "\" style=\"height: 100%; width: 100%; overflow-x: hidden; overflow-y: scroll\">", Indent.Indent);
					Write("<div class=\"-error\">Pages are no longer available for this report. <a href=\"javascript:window.location.reload(true);\">Refresh</a> your browser window or requery the report.</div>");
					Write("</div>", Indent.Unindent);
				}
				else if (_Context.InitializedPages) {
					lock (_Context) {
						if (_Context.Exception != null) {
							Write("<div class=\"" + CssClass("page") + (YuiVersion >= 3 ? " -page" + pageNumber.ToString() : "") + "\" style=\"height: 100%; width: 100%; overflow-x: hidden; overflow-y: " + (_Context.Report.Scroll ? "scroll" : "hidden") + "\">", Indent.Indent);
							// Too many matching rows is detected through the base exception.
							// DralenexException messages link to the exception page by handle, and
							// other messages are shown inline, all HTML-encoded.
							if (_Context.Exception.GetBaseException() is DataGovernorException) {
								Write("<div class=\"-error\">Too many rows matched the criteria you specified. Use the search page to narrow your selection criteria.</div>");
							}
							else if (_Context.Exception is DralenexException) {
								Write("<div class=\"-error\"><a href=\"" + Root.AppendPath("/exception.html?__Exception=") + HttpUtility.QueryStringEncode(((DralenexException) _Context.Exception).Handle) + "\">" + __Encode(_Context.Exception.Message) + "</a></div>");
							}
							else {
								Write("<div class=\"-error\">An internal error occurred while processing the report. " + __Encode(_Context.Exception.Message) + "</div>");
							}
							Write("</div>", Indent.Unindent);
						}
						else if (_Context.Cursor.RowCount == 0) {
							Write("<div class=\"" + CssClass("page") + (YuiVersion >= 3 ? " -page" + pageNumber.ToString() : "") + "\" style=\"height: 100%; width: 100%; overflow-x: hidden; overflow-y: " + (_Context.Report.Scroll ? "scroll" : "hidden") + "\">", Indent.Indent);
							Write("<div class=\"-error\">No rows matched the criteria you specified.</div>");
							Write("</div>", Indent.Unindent);
						}
						else if (pageNumber <= _Context.Pages.Count) {
							_Context.Columns.WritePage(this, _Context.Pages[pageNumber - 1]);
						}
						else {
							Write("<div class=\"" + CssClass("page") + (YuiVersion >= 3 ? " -page" + pageNumber.ToString() : "") + "\" style=\"height: 100%; width: 100%; overflow-x: hidden; overflow-y: scroll\">", Indent.Indent);
							Write("<div class=\"-error\">Page " + pageNumber.ToString("#,##0") + " does not exist.</div>");
							Write("</div>", Indent.Unindent);
						}
					}
				}
				else {
					if (initialResponse) {
						// The placeholder links back to the Page endpoint with this page number,
						// and shows a loading image until it is replaced.
						Write("<div" + Index("-" + CssClass("page") + pageNumber.ToString(), "async") + " class=\"" + CssClass("page") + (YuiVersion >= 3 ? " -page" + pageNumber.ToString() : "") + " async\" style=\"height: 100%; width: 100%; overflow-x: hidden; overflow-y: " + (HtmlContext.Report.Scroll ? "scroll" : "hidden") + "\" data-content-url=\"" + Root.AppendPath("/compose/html.sys;Page?__Report=" + HttpUtility.QueryStringEncode(_Context.Handle)) + "&Page=" + pageNumber.ToString() + "\">", Indent.Indent);
						Write("<table><tr><td><img src=\"" + Root.AppendPath("/images/loading.gif") + "\" style=\"height: 24px; width: 24px; display: inline\"><td><span style=\"padding-left: 0.666em\">Loading page " + pageNumber.ToString("#,##0") + "...</span></table>");
						Write("</div>", Indent.Unindent);
					}
					else {
						_Http.StatusCode = 399; // page was still not initialized
					}
				}
			}

			public void WritePageNumber(bool initialResponse) {
				// Builds the URL before branching because only the placeholder uses it. A stored
				// failure, no rows, or SinglePage true (null counts as false) leave an empty div.
				string contentUrl = Root.AppendPath("/compose/html.sys;PageNumber?__Report=" + HttpUtility.QueryStringEncode(_Context.Handle));
				if (_Context.InitializedPages) {
					lock (_Context) {
						if (_Context.Exception != null || _Context.Cursor.RowCount == 0 || (_Context.Report.SinglePage ?? false)) {
							Write("<div class=\"" + CssClass("page-number") + "\">", Indent.Indent);
							Write("</div>", Indent.Unindent);
						}
						else {
							Write("<div class=\"" + CssClass("page-number") + " tab\">", Indent.Indent);
							Write("<table class=\"" + CssClass("page-number") + "\">", Indent.Indent);
							Write("<tr>", Indent.Indent);
							Write("<td>", Indent.Indent);
							Write("<button" + (YuiVersion == 2 ? " id=\"report-page-first\"" : "") + " data-action=\"first\"><img src=\"" + Root.AppendPath("/images/arrow_first.gif") + "\" width=\"15\" height=\"15\"></button>");
							Unindent();
							Write("<td>", Indent.Indent);
							Write("<button" + (YuiVersion == 2 ? " id=\"report-page-previous\"" : "") + " data-action=\"previous\"><img src=\"" + Root.AppendPath("/images/arrow_previous.gif") + "\" width=\"15\" height=\"15\"></button>");
							Unindent();
							Write("<td>", Indent.Indent);
							Write("<div>", Indent.Indent);
							Write("<span class=\"" + CssClass("page-number") + "\">");
							Write("Page ", false);
							// The jump input and current-page span both start at page 1. The
							// maximum span keeps the raw count in data-page and shows it
							// formatted, for example 1234 as "of 1,234".
							Write("<input class=\"" + CssClass("page-number-current") + "\" autocomplete=\"off\" data-action=\"jump\" type=\"text\" value=\"1\">", false);
							Write("<span class=\"" + CssClass("page-number-current") + "\" data-page=\"1\">1</span>", false);
							Write("<span class=\"" + CssClass("page-number-maximum") + "\" data-page=\"" + _Context.Pages.Count.ToString() + "\"> of " + _Context.Pages.Count.ToString("#,##0") + "</span>", false);
							Write("</span>", false);
							Unindent();
							Unindent();
							Write("<td>", Indent.Indent);
							Write("<button" + (YuiVersion == 2 ? " id=\"report-page-next\"" : "") + " data-action=\"next\"><img src=\"" + Root.AppendPath("/images/arrow_next.gif") + "\" width=\"15\" height=\"15\"></button>");
							Unindent();
							Write("<td>", Indent.Indent);
							Write("<button" + (YuiVersion == 2 ? " id=\"report-page-last\"" : "") + " data-action=\"last\"><img src=\"" + Root.AppendPath("/images/arrow_last.gif") + "\" width=\"15\" height=\"15\"></button>");
							Unindent();
							Unindent();
							Write("</table>", Indent.Unindent);
							Write("</div>", Indent.Unindent);
						}
					}
				}
				else if (initialResponse) {
					Write("<div" + (YuiVersion == 2 ? " id=\"report-page-number\"" : Index("-" + CssClass("page-number"), "async")) + " class=\"" + CssClass("page-number") + " async\" data-content-url=\"" + contentUrl + "\">&nbsp;</div>");
				}
				else {
					_Http.StatusCode = 399; // number of pages is still unknown
				}
			}

			public void WritePages() {
				// Writes the page container and a hidden template page. Its URL uses "####" and
				// its text uses "#,###" where a page number belongs.
				if (YuiVersion == 2)
					Write("<div class=\"" + CssClass("pages") + " dock-fill tab\" style=\"overflow: hidden\">", Indent.Indent);
				else {
					Write("<div id=\"-" + CssClass("pages") + "\" class=\"" + CssClass("pages") + " dock-fill tab\" style=\"overflow: hidden\">", Indent.Indent);
					Write("<div class=\"-pageN\">", Indent.Indent);
				}

				Write("<div class=\"" + CssClass("page") + "\" style=\"display: none\" data-content-url=\"" + Root.AppendPath("/compose/html.sys;Page?__Report=" + HttpUtility.QueryStringEncode(_Context.Handle)) + "&Page=####\">", Indent.Indent);
				Write("<table><tr><td><img src=\"" + Root.AppendPath("/images/loading.gif") + "\" style=\"height: 24px; width: 24px; display: inline\"><td><span style=\"padding-left: 0.666em\">Loading page #,###...</span></table>");
				Write("</div>", Indent.Unindent);

				// For YUI 3 and later, the -pageN wrapper is closed and page 1 is written inline.
				// If pages are not built yet, page 1 becomes a placeholder.
				if (YuiVersion >= 3) {
					Write("</div>", Indent.Unindent);
					WritePage(true, 1);
				}
				Write("</div>", Indent.Unindent);
			}

			public static void WriteReport(HttpHtmlWriter http, Template template, TableWriter compose, ITemplateContext templateContext) {
				// Does the same setup as TableWriter.WriteHtmlReport for a given TableWriter, and
				// hands the rendered writer back to it.
				Html html = new Html();

				#region Copy, do not move, all fields from `compose' into `html'.

				html.Configuration = templateContext.Configuration;
				html.HttpContext = templateContext.HttpContext;
				html.TemplateContext = templateContext;
				html.QueryString = templateContext.HttpContext.Request.QueryString;
				html.HtmlContext = new Html.Context(template, compose, templateContext);
				html.Http = http;

				#endregion Copy, do not move, all fields from `compose' into `html'.

				// Process the request into an HTML fragament.
				html.ProcessRequest();

				// Move all relevent fields back into `compose'.
				compose.Http = html._Http;
			}

			public void WriteReportFooter() {
				// No footer is written for YUI 3 or later inside the "builder" IFrame.
				if (YuiVersion >= 3 && string.Equals(HttpRequestStatic.IFrame, "builder", StringComparison.OrdinalIgnoreCase))
					return;
				if (YuiVersion == 2)
					Write("<div class=\"" + CssClass("footer") + " dock-bottom\" style=\"width: 100%; overflow: hidden" + (!(_Context.Report.Footer ?? true) ? "; display: none" : "") + "\">", Indent.Indent);
				else {
					Write("<div id=\"-" + CssClass("footer") + "\" class=\"dock-bottom\" style=\"overflow: hidden\">", Indent.Indent);
					Write("<div class=\"" + CssClass("scroll") + "\" style=\"position: relative; overflow-x: scroll; overflow-y: hidden; width: 100%; height: 0; display: none\"><div><br></div></div>");
					Write("<div class=\"" + CssClass("footer") + "\" style=\"width: 100%; overflow: hidden" + (!(_Context.Report.Footer ?? true) ? "; display: none" : "") + "\">", Indent.Indent);
				}
				WriteCriteria("Footer");
				Write("<table style=\"width: 100%\">");
				Write("<tr>", Indent.Indent);
				Write("<td class=\"" + CssClass("version") + "\" style=\"width: 100%\">", Indent.Indent);
				// The run time uses the current culture's short general date and time pattern.
				Write("<span class=\"" + CssClass("version") + "\">Run: " + __Encode(DateTime.Now.ToString("g")) + "</span>");
				if (_Context.Report.Version != null && _Context.Report.Version.Label != null) {
					// The version label is HTML-encoded, like the run time above.
					Write("<span class=\"" + CssClass("version") + "\">&nbsp;&nbsp;" + __Encode(_Context.Report.Version.Label) + "</span>");
				}
				Unindent();
				// Report.Statistics decides when it is set. When it is null, the
				// "ReportStatisticsEnabled" setting decides, counting as on only when it is "Y" in
				// any case.
				if ((_Context.Report.Statistics ?? string.Equals(_Configuration.Settings["ReportStatisticsEnabled"], "Y", StringComparison.OrdinalIgnoreCase))) {
					Write("<td class=\"" + CssClass("statistics") + "\">", Indent.Indent);
					WriteStatistics(true);
					Unindent();
				}
				Unindent();
				Write("</table>");
				if (YuiVersion == 2) {
					Write("</div>", Indent.Unindent);
				}
				else {
					Write("</div>", Indent.Unindent);
					Write("</div>", Indent.Unindent);
				}
			}
		}

	}

}
