/*
 * Renders a report as a standalone HTML page that draws a Highcharts chart in the browser, and
 * defines the column, page and series helpers the table writer uses. WriteReport loads the report
 * data and gives each cursor column a role from its chart setting. It then picks one X column and
 * at most one series column, and makes several passes over the shared cursor, resetting it before
 * each pass, to gather sorted category labels and per-series sums. The Chart request value either
 * filters rows against the filter column or, when there is no filter column, picks the Y column to
 * plot. Page presents a window of rows of a shared ReportCursor, chained to the next page, and
 * reports group starts and ends as it moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web;
using Dralenex;
using Dralenex.System;
using HttpUtility = System.Web.HttpUtility;

namespace Dralenex.Compose.RS {
  public sealed partial class TableWriter {
    public static partial class Cht {
      /// <summary>
      /// The report is queried and then loaded before any cursor pass. Every later pass calls Reset
      /// first, because all passes share r.Cursor and each one leaves it at its end.
      /// </summary>
      public static void WriteReport(HttpHtmlWriter http, TableWriter compose, ITemplateContext context) {
        ReportProperties r = compose.Report;
        r.QueryData();
        r.LoadData();
        
        // The Chart request parameter. When it IsNull, rows are not filtered and no Y column is
        // chosen by name; otherwise its text also becomes the Y axis title.
        ScriptValue chart = new ScriptValue(context.HttpContext.Request["Chart"]);
        ReportColumn f = null;
        List<ReportColumn> xs = new List<ReportColumn>();
        List<ReportColumn> series = new List<ReportColumn>();
        List<ReportColumn> ys = new List<ReportColumn>();
        List<ReportColumn> values = new List<ReportColumn>();
        string chartType;
        // Role matching is case-insensitive. Only the first "Chart" column becomes the filter
        // column f. "Series", "X" and "Y" columns are collected in cursor order, "None" columns
        // are dropped, and any other setting makes the column a candidate for the X and Y
        // fallbacks below.
        foreach (ReportColumn c in r.Cursor.Columns) {
          chartType = c.GetChart();
          if (String.Equals(chartType, "Chart", StringComparison.OrdinalIgnoreCase)) {
            if (f == null) {
              f = c;
            }
          }
          else if (String.Equals(chartType, "Series", StringComparison.OrdinalIgnoreCase)) {
            series.Add(c);
          }
          else if (String.Equals(chartType, "X", StringComparison.OrdinalIgnoreCase)) {
            xs.Add(c);
          }
          else if (String.Equals(chartType, "Y", StringComparison.OrdinalIgnoreCase)) {
            ys.Add(c);
          }
          else if (!String.Equals(chartType, "None", StringComparison.OrdinalIgnoreCase)) {
            values.Add(c);
          }
        }
        
        // With no explicit X column, the first candidate of String or Date type is used; if there
        // is none, xs stays empty.
        if (xs.Count == 0) {
          DataType dataType;
          foreach (ReportColumn c in values) {
            dataType = c.GetDataType();
            if (dataType == DataType.String || dataType == DataType.Date) {
              xs.Add(c);
              break;
            }
          }
        }
        
        // With no explicit Y column, the first Number candidate is used.
        if (ys.Count == 0) {
          foreach (ReportColumn c in values) {
            if (c.GetDataType() == DataType.Number) {
              ys.Add(c);
              break;
            }
          }
        }

        ReportColumn x = null;
        ReportColumn seriesColumn = null;
        // Distinct values are counted only when there is more than one X or series candidate to
        // choose between. For example, with X candidates Region (every row "North") and Month
        // (twelve values), Region has one distinct value, so Month is chosen.
        if (xs.Count > 1 || series.Count > 1) {
          HashSet<ScriptValue>[] xValues = new HashSet<ScriptValue>[xs.Count];
          for (int i = 0; i < xs.Count; i++) {
            xValues[i] = new HashSet<ScriptValue>();
          }
          
          HashSet<ScriptValue>[] seriesValueSets = new HashSet<ScriptValue>[series.Count];
          for (int i = 0; i < series.Count; i++) {
            seriesValueSets[i] = new HashSet<ScriptValue>();
          }      

          // Rows are read through the shared cursor, so it is rewound to the start before this
          // counting pass.
          r.Cursor.Reset();
          while (r.Cursor.MoveNext()) {
            if (xs.Count > 1) {
              for (int i = 0; i < xs.Count; i++) {
                xValues[i].Add(new ScriptValue(r.Cursor[xs[i].Index]));
              }
            }
            
            if (series.Count > 1) {
              for (int i = 0; i < series.Count; i++) {
                seriesValueSets[i].Add(new ScriptValue(r.Cursor[series[i].Index]));
              }
            }
          }
          
          // If no X column varies, the first X column is used.
          if (xs.Count > 1) {
            for (int i = 0; i < xs.Count; i++) {
              if (xValues[i].Count > 1) {
                x = xs[i];
                break;
              }
            }
            if (x == null) {
              x = xs[0];
            }
          }
          else {
            x = xs[0];
          }
          
          // Among several series candidates, the first with more than one distinct value wins. If
          // none varies, seriesColumn stays null, unlike the X choice, and the chart falls back to
          // one series per Y column.
          if (series.Count > 1) {
            for (int i = 0; i < series.Count; i++) {
              if (seriesValueSets[i].Count > 1) {
                seriesColumn = series[i];
                break;
              }
            }
          }
          else if (series.Count == 1) {
            // A single series candidate reaches this branch only when several X candidates
            // triggered the scan.
            seriesColumn = series[0];
          }
        }
        else {
          // Reached with at most one X and at most one series candidate, so no counting pass is
          // needed.
          x = xs[0];
          
          if (series.Count == 1) {
            seriesColumn = series[0];
          }
        }
        
        // Holds the distinct X values of the rows that pass the filter. A row passes when there is
        // no filter column, no Chart value, or the Chart value equals the row's filter cell; the
        // same test is repeated in every later pass.
        HashSet<ScriptValue> categoriesSet = new HashSet<ScriptValue>();
        r.Cursor.Reset();
        while (r.Cursor.MoveNext()) {
          if (f == null || chart.IsNull || chart.Equals(r.Cursor[f.Index])) {
            categoriesSet.Add(new ScriptValue(r.Cursor[x.Index]));
          }
        }
        ScriptValue[] categoryValues;
        categoryValues = new ScriptValue[categoriesSet.Count];
        categoriesSet.CopyTo(categoryValues);
        // Sorting relies on ScriptValue's own ordering, so the categories appear in value order,
        // not row order.
        Array.Sort<ScriptValue>(categoryValues);
        ScriptValue[] categories;
        categories = new ScriptValue[categoryValues.Length];
        for (int i = 0; i < categoryValues.Length; i++) {
          categories[i] = categoryValues[i];
        }
        
        List<Series> seriesValues = new List<Series>();
        if (seriesColumn != null) {
          ReportColumn valueColumn = null;
          // With no filter column, the Chart request value instead names the Y column to plot; if
          // no Y column has that name, the first Y column is used.
          if (f == null && !chart.IsNull) {
            foreach (ReportColumn c in ys) {
              if (chart.Equals((ScriptValue)c.Name)) {
                valueColumn = c;
                break;
              }
            }
            if (valueColumn == null) {
              valueColumn = ys[0];
            }
          }
          else {
            valueColumn = ys[0];
          }
          
          // Maps each distinct series value to its position in seriesValues, so series keep the
          // order of first appearance. For example, rows with series values B, A, B give B index 0
          // and A index 1.
          Dictionary<ScriptValue, int> indices = new Dictionary<ScriptValue, int>();
          r.Cursor.Reset();
          while (r.Cursor.MoveNext()) {
            if (f == null || chart.IsNull || chart.Equals(r.Cursor[f.Index])) {
              ScriptValue seriesValue = new ScriptValue(r.Cursor[seriesColumn.Index]);        
              if (!indices.ContainsKey(seriesValue)) {
                indices.Add(seriesValue, seriesValues.Count);
                seriesValues.Add(new Series(seriesValue.AsString()));
              }
              
              Series s = seriesValues[indices[seriesValue]];
              ScriptValue label = new ScriptValue(r.Cursor[x.Index]);
              // A null cell becomes a null value, which Series.Add ignores. Any other cell is
              // converted with Convert.ToDecimal.
              decimal? value = r.Cursor[valueColumn.Index] == null ? (decimal?)null : Convert.ToDecimal(r.Cursor[valueColumn.Index]);
              s.Add(label, value);
            }
          }
        }
        else {
          // One series per Y column, titled with that column's title. seriesValues[i] lines up
          // with ys[i] in the loop below.
          foreach (ReportColumn c in ys) {
            seriesValues.Add(new Series(c.GetTitle().Text));
          }
        
          r.Cursor.Reset();
          while (r.Cursor.MoveNext()) {
            if (f == null || chart.IsNull || chart.Equals(r.Cursor[f.Index])) {
              for (int i = 0; i < ys.Count; i++) {
                Series s = seriesValues[i];
                ScriptValue label = new ScriptValue(r.Cursor[x.Index]);
                decimal? value = r.Cursor[ys[i].Index] == null ? (decimal?)null : Convert.ToDecimal(r.Cursor[ys[i].Index]);
                s.Add(label, value);
              }
            }
          }
        }
        
        http.Frame.Style = "None";

        http.Write("<html>");
        http.Write("  <head>");
        http.Write("    <script type=\"text/javascript\" src=\"http://ajax.googleapis.com/ajax/libs/jquery/1.7.1/jquery.min.js\"></script>");
        // The jquery-format and Highcharts scripts are resolved under the application root through
        // Root.AppendPath.
        http.Write("    <script type=\"text/javascript\" src=\"" + Root.AppendPath("/jquery_format/jquery-format.js") + "\"></script>");
        http.Write("    <script type=\"text/javascript\" src=\"" + Root.AppendPath("/highcharts/highcharts.js") + "\"></script>");
        http.Write("    <script type=\"text/javascript\">");
        http.Write("$(function () {");
        http.Write("  $(document).ready(function() {");
        http.Write("    new Highcharts.Chart({");
        http.Write("      chart: {");
        http.Write("        renderTo: 'chart',");
        
        // Chart types are matched case-insensitively. Any other ChartType, including null, renders
        // as a line chart. The non-pie types keep a 230 pixel right margin, which leaves room for
        // the 200 pixel legend placed at the right.
        if (String.Equals(r.ChartType, "Column", StringComparison.OrdinalIgnoreCase)) {
          http.Write("        type: 'column',");
          http.Write("        marginRight: 230,");
          http.Write("        marginBottom: 25");
        }
        else if (String.Equals(r.ChartType, "Bar", StringComparison.OrdinalIgnoreCase)) {
          http.Write("        type: 'bar',");
          http.Write("        marginRight: 230,");
          http.Write("        marginBottom: 25");
        }
        else if (String.Equals(r.ChartType, "Pie", StringComparison.OrdinalIgnoreCase)) {
          http.Write("        type: 'pie',");
        }
        else {
          http.Write("        type: 'line',");
          http.Write("        marginRight: 230,");
          http.Write("        marginBottom: 25");
        }
        
        http.Write("      },");
        http.Write("      title: {");
        // ChartTitle takes precedence over the report Title. Single quotes are backslash-escaped
        // so the text fits inside the single-quoted script string.
        http.Write("        text: '" + (r.ChartTitle ?? r.Title).Replace("'", "\\'") + "',");
        http.Write("        x: -20");
        http.Write("      },");

        // Number and Date X columns get an xAxis block only when the column has a format, whose
        // labels then pass through jquery-format's number or date formatter. Without a format, no
        // xAxis block is written. All other X types list the sorted categories explicitly.
        if (x.GetDataType() == DataType.Number) {
          string format = x.GetFormat();
          if (!String.IsNullOrWhiteSpace(format)) {
            http.Write("      xAxis: {");
            http.Write("        labels: {");
            http.Write("          formatter: function() {return $.format.number(this.value, '" + format.Replace("'", "\\'") + "');}");
            http.Write("        }");
            http.Write("      },");
          }
        }
        else if (x.GetDataType() == DataType.Date) {
          string format = x.GetFormat();
          if (!String.IsNullOrWhiteSpace(format)) {
            http.Write("      xAxis: {");
            http.Write("        labels: {");
            http.Write("          formatter: function() {return $.format.date(this.value, '" + format.Replace("'", "\\'") + "');}");
            http.Write("        }");
            http.Write("      },");
          }
        }
        else {
          http.Write("      xAxis: {");
          http.Write("        categories: " + __CombineHighChartsXAxisCategories(categories));
          http.Write("      },");
        }
        
        http.Write("      yAxis: {");
        http.Write("        title: {");
        // Unlike the chart title, the Y axis title goes through
        // HttpUtility.JavaScriptStringEncode.
        http.Write("          text: '" + HttpUtility.JavaScriptStringEncode(chart.AsString()) + "'");
        http.Write("        }");
        http.Write("      },");
        http.Write("      legend: {");
        http.Write("        layout: 'vertical',");
        http.Write("        align: 'right',");
        http.Write("        verticalAlign: 'top',");
        http.Write("        x: 0,");
        http.Write("        y: 16,");
        http.Write("        width: 200,");
        http.Write("        borderWidth: 0");
        http.Write("      },");
        http.Write("      series: [");

        // Series objects are comma-separated inside the series array. Each one is built from the
        // accumulated Series and the X column's data type.
        for (int i = 0; i < seriesValues.Count; i++) {
          if (i > 0) {
            http.Write(", ");
          }

          http.Write("        " + __BuildHighChartsSeriesData(seriesValues[i], x.GetDataType()));
        }

        http.Write("]");

        http.Write("");
        http.Write("    });");
        http.Write("  });");
        http.Write("});");
        http.Write("    </script>");
        http.Write("  </head>");

        http.Write("  <body>");
        // The id here must match the renderTo value written in the chart options.
        http.Write("    <div id=\"chart\"></div>");
        http.Write("  </body>");
        http.Write("</html>");
      }

      /// <summary>
      /// Accumulates one series' values by label, summing values that arrive for the same label,
      /// and tracks the smallest and largest running total. A Scale factor is applied when values
      /// are read out, but not when they are stored.
      /// </summary>
      public class Series {
        private string _Title;
        private Dictionary<ScriptValue, decimal?> _Values;
        private decimal _MinValue;
        private decimal _MaxValue;
        private decimal _Scale;

        public Series(string title) {
          // A "|" in the title is replaced by a space.
          _Title = title.Replace("|", " ");
          _Values = new Dictionary<ScriptValue, decimal?>();
          // Starting the minimum at Decimal.MaxValue and the maximum at Decimal.MinValue lets the
          // first Add set both. If nothing is ever added, they stay at these extremes.
          _MinValue = Decimal.MaxValue;
          _MaxValue = Decimal.MinValue;
          _Scale = 1;
        }
        
        public decimal? this[ScriptValue index] {
          get {
            if (_Values.ContainsKey(index)) {
              return _Values[index];
            }
            else {
              return null;
            }
          }
        }
        
        /// <summary>
        /// A null value is ignored entirely, so its label is not recorded. The min and max are
        /// compared with the running total, not the raw value: Add(Jan, 5) then Add(Jan, 3) stores
        /// Jan = 8 and max 8, but min stays 5.
        /// </summary>
        public void Add(ScriptValue label, decimal? value) {
          if (!value.HasValue) {
            return;
          }

          decimal newValue = value.Value;
          if (_Values.ContainsKey(label)) {
            // Only non-null values are ever stored, so .Value cannot meet a null here.
            newValue += _Values[label].Value;
            _Values[label] = newValue;
          }
          else {
            _Values.Add(label, newValue);
          }
          
          if (newValue < _MinValue) {
            _MinValue = newValue;
          }
          
          if (newValue > _MaxValue) {
            _MaxValue = newValue;
          }
        }
        
        /// <summary>
        /// Writes one entry per requested label, in the given order, joined by commas. Each stored
        /// value is multiplied by Scale and printed with no decimals; a label with no value prints
        /// "_". For example, {Jan: 2.6} with Scale 10 and labels [Jan, Feb] gives "26,_".
        /// </summary>
        public string GetValues(IEnumerable<ScriptValue> labels) {
          StringBuilder v = new StringBuilder();
          decimal? value;
          foreach (ScriptValue label in labels) {
            if (_Values.ContainsKey(label)) {
              value = _Values[label];
            }
            else {
              value = null;
            }
            
            if (value.HasValue) {
              value = value.Value * _Scale;
            }
            
            if (v.Length > 0) {
              v.Append(",");
            }
            
            v.Append(value.HasValue ? value.Value.ToString("0") : "_");
          }
          
          return v.ToString();
        }
        
        /// <summary>
        /// Scaled maximum. UnscaledMaxValue returns the stored figure.
        /// </summary>
        public decimal MaxValue {
          get {
            return _MaxValue * _Scale;
          }
        }
        
        public decimal MinValue {
          get {
            return _MinValue * _Scale;
          }
        }
        
        public decimal Scale {
          get {
            return _Scale;
          }
          set {
            _Scale = value;
          }
        }
        
        public string Title {
          get {
            return _Title;
          }
        }
        
        public decimal UnscaledMaxValue {
          get {
            return _MaxValue;
          }
        }
        
        public decimal UnscaledMinValue {
          get {
            return _MinValue;
          }
        }
        
        /// <summary>
        /// Exposes the live dictionary, so changes made through it bypass the min and max tracking
        /// done by Add.
        /// </summary>
        public Dictionary<ScriptValue, decimal?> Values {
          get {
            return _Values;
          }
        }
      }
    }

    /// <summary>
    /// An ordered list of columns with helpers that sum their widths.
    /// </summary>
    internal class ColumnCollection<T> : IEnumerable<T> where T : IColumn {
      private List<T> _Columns;

      internal ColumnCollection() {
        _Columns = new List<T>();
      }

      public T this[int index] {
        get {
          return _Columns[index];
        }
      }
      
      public void Add(T column) {
        _Columns.Add(column);
      }
      
      public int Count {
        get {
          return _Columns.Count;
        }
      }
      
      /// <summary>
      /// Sums the widths of the leading columns up to, but not including, the first total column.
      /// For example, widths 2, 3, 4 (total) and 1 give 5. With no total column, the result equals
      /// Width.
      /// </summary>
      public decimal FooterWidth {
        get {
          decimal w = 0;
          foreach (T column in _Columns) {
            if (column.Total) {
              break;
            }
          
            w = w + column.Width;
          }
          return w;
        }
      }
      
      /// <summary>
      /// The non-generic enumerator delegates to the generic one.
      /// </summary>
      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }
      
      public IEnumerator<T> GetEnumerator() {
        foreach (T column in _Columns) {
          yield return column;
        }
      }
      
      public decimal Width {
        get {
          decimal w = 0;
          foreach (T column in _Columns) {
            w = w + column.Width;
          }
          return w;
        }
      }
    }
    
    internal interface IColumn {
      bool Scrollable { get; }
      bool Total { get; }
      decimal Width { get; }
    }

    /// <summary>
    /// Wraps a ReportColumn and reads Width and Total from it on every access. Total is true when
    /// the column's GetTotal returns a non-null value. Scrollable is set by the caller and defaults
    /// to false.
    /// </summary>
    internal class DataColumn : IColumn {
      private ReportColumn _ReportColumn;
      private bool _Scrollable;

      public DataColumn(ReportColumn reportColumn) {
        _ReportColumn = reportColumn;
      }

      public ReportColumn ReportColumn {
        get {
          return _ReportColumn;
        }
      }

      public bool Scrollable {
        get {
          return _Scrollable;
        }
        set {
          _Scrollable = value;
        }
      }

      public bool Total {
        get {
          return _ReportColumn.GetTotal() != null;
        }
      }

      public decimal Width {
        get {
          return _ReportColumn.GetWidth();
        }
      }
    }

    /// <summary>
    /// A spacer column that is never scrollable or a total. Its width is set by the caller and
    /// defaults to 0.
    /// </summary>
    internal class MarginColumn : IColumn {
      private decimal _Width;

      public MarginColumn() {
      }

      public bool Scrollable {
        get {
          return false;
        }
      }

      public bool Total {
        get {
          return false;
        }
      }

      public decimal Width {
        get {
          return _Width;
        }
        set {
          _Width = value;
        }
      }
    }

    /// <summary>
    /// A window of rows, from StartRowNumber to EndRowNumber, over a ReportCursor that every page
    /// shares. Pages form a singly linked chain through NextPage, and a page's end is derived from
    /// the next page's start, so splitting a page shortens it without updating any stored end.
    /// </summary>
    internal class Page : IDataCursor, IScriptClosureParameterValues {
      private ReportCursor _Cursor;
      private List<Report.GroupProperties> _Groups;
      private int _MaximumRowCount;
      private int _StartRowNumber;
      private Page _NextPage;
      private int[] _LastGroupRowNumbers;
      private bool _StartGroup;
      private Report.GroupProperties[] _StartGroups;
      private bool _EndGroup;
      private Report.GroupProperties[] _EndGroups;
      private int _Number;

      private Page() {
      }
      
      /// <summary>
      /// A number of -1 marks an unnumbered page; Split carries that on to the new page.
      /// </summary>
      public Page(ReportCursor cursor, List<Report.GroupProperties> groups, int maximumRowCount) : this(cursor, groups, maximumRowCount, -1) {
      }

      public Page(ReportCursor cursor, List<Report.GroupProperties> groups, int maximumRowCount, int number) {
        _Cursor = cursor;
        _Groups = groups;
        _MaximumRowCount = maximumRowCount;
        // The start row is taken from wherever the shared cursor stands when the page is built.
        _StartRowNumber = cursor.RowNumber;
        _LastGroupRowNumbers = new int[groups.Count];
        _StartGroups = new Report.GroupProperties[groups.Count];
        _EndGroups = new Report.GroupProperties[groups.Count];
        _Number = number;
      }

      public object this[int index] {
        get {
          return _Cursor[index];
        }
      }
      
      public T Evaluate<T>(ScriptClosure closure) {
        return _Cursor.Evaluate<T>(closure);
      }
      
      public bool EndGroup {
        get {
          return _EndGroup;
        }
      }
      
      public Report.GroupProperties[] EndGroups {
        get {
          return _EndGroups;
        }
      }
      
      /// <summary>
      /// For example, a page starting at 0 whose next page starts at 50 ends at 49. The last page
      /// in the chain ends at the cursor's final row.
      /// </summary>
      public int EndRowNumber {
        get {
          if (_NextPage != null) {
            return _NextPage.StartRowNumber - 1;
          }
          else {
            return _Cursor.RowCount - 1;
          }
        }
      }
      
      public Report.DataSetProperties GetDataSet(int index) {
        return _Cursor.GetDataSet(index);
      }
      
      public virtual int MaximumRowCount {
        get {
          return _MaximumRowCount;
        }
      }

      /// <summary>
      /// Always advances the shared cursor, even past this page's end. Returns true only while the
      /// new row lies inside the window.
      /// </summary>
      public bool MoveNext() {
        _Cursor.MoveNext();
        _EndGroup = false;
        // Group ends are worked out only when the innermost group's children end on this row. The
        // loop then walks outward, marking a group ended when the group inside it ended and this
        // group's children end on the inner group's current row. For example, the last row of a
        // country's last city ends both City and Country. EndGroups is rewritten only when
        // EndGroup is true.
        if (_Cursor.RowNumber != -1 && _Groups.Count > 0 && _Groups[_Groups.Count - 1].Cursor.ChildEndRowNumber == _Cursor.RowNumber) {
          _EndGroup = true;
          _EndGroups[_Groups.Count - 1] = _Groups[_Groups.Count - 1];
          for (int j = _Groups.Count - 1; j >= 1; j--) {
            if (_EndGroups[j] != null && _Groups[j - 1].Cursor.ChildEndRowNumber == _Groups[j].Cursor.RowNumber) {
              _EndGroups[j - 1] = _Groups[j - 1];
            }
            else {
              _EndGroups[j - 1] = null;
            }
          }
        }
        _StartGroup = false;
        // A group starts when its cursor's row number differs from the one recorded at the
        // previous MoveNext. After Reset the recorded numbers are -1, so on the first row every
        // group with a current row counts as started.
        for (int j = 0; j < _Groups.Count; j++) {
          if (_LastGroupRowNumbers[j] != _Groups[j].Cursor.RowNumber) {
            _StartGroup = true;
            _StartGroups[j] = _Groups[j];
          }
          else {
            _StartGroups[j] = null;
          }
          
          _LastGroupRowNumbers[j] = _Groups[j].Cursor.RowNumber;
        }
        return _Cursor.RowNumber >= _StartRowNumber && _Cursor.RowNumber <= this.EndRowNumber;
      }
      
      public Page NextPage {
        get {
          return _NextPage;
        }
        set {
          _NextPage = value;
        }
      }
      
      public int Number {
        get {
          return _Number;
        }
      }
      
      /// <summary>
      /// Sets the cursor's row number to one before the page start and clears the start-group
      /// tracking. Reset does not clear the end-group state.
      /// </summary>
      public void Reset() {
        _Cursor.RowNumber = _StartRowNumber - 1;
        for (int i = 0; i < _Groups.Count; i++) {
          _LastGroupRowNumbers[i] = -1;
          _StartGroups[i] = null;
          _StartGroup = false;
        }
      }
      
      /// <summary>
      /// For example, a page from row 50 to row 99 has 50 rows.
      /// </summary>
      public int RowCount {
        get {
          return this.EndRowNumber - _StartRowNumber + 1;
        }
      }
      
      public Report.DataSetProperties RowDataSet {
        get {
          return _Cursor.RowDataSet;
        }
      }
      
      /// <summary>
      /// Returns the row number relative to the page start, or -1 while the cursor is at -1.
      /// </summary>
      public int RowNumber {
        get {
          if (_Cursor.RowNumber != -1) {
            return _Cursor.RowNumber - _StartRowNumber;
          }
          else {
            return -1;
          }
        }
      }
      
      public Page Split() {
        return this.Split(_MaximumRowCount);
      }
      
      /// <summary>
      /// When this page holds more than splitRowCount rows, a new page starting splitRowCount rows
      /// later is inserted after it and inherits its old successor. For example, rows 0 to 119
      /// split at 50 become this page (0 to 49) and a new page (50 to 119), which can in turn be
      /// split again. Returns null when no split is needed.
      /// </summary>
      public Page Split(int splitRowCount) {
        if (this.RowCount > splitRowCount) {
          // The constructor reads the cursor's current row as the start, so the start is
          // overwritten on the next line.
          Page page = new Page(_Cursor, _Groups, _MaximumRowCount, _Number != -1 ? _Number + 1 : -1);
          page._StartRowNumber = _StartRowNumber + splitRowCount;
          page._NextPage = _NextPage;
          _NextPage = page;
          return page;
        }
        else {
          return null;
        }
      }
      
      public bool StartGroup {
        get {
          return _StartGroup;
        }
      }
      
      public Report.GroupProperties[] StartGroups {
        get {
          return _StartGroups;
        }
      }
      
      public int StartRowNumber {
        get {
          return _StartRowNumber;
        }
      }
    }
  }
}
