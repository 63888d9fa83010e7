/*
 * Renders a table report as HTML: the header, a row-count statistics line, and the report body
 * split into pages of side-by-side column cells. Each request builds a Context that runs querying,
 * column setup, data loading and paging on a background delegate. It records its progress on three
 * ManualResetEvents, which are set in the order columns, cursor, pages, or all at once on failure.
 * Contexts are registered in static dictionaries by a random handle and by request path plus
 * query, so later async requests carrying __Report can reach the same data.
 * HtmlColumnCollection.WritePage walks a Page's rows into one buffered writer per column, then
 * emits either the whole page table or a single column's markup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using System.Threading;
using System.Web.Security;
using Dralenex.Compose;
using Dralenex.System;

namespace Dralenex.Compose.RS
{
  public sealed partial class TableWriter
  {
    internal partial class Html: IHttpResponse, IRequiresQueryString
    {
      /// <summary>
      /// Emits the docked header block: title and page number table, criteria, then column titles.
      /// Header is nullable and "!null" is null, so the "?? false" hides the block only when Header
      /// is explicitly false; an unset Header leaves it visible.
      /// </summary>
      public void WriteReportHeader()
      {
        // YUI 2 pages get a full-width header with no id; later versions get an id of "-" plus the
        // header CSS class.
        if (YuiVersion == 2)
          Write("<div class=\"" + CssClass("header") + " dock-top\" style=\"width: 100%; overflow: hidden" + (!_Context.Report.Header ?? false ? "; display: none" : "") + "\">", Html.Indent.Indent);
        else
          Write("<div id=\"-" + CssClass("header") + "\" class=\"" + CssClass("header") + " dock-top\" style=\"overflow: hidden" + (!_Context.Report.Header ?? false ? "; display: none" : "") + "\">", Html.Indent.Indent);

        // The title table is skipped only when the YUI version is 3 or later and the request's
        // IFrame is "builder" (case-insensitive); the criteria below are written in every case.
        if (YuiVersion == 2 || !String.Equals(HttpRequestStatic.IFrame, "builder", StringComparison.OrdinalIgnoreCase))
        {
          Write("<table style=\"width: 100%\">");
          Write("<tr>", Html.Indent.Indent); Write("<td class=\"" + CssClass("title") + "\" style=\"width: 100%\">", Html.Indent.Indent);
          // Falls back to the HTTP writer's Description when the report has no title; the text is
          // encoded before it is written.
          Write("<div class=\"" + CssClass("title") + "\">" + __Encode(_Context.Report.Title ?? ((HttpHtmlWriter)_Http).Description) + "</div>");
          // Unindent drops the title cell's indent level before the page-number cell opens; cells
          // and rows are left for the browser to close implicitly.
          Unindent(); Write("<td class=\"" + CssClass("page-number") + "\">", Html.Indent.Indent);
          WritePageNumber(true);
          // Two unindents undo the indent levels of the page-number cell and the row.
          Unindent(); Unindent();
          Write("</table>");
        }

        // Criteria are written even when the title table and column titles are suppressed for the
        // builder iframe.
        WriteCriteria("Header");

        // Uses the same condition as the title table, so column titles disappear together with it.
        if (YuiVersion == 2 || !String.Equals(HttpRequestStatic.IFrame, "builder", StringComparison.OrdinalIgnoreCase))
          WriteColumnTitles(true);
        
        Write("</div>", Html.Indent.Unindent);
      }

      /// <summary>
      /// Writes the row count and elapsed time once the cursor is ready. For example, 12345 rows in
      /// 2.34 seconds prints "12,345 rows in 2.3 seconds". Before that, the first response writes
      /// an async placeholder that polls the Statistics endpoint, and any later poll answers with
      /// status 399.
      /// </summary>
      public void WriteStatistics(bool initialResponse)
      {
        // Blocks for up to the context's Timeout in milliseconds. With Timeout left at 0, it only
        // tests whether the cursor event is already set.
        if (_Context.InitializedCursor)
        {
          lock (_Context)
          {
            // A failed background initialization still sets the cursor event, so the exception
            // must be checked here; a failure shows a blank span instead of statistics.
            if (_Context.Exception == null)
              Write("<span class=\"" + CssClass("statistics") + "\">" + _Context.Report.RowsProcessed.ToString("#,##0") + " rows in " + _Context.Report.ElapsedTime.TotalSeconds.ToString("0.0") + " seconds</span>");
            else
              Write("<span class=\"" + CssClass("statistics") + "\">" + "&nbsp;"               + "</span>");
          }

          return;
        }

        // The placeholder URL carries the context handle under __Report, which is how the
        // Statistics request finds this context again.
        if (initialResponse)
          Write("<span" + (YuiVersion == 2 ? " id=\"report-statistics\"" : Index("-" + CssClass("statistics"), "async")) + " class=\"" + CssClass("statistics") + " async\" data-content-url=\"" + Root.AppendPath("/compose/html.sys;Statistics?__Report=" + HttpUtility.QueryStringEncode(_Context.Handle)) + "\">&nbsp;</span>");
        else
          _Http.StatusCode = 399;
      }

      /// <summary>
      /// Delegates to the HTTP writer; a value of 2 selects the older markup variant throughout
      /// this class.
      /// </summary>
      public int YuiVersion
      {
        get { return _Http.YuiVersion; }
      }

      /// <summary>
      /// Holds one report's state across several HTTP requests: captured request data, the
      /// background initialization and its results, and keep-alive bookkeeping for purging.
      /// </summary>
      public class Context: ILongLivedObject
      {
        /// <summary>
        /// Query-string key under which the handle travels in async URLs and is read back by
        /// Restore.
        /// </summary>
        public const string HandleKey = "__Report";

        /// <summary>
        /// Guards the instance fields. Where both locks are held, __ContextsLock is always taken
        /// first and _Lock second, which keeps the nesting order consistent.
        /// </summary>
        private object _Lock = new object();

        private static object __ContextsLock = new object();
        /// <summary>
        /// Maps each random handle to its context; created by __Initialize and guarded by
        /// __ContextsLock.
        /// </summary>
        private static Dictionary<string, Context> __Contexts;
        /// <summary>
        /// Maps request path plus query string to every context created for that URL; RestoreReport
        /// searches it.
        /// </summary>
        private static Dictionary<string, List<Context>> __ContextsIndex;

        private string _Handle;
        private string _Id;
        private ReportProperties _Report;

        private Exception _Exception;

        private Template _Template;
        private Configuration _Configuration;
        private string _ResourcePathAndName;
        private string _QueryString;
        private string _UserId;
        private string _Title;
        private User _User;

        private HtmlColumnCollection _Columns;
        private ManualResetEvent _InitializedColumns;

        private ReportCursor _Cursor;
        private ManualResetEvent _InitializedCursor;

        private List<Page> _Pages;
        private ManualResetEvent _InitializedPages;

        private delegate void Initializer();
        private Initializer _Initializer;
        /// <summary>
        /// Starts at 0, so the Initialized* properties do not wait at all until a caller sets
        /// Timeout.
        /// </summary>
        private int _Timeout;

        private DataGovernor _DataGovernor;
        private HttpRequestStatic _HttpRequestStatic;
        private string _IFrame;

        /// <summary>
        /// UTC time of the last access, refreshed by KeepAlive and compared against the idle limits
        /// in Purge.
        /// </summary>
        private DateTime _KeepAlive;

        private ObjectSize _ObjectSize;
        /// <summary>
        /// Row limit per page, chosen by browser and passed to each Page before splitting.
        /// </summary>
        private int _MaximumPageSize;

        /// <summary>
        /// Captures everything the background thread needs from the current request, because
        /// _Initialize runs on another thread. It then registers the context and starts
        /// initialization. The constructor returns before any data is loaded.
        /// </summary>
        public Context(Template template, TableWriter compose, ITemplateContext context)
        {
          lock (_Lock)
          {
            // Each context gets a fresh unguessable handle; the Dictionary.Add below throws if a
            // handle ever repeats.
            _Handle = _CreateHandle();
            _Id = "compose-table-" + context.Configuration.NextId;
            _Report = compose.Report;

            _Template = template;
            _Configuration = context.Configuration;
            _ResourcePathAndName = context.HttpContext.Request.Url.AbsolutePath;
            _QueryString = context.HttpContext.Request.Url.Query;
            _UserId = context.User.Id;
            _Title = context.HttpHandler.Description;
            _User = context.User;

            _InitializedColumns = new ManualResetEvent(false);
            _InitializedCursor = new ManualResetEvent(false);
            _InitializedPages = new ManualResetEvent(false);

            _Initializer = _Initialize;

            _DataGovernor = DataGovernor.Current;
            // The ambient DataGovernor and HttpRequestStatic are saved here and reinstalled on the
            // worker thread by _Initialize.
            _HttpRequestStatic = HttpRequestStatic.Current;
            _IFrame = HttpRequestStatic.IFrame;

            string browser = context.Browser.Browser;
            // Adds the major and minor versions. For example, IE 7 with minor 0 gives 7.0, which
            // is below 8.0 and selects the MaximumPageSizeIE setting.
            double version = context.Browser.MajorVersion + context.Browser.MinorVersion;
            if (String.Equals(browser, "IE", StringComparison.OrdinalIgnoreCase) && version < 8.0)
              _MaximumPageSize = Convert.ToInt32(_Configuration.Settings["MaximumPageSizeIE"]);
            else
              _MaximumPageSize = Convert.ToInt32(_Configuration.Settings["MaximumPageSize"]);

            // Stamps the creation time so Purge measures idleness from the start.
            KeepAlive();
          }

          lock (__ContextsLock)
          {
            __Contexts.Add(_Handle, this);
            // Several contexts can share one URL key; they are told apart later by template,
            // configuration and user.
            if (!__ContextsIndex.ContainsKey(_ResourcePathAndName + _QueryString))
              __ContextsIndex.Add(_ResourcePathAndName + _QueryString, new List<Context>());
            __ContextsIndex[_ResourcePathAndName + _QueryString].Add(this);
          }

          // BeginInvoke runs _Initialize on a thread-pool thread and calls _InitializeComplete
          // when it finishes.
          _Initializer.BeginInvoke(_InitializeComplete, null);
        }

        public HtmlColumnCollection Columns
        {
          get { lock (_Lock) { return _Columns; } }
        }

        /// <summary>
        /// Twelve random bytes encode to exactly 16 Base64 characters with no padding. '+' and '/'
        /// are swapped for '_' and '-' so the value fits in URLs, and the leading underscore makes
        /// the handle 17 characters long.
        /// </summary>
        private string _CreateHandle()
        {
          var rngCryptoServiceProvider = new RNGCryptoServiceProvider();
          var buffer = new byte[12];
          rngCryptoServiceProvider.GetBytes(buffer);
          return "_" + Convert.ToBase64String(buffer).Replace('+', '_').Replace('/', '-');
        }

        public ReportCursor Cursor
        {
          get { lock (_Lock) { return _Cursor; } }
        }

        public Exception Exception
        {
          get { lock (_Lock) { return _Exception; } }
        }

        public string GetName()
        {
          return "Compose Table Context for " + _ResourcePathAndName + _QueryString;
        }

        public string Handle
        {
          get { return _Handle; }
        }

        public string Id
        {
          get { return _Id; }
        }

        public string IFrame
        {
          get { return _IFrame; }
        }

        /// <summary>
        /// Queries the data, builds the columns, loads the rows and cuts them into pages. The
        /// matching event is set after each stage so waiting requests can proceed as early as
        /// possible.
        /// </summary>
        private void _Initialize()
        {
          bool exception = false;

          try
          {
            // Reinstates the request-scoped state captured in the constructor on this worker
            // thread.
            DataGovernor.Initialize(_DataGovernor);
            HttpRequestStatic.Current = _HttpRequestStatic;
            try
            {
              Log.Message("Querying report data");
              _Report.QueryData();
              Log.Message("Querying report data complete");

              var columns = new HtmlColumnCollection();

              // The margin column comes first and grows by 0.5 for each group with a header. Two
              // header groups, for example, add 1.0 to its width.
              columns.Add(new HtmlMarginColumn());
              for (int i = 0; i < _Report.Groups.Count; i++)
              {
                if (_Report.Groups[i].Header != null)
                  ((MarginColumn)columns[columns.Count - 1]).Width = ((MarginColumn)columns[columns.Count - 1]).Width + 0.5M;
              }

              var reportColumns = _Report.Cursor.Columns.Sort();

              // Ends as one past the last fixed column, so every column before it stays fixed.
              // With fixed columns at indices 0 and 2, scrollStart is 3 and columns 0 to 2 do not
              // scroll.
              int scrollStart = 0;
              for (int i = 0; i < reportColumns.Count; i++)
              {
                if (reportColumns[i].GetFixed())
                  scrollStart = i + 1;
              }

              for (int i = 0; i < reportColumns.Count; i++)
              {
                // Hidden columns are skipped, but their sorted index still counts toward the
                // Scrollable test.
                if (reportColumns[i].GetDisplay())
                  columns.Add(new HtmlDataColumn(this, reportColumns[i]) { Scrollable = i >= scrollStart });
              }

              // Link columns are always appended after the data columns.
              foreach (Report.LinkProperties link in _Report.Links)
                columns.Add(new HtmlLinkColumn(link));
              
              lock (_Lock)
                _Columns = columns;

              // Without AutoColumnWidth, the columns are released before the data load; otherwise,
              // waiters see them only after LoadData below.
              if (!Report.AutoColumnWidth)
                _InitializedColumns.Set();

              Log.Message("Loading report data");
              _Report.LoadData();
              Log.Message("Loading report data complete");

              var rows = _Report.Cursor;

              lock (_Lock)
                _Cursor = rows;

              if (Report.AutoColumnWidth)
                _InitializedColumns.Set();

              // The cursor is published to waiters before pagination starts.
              _InitializedCursor.Set();

              Report.GroupProperties pageBreakGroup = null;
              // Scans from the last group down, so the highest-index group with PageBreak set
              // controls page breaks.
              for (int i = _Report.Groups.Count - 1; i >= 0; i--)
              {
                if (_Report.Groups[i].PageBreak ?? false)
                {
                  pageBreakGroup = _Report.Groups[i];
                  break;
                }
              }

              // SinglePage uses Int32.MaxValue as the page size, so the row limit never applies.
              int pageSize = (_Report.SinglePage ?? false) ? Int32.MaxValue : _MaximumPageSize;

              var pages = new List<Page>();
              // Each row of the page-break group's cursor starts a new page. The previous page is
              // linked to the new one through NextPage and then split repeatedly until Split
              // returns null, so oversize pieces stay in order before the next group's page.
              if (pageBreakGroup != null)
              {
                var groupsRows = pageBreakGroup.Cursor;
                
                groupsRows.Reset();
                while (groupsRows.MoveNext())
                {
                  var page = new Page(rows, _Report.Groups, pageSize, pages.Count + 1);
                  if (pages.Count > 0)
                  {
                    pages[pages.Count - 1].NextPage = page;

                    var splitPage = pages[pages.Count - 1].Split();
                    while (splitPage != null)
                    {
                      pages.Add(splitPage);
                      splitPage = pages[pages.Count - 1].Split();
                    }
                  }
                  pages.Add(page);
                }
              }
              else
              {
                // The result of MoveNext is ignored, so even an empty cursor produces one page.
                rows.Reset();
                rows.MoveNext();
                
                pages.Add(new Page(rows, _Report.Groups, pageSize, pages.Count + 1));
              }

              // The last page has no successor to trigger its split inside the loop, so it is
              // split here.
              if (pages.Count > 0)
              {
                var page = pages[pages.Count - 1].Split();
                while (page != null)
                {
                  pages.Add(page);
                  page = pages[pages.Count - 1].Split();
                }
              }

              lock (_Lock)
                _Pages = pages;

              _InitializedPages.Set();
            }
            finally
            {
              // Clears the ambient state so the pool thread does not carry it into unrelated work.
              HttpRequestStatic.Current = null;
              DataGovernor.Reset();
            }
          }
          catch (Exception exception2)
          {
            // Stores the failure for readers such as WriteStatistics to inspect.
            exception = true;
            lock (_Lock)
              _Exception = exception2;
          }

          // Sets all three events so waiting requests stop blocking and can see Exception; events
          // already set stay set.
          if (exception)
          {
            _InitializedColumns.Set();
            _InitializedCursor.Set();
            _InitializedPages.Set();
          }
        }

        [InvokeDuringInitialization]
        private static void __Initialize()
        {
          __Contexts = new Dictionary<string, Context>();
          __ContextsIndex = new Dictionary<string, List<Context>>();
        }

        /// <summary>
        /// Finishes the async call and registers the context with LongLivedObjectManager. The size
        /// category comes from the data buffer, or is Small when initialization failed.
        /// </summary>
        private void _InitializeComplete(IAsyncResult initializeResult)
        {
          lock (__ContextsLock)
          {
            lock (_Lock)
            {
              _Initializer.EndInvoke(initializeResult);
            
              if (_Exception == null)
                _ObjectSize = _Report.Cursor.Cursor.IDataBuffer.ObjectSize;
              else
                _ObjectSize = ObjectSize.Small;
              LongLivedObjectManager.Add(this, _ObjectSize);
            }
          }
        }

        /// <summary>
        /// Each Initialized* property waits up to Timeout milliseconds and returns whether the
        /// stage finished. A false result means not ready yet; failure is signalled through
        /// Exception.
        /// </summary>
        public bool InitializedColumns
        {
          get { return _InitializedColumns.WaitOne(Timeout, false); }
        }

        public bool InitializedCursor
        {
          get { return _InitializedCursor.WaitOne(Timeout, false); }
        }

        /// <summary>
        /// Pages are the last stage, so overall readiness equals page readiness.
        /// </summary>
        public bool Initialized
        {
          get { return InitializedPages; }
        }

        public bool InitializedPages
        {
          get { return _InitializedPages.WaitOne(Timeout, false); }
        }

        public void KeepAlive()
        {
          lock (_Lock)
            _KeepAlive = DateTime.UtcNow;
        }

        public List<Page> Pages
        {
          get { lock (_Lock) { return _Pages; } }
        }

        /// <summary>
        /// Removes the context when it has been idle for more than 19 minutes (Large objects) or 9
        /// minutes (other sizes), or when re-adding it to LongLivedObjectManager returns null. A
        /// Large context idle for 20 minutes, for example, is removed.
        /// </summary>
        public void Purge()
        {
          lock (__ContextsLock)
          {
            lock (_Lock)
            {
              if ((DateTime.UtcNow.Subtract(_KeepAlive).TotalMinutes > (_ObjectSize == ObjectSize.Large ? 19 : 9)) ||
                  (LongLivedObjectManager.Add(this, _ObjectSize) == null))
              {
                __Contexts.Remove(_Handle);
                // Removes the whole index entry for this path and query, including any other
                // contexts listed under it. Those contexts remain reachable by handle through
                // Restore.
                __ContextsIndex.Remove(_ResourcePathAndName + _QueryString);
                LongLivedObjectManager.Remove(this, _ObjectSize);
              }
            }
          }
        }

        public ReportProperties Report
        {
          get { lock (_Lock) { return _Report; } }
        }

        /// <summary>
        /// Finds a context by the __Report handle and refreshes its keep-alive. Returns null when
        /// the handle is missing, empty or unknown.
        /// </summary>
        public static Context Restore(NameValueCollection queryString)
        {
          lock (__ContextsLock)
          {
            string handle = queryString[HandleKey];
            if (!String.IsNullOrEmpty(handle) && __Contexts.ContainsKey(handle))
            {
              var context = __Contexts[handle];
              context.KeepAlive();
              return context;
            }
            return null;
          }
        }

        /// <summary>
        /// Finds an earlier context for the same URL with the same template and configuration
        /// instances (compared by reference) and the same user id. Returns the first match's
        /// report, even if that report is still loading, or null.
        /// </summary>
        public static ReportProperties RestoreReport(Template template, ITemplateContext context)
        {
          lock (__ContextsLock)
          {
            if (context.HttpContext != null)
            {
              List<Context> indexedContexts;
              __ContextsIndex.TryGetValue(context.HttpContext.Request.Url.AbsolutePath + context.HttpContext.Request.Url.Query, out indexedContexts);
              if (indexedContexts != null)
              {
                for (int i = 0; i < indexedContexts.Count; i++)
                {
                  if (Object.ReferenceEquals(template, indexedContexts[i]._Template) &&
                      Object.ReferenceEquals(context.Configuration, indexedContexts[i]._Configuration) &&
                      context.User.Id == indexedContexts[i]._UserId)
                    return indexedContexts[i].Report;
                }
              }
            }
            return null;
          }
        }

        /// <summary>
        /// Wait limit in milliseconds used by the Initialized* properties.
        /// </summary>
        public int Timeout
        {
          get { lock (_Lock) { return _Timeout; } }
          set { lock (_Lock) { _Timeout = value; } }
        }

        public string Title
        {
          get { return _Title; }
        }

        public User User
        {
          get { return _User; }
        }
      }

      /// <summary>
      /// Column list for one report; it renders page bodies and the column title row with widths in
      /// em.
      /// </summary>
      public class HtmlColumnCollection: TableWriter.ColumnCollection<TableWriter.Html.IHtmlColumn>
      {
        public void WritePage(TableWriter.Html html, Page page)
        {
          // Passing -1 means render the whole page.
          WritePage(html, page, -1);
        }

        /// <summary>
        /// With columnIndex -1, only non-deferred columns get a body writer, and deferred columns
        /// receive async placeholders below. With a column index, only that column is rendered,
        /// whether deferred or not. For three columns with column 1 deferred, -1 builds writers 0
        /// and 2, and 1 builds writer 1 only.
        /// </summary>
        public void WritePage(TableWriter.Html html, Page page, int columnIndex)
        {
          Log.Message("Writing page " + page.Number);

          var bodyHttps = new HttpTextWriter[Count];
          for (int i = 0; i < Count; i++)
          {
            if ((columnIndex != -1) || !this[i].Defer)
            {
              if ((columnIndex < 0) || (columnIndex == i))
                bodyHttps[i] = new HttpTextWriter(html._HttpContext, "text/html");
            }
          }

          // Restarts at each group start, so odd/even striping begins afresh inside every group.
          int rowNumber = 0;
          page.Reset();
          while (page.MoveNext())
          {
            if (page.StartGroup)
            {
              for (int i = 0; i < Count; i++)
              {
                if (bodyHttps[i] != null)
                {
                  // Counts only groups that have headers, so it is the header's ordinal among
                  // headed groups. With groups 0 (no header), 1 and 2 (both headed), group 2 gets
                  // groupNumber 1.
                  int groupNumber = 0;
                  for (int j = 0; j < page.StartGroups.Length; j++)
                  {
                    if (html.HtmlContext.Report.Groups[j].Header != null)
                    {
                      if (page.StartGroups[j] != null)
                      {
                        // Each started headed group opens a "-g" div, which is closed after that
                        // group's footers.
                        bodyHttps[i].Write("<div class=\"-g\">\n");
                        this[i].WriteHeader(bodyHttps[i], page, page.StartGroups[j], Width, groupNumber, html._Context.IFrame);
                      }
                      groupNumber++;
                    }
                  }
                }
              }
              rowNumber = 0;
            }

            // Highlighted rows pass the negated highlight style, and other rows pass 0 or 1 for
            // striping. A highlight style of 2 gives -2; the fourth unhighlighted row gives 3 % 2
            // = 1.
            bool rowHighlight = false;
            int rowHighlightStyle = 1;
            if (html.HtmlContext.Report.RowHighlight != null)
            {
              rowHighlight = page.Evaluate<bool>(html.HtmlContext.Report.RowHighlight);
              if (html.HtmlContext.Report.RowHighlightStyle != null)
                rowHighlightStyle = page.Evaluate<int>(html.HtmlContext.Report.RowHighlightStyle);
            }

            for (int i = 0; i < Count; i++)
            {
              if (bodyHttps[i] != null)
                this[i].WriteDetail(bodyHttps[i], page, rowHighlight ? rowHighlightStyle * -1 : rowNumber % 2, Width, html._Context.IFrame);
            }
            rowNumber++;
            
            if (page.EndGroup)
            {
              // Counts headed groups across all group levels; this count is passed to every
              // footer.
              int groupsWithHeaders = 0;
              for (int i = 0; i < page.EndGroups.Length; i++)
              {
                if (html.HtmlContext.Report.Groups[i].Header != null)
                  groupsWithHeaders++;
              }

              for (int i = 0; i < Count; i++)
              {
                if (bodyHttps[i] != null)
                {
                  // Footers are written from the innermost ending group outward; j == 0 flags the
                  // outermost group.
                  for (int j = page.EndGroups.Length - 1; j >= 0; j--)
                  {
                    if ((html.HtmlContext.Report.Groups[j].Footer != null) && (page.EndGroups[j] != null))
                      this[i].WriteFooter(bodyHttps[i], page, page.EndGroups[j], j == 0, FooterWidth, groupsWithHeaders, html._Context.IFrame);
                  }
                }
              }

              // The "-g" divs close only after all footers, so each footer stays inside its
              // group's div.
              for (int i = 0; i < Count; i++)
              {
                if (bodyHttps[i] != null)
                {
                  for (int j = page.EndGroups.Length - 1; j >= 0; j--)
                  {
                    if ((html.HtmlContext.Report.Groups[j].Header != null) && (page.EndGroups[j] != null))
                      bodyHttps[i].Write("</div>\n");
                  }
                }
              }
            }
          }

          if (columnIndex == -1)
          {
            // Full-page output: a page container that carries the Link endpoint URL, followed by a
            // fixed-layout table with one cell per column. Horizontal overflow scrolls on touch
            // devices, and vertical scrolling follows the report's Scroll setting.
            html.Write("<div id=\"" + (html.YuiVersion == 2 ? ("report-page-" + page.Number) : "-compose-table-page" + page.Number) + "\" class=\"" + html.CssClass("page") + (html.YuiVersion >= 3 ? " -page" + page.Number : "") + "\" style=\"height: 100%; width: 100%; overflow-x: " + (html.Touch ? "scroll" : "hidden") + "; overflow-y: " + (html.HtmlContext.Report.Scroll ? "scroll" : "hidden") + "\"" + " data-link-url=\"" + Root.AppendPath("/compose/html.sys;Link?__Report=" + HttpUtility.QueryStringEncode(html._Context.Handle)) + "&Page=" + page.Number + "\" tabIndex=\"0\">", Html.Indent.Indent);
            html.Write("<table class=\"" + html.CssClass("page") + "\" style=\"table-layout: fixed; width: " + Width + "em\">");
            html.Write("<tr valign=\"top\">", Html.Indent.Indent);

            for (int i = 0; i < Count; i++)
            {
              string align = null;
              string tooltip = null;
              // Alignment and tooltip come only from data columns. A null tooltip concatenates as
              // an empty data-tooltip attribute.
              if (this[i] is DataColumn)
              {
                var dataColumn = (DataColumn)this[i];
                align = dataColumn.ReportColumn.GetAlignment();
                tooltip = dataColumn.ReportColumn.GetTooltip();
              }

              // Only the first (margin) cell lets content overflow; all other cells clip.
              html.Write("<td class=\"-column -column" + i.ToString(CultureInfo.InvariantCulture) + "\"" + (align != null ? " align=\"" + align + "\"" : "") + " style=\"width: " + this[i].Width + "em" + (i == 0 ? "; overflow: visible" : "; overflow: hidden") + "\" data-column-number=\"" + i.ToString(CultureInfo.InvariantCulture) + "\" data-tooltip=\"" + tooltip + "\">", Html.Indent.Indent);
              if (bodyHttps[i] != null)
                html.Write(bodyHttps[i]);
              else
              {
                // Deferred columns get a placeholder whose URL names the page and column index,
                // which a later request renders through the columnIndex overload.
                html.Write("<div class=\"async\" data-content-url=\"" + Root.AppendPath("/compose/html.sys;Column?__Report=" + HttpUtility.QueryStringEncode(html._Context.Handle)) + "&Page=" + page.Number + "&Column=" + i + "\">");
                html.Write("<table style=\"margin-top: 0.5ex\"><tr><td><img src=\"" + Root.AppendPath("/images/loading.gif") + "\" style=\"height: 16px; width: 16px; display: inline\"><td><span style=\"padding-left: 0.333em\">Loading...</span></table>");
                html.Write("</div>");
              }
              html.Unindent();
            }
            html.Unindent();
            html.Write("</table>");
            if (html.YuiVersion >= 3)
            {
              // YUI 3 pages announce each loaded page number through a global event.
              html.Write("<script type=\"text/javascript\">");
              html.Write("Y.Global.fire('-compose-table:pageload', {pageNumber: " + page.Number + "});");
              html.Write("</script>");
            }
            html.Write("</div>", Html.Indent.Unindent);
          }
          else
          {
            // Column request: only the requested column's writer exists, and its content is
            // wrapped in a bare div.
            for (int i = 0; i < Count; i++)
            {
              if (bodyHttps[i] != null)
              {
                html.Write("<div>");
                html.Write(bodyHttps[i]);
                html.Write("</div>");
              }
            }
          }

          Log.Message("Writing page " + page.Number + " complete");
        }

        /// <summary>
        /// Writes the title row with the same per-column em widths and total table width as the
        /// page table, so titles line up with the body cells. Each title cell records its column
        /// number and whether it scrolls.
        /// </summary>
        public void WriteTitles(TableWriter.Html html, string @class)
        {
          html.Write("<div class=\"" + html.CssClass("column-titles") + "\" style=\"overflow: hidden\">", Html.Indent.Indent);
          
          if (html.YuiVersion == 2)
          {
            // YUI 2 adds previous and next arrow buttons, hidden initially.
            html.Write("<div style=\"position: relative\">", Html.Indent.Indent);
            html.Write("<button style=\"position: absolute; display: none; left: 0; top: 0\"><img src=\"" + Root.AppendPath("/images/arrow_previous.gif") + "\" width=\"15\" height=\"15\"></button>");
            html.Write("<button style=\"position: absolute; display: none; left: 0; top: 0\"><img src=\"" + Root.AppendPath("/images/arrow_next.gif") + "\" width=\"15\" height=\"15\"></button>");
            html.Write("</div>", Html.Indent.Unindent);
          }
          
          // On touch devices the title strip is left unclipped; elsewhere overflow is hidden.
          html.Write("<div" + (!html.Touch ? " style=\"overflow: hidden\"" : "") + ">", Html.Indent.Indent);
          html.Write("<table class=\"" + html.CssClass("column-titles") + "\" style=\"table-layout: fixed; width: " + Width + "em\">");
          html.Write("<tr>", Html.Indent.Indent);
          
          for (int i = 0; i < Count; i++)
          {
            html.Write("<td class=\"" + html.CssClass("column-title") + "\" style=\"width: " + this[i].Width + "em\" data-column-number=\"" + i + "\" data-scrollable=\"" + (this[i].Scrollable ? "Y" : "N") + "\">", Html.Indent.Indent);
            this[i].WriteTitle(html);
            html.Unindent();
          }
          
          html.Unindent();
          html.Write("</table>");
          html.Write("</div>", Html.Indent.Unindent);
          
          html.Write("</div>", Html.Indent.Unindent);
        }
      }

      public partial class HtmlMarginColumn: MarginColumn, IHtmlColumn
      {
        /// <summary>
        /// The margin column is never deferred, so a full page always renders it inline.
        /// </summary>
        public bool Defer
        {
          get { return false; }
        }

        /// <summary>
        /// Writes one empty spacer row per detail row at the full table width. Style 0 or 1 gives
        /// class "-d0" or "-d1", and a negative style such as -2 gives "-dh2".
        /// </summary>
        public void WriteDetail(HttpTextWriter http, Page page, int style, decimal totalWidth, string iframe)
        {
          Write(http, "<div class=\"-d" + (style >= 0 ? style.ToString() : "h" + (style * -1)) + "\" style=\"width: " + totalWidth + "em\"><p><br></div>");
        }
      }
    }
  }
}
