/*
 * Holds one report column's settings, merged from one or more data sets. Most scalar setters keep
 * the first non-null value they receive, and the flag setters can only switch a flag on. Links,
 * source names, values, value lists and data buffer indexes are stored per data set, and reads
 * fall back to ReportProperties.NullDataSet. Getters derive the values used for output: .NET and
 * Excel number formats built from the number format and decimal places, a title with automatic
 * text and alignment, and a composite sort key. Clone, WriteTrace and the nested Title and Total
 * classes follow the same first-value-wins rule.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Text;
using System.Xml;
using Dralenex;
using Dralenex.Compose.RS.Report;
using Dralenex.Compose.RS.Report.Column;
using Dralenex.System;

namespace Dralenex.Compose.RS
{
  /// <summary>
  /// Serves as the exception context, the cloneable object and the trace source for one column
  /// through GetExceptionContext, Clone and WriteTrace.
  /// </summary>
  public class ReportColumn : IDralenexExceptionContext, ICloneable, ITraceable
  {
    string _Name;
    /// <summary>
    /// Stays -1 until the Index setter assigns it, and GetOrder adds it as the last tiebreaker.
    /// Clone does not copy it, so a clone starts again at -1.
    /// </summary>
    int _Index = -1;

    string _Alignment;
    ReportColumn _AggregateColumn;
    ScriptClosure _AggregateValue;
    bool? _Bold;
    string _Chart;
    ScriptClosure _Color;
    /// <summary>
    /// This and the other dictionary fields hold one entry per data set. The scalar fields hold a
    /// single value for the whole column, whichever data set supplied it.
    /// </summary>
    Dictionary<DataSetProperties, int?> _DataBufferColumnIndex;
    bool _DataSet;
    DataType _DataType;
    int? _DecimalPlaces;
    int? _DefaultOrder;
    bool _Defer;
    int? _DefinitionOrder;
    bool _Display;
    string _ExcelFormat;
    bool _Fixed;
    string _Format;
    bool? _Italic;
    Dictionary<DataSetProperties, ScriptClosure> _Link;
    string _NumberFormat;
    int? _Order;
    bool _RunningBalance;
    bool? _Sort;
    bool? _SortDescending;
    double? _SortOrder;
    Dictionary<DataSetProperties, string> _SourceName;
    Title _Title;
    string _Tooltip;
    Total _Total;
    Dictionary<DataSetProperties, ScriptClosure> _Value;
    Dictionary<DataSetProperties, ReportValues> _Values;
    /// <summary>
    /// Zero means unset: SetWidth only replaces 0, and GetWidth substitutes a default for any value
    /// not above 0.
    /// </summary>
    decimal _Width;

    /// <summary>
    /// Used by Clone, which assigns every dictionary itself; only the internal constructor creates
    /// empty dictionaries.
    /// </summary>
    ReportColumn()
    {
    }

    /// <summary>
    /// defaultOrder is what GetOrder uses when SetOrder never received a value.
    /// </summary>
    internal ReportColumn(string name, int? defaultOrder) : this()
    {
      _Name = name;
      _DefaultOrder = defaultOrder;
      _DataBufferColumnIndex = new Dictionary<DataSetProperties, int?>();
      _Link = new Dictionary<DataSetProperties, ScriptClosure>();
      _SourceName = new Dictionary<DataSetProperties, string>();
      _Value = new Dictionary<DataSetProperties, ScriptClosure>();
      _Values = new Dictionary<DataSetProperties, ReportValues>();
    }

    internal ReportColumn AggregateColumn
    {
      get { return _AggregateColumn; }
      set { _AggregateColumn = value; }
    }

    public object Clone()
    {
      // The buffer index, link and source name dictionaries are shared by reference with the
      // original, so a later SetLink or SetSourceName on either object is visible to both. The
      // value and values dictionaries are rebuilt below, and the title and total are cloned.
      ReportColumn clone = new ReportColumn();
      clone._Name = _Name;
      clone._Alignment = _Alignment;
      clone._AggregateColumn = _AggregateColumn;
      clone._AggregateValue = _AggregateValue;
      clone._Bold = _Bold;
      clone._Chart = _Chart;
      clone._Color = _Color;
      clone._DataBufferColumnIndex = _DataBufferColumnIndex;
      clone._DataSet = _DataSet;
      clone._DataType = _DataType;
      clone._DecimalPlaces = _DecimalPlaces;
      clone._DefaultOrder = _DefaultOrder;
      clone._Defer = _Defer;
      clone._DefinitionOrder = _DefinitionOrder;
      clone._Display = _Display;
      clone._ExcelFormat = _ExcelFormat;
      clone._Fixed = _Fixed;
      clone._Format = _Format;
      clone._Italic = _Italic;
      clone._Link = _Link;
      clone._NumberFormat = _NumberFormat;
      clone._Order = _Order;
      clone._RunningBalance = _RunningBalance;
      clone._Sort = _Sort;
      clone._SortDescending = _SortDescending;
      clone._SortOrder = _SortOrder;
      clone._SourceName = _SourceName;
      clone._Title = _Title != null ? (ReportColumn.Title) _Title.Clone() : null;
      clone._Tooltip = _Tooltip;
      clone._Total = _Total != null ? (ReportColumn.Total) _Total.Clone() : null;
      clone._Width = _Width;
      clone._Value = new Dictionary<DataSetProperties, ScriptClosure>();
      // Each closure is cloned through ICloneable, so the clone's value closures are distinct
      // objects from the original's.
      foreach (DataSetProperties dataSet in _Value.Keys)
        clone._Value[dataSet] = (ScriptClosure) ((ICloneable) _Value[dataSet]).Clone();
      clone._Values = new Dictionary<DataSetProperties, ReportValues>();
      foreach (DataSetProperties dataSet in _Values.Keys)
        clone._Values[dataSet] = _Values[dataSet].Clone();
      return clone;
    }

    internal bool DataSet
    {
      get { return _DataSet; }
      set { _DataSet = value; }
    }

    internal int? DefinitionOrder
    {
      get { return _DefinitionOrder; }
      set { _DefinitionOrder = value; }
    }

    public ScriptClosure GetAggregateValue()
    {
      return _AggregateValue;
    }

    public string GetAlignment()
    {
      return _Alignment;
    }

    public bool? GetBold()
    {
      return _Bold;
    }

    public string GetChart()
    {
      return _Chart;
    }

    public ScriptClosure GetColor()
    {
      return _Color;
    }

    public int? GetDataBufferColumnIndex(DataSetProperties dataSet)
    {
      int? index;
      // TryGetValue leaves index null on a miss, so a data set with no recorded buffer column
      // yields null instead of throwing.
      _DataBufferColumnIndex.TryGetValue(dataSet, out index);
      return index;
    }

    public DataType GetDataType()
    {
      // An unset type reads as String here, but GetExcelFormat and GetFormat test the raw field,
      // so an unset type does not trigger their numeric branch.
      return _DataType ?? DataType.String;
    }

    public int? GetDecimalPlaces()
    {
      return _DecimalPlaces;
    }

    public bool GetDefer()
    {
      return _Defer;
    }

    public bool GetDisplay()
    {
      return _Display;
    }

    public string GetExcelFormat()
    {
      // Precedence: an explicit Excel format, then a numeric format built below, then Short Date
      // for Date columns, otherwise null.
      if (!String.IsNullOrWhiteSpace(_ExcelFormat))
        return _ExcelFormat;
      else if (!String.IsNullOrWhiteSpace(_NumberFormat) || _DecimalPlaces != null && _DecimalPlaces != 0 || _DataType == DataType.Number)
      {
        // Reached when a number format, nonzero decimal places or the Number type is present. For
        // DecimalPlaces 2 and no number format the result is _(* #,##0.00_);_(* \(#,##0.00\);-
        // where _( and _) pad by the width of a parenthesis, * repeats the following space to fill
        // the cell, negatives appear in escaped parentheses and zero shows a dash.
        string decimals;
        string positive;
        string negative;
        string zero;
        // Null or 0 places give no fractional part; 3 places give .000.
        if (_DecimalPlaces != null && _DecimalPlaces != 0)
          decimals = "." + new string('0', _DecimalPlaces.Value);
        else
          decimals = "";
        // Number format "0" yields a single section, e.g. 0.00 for two places, so Excel applies it
        // to negatives and zero as well.
        if (_NumberFormat == "0")
        {
          positive = "0" + decimals;
          negative = null;
          zero = null;
        }
        else
        {
          positive = "_(* #,##0" + decimals;
          negative = "_(* \\(#,##0" + decimals;
          // For "%" the sign goes before the closing padding, giving _(* #,##0.00%_) for two
          // places.
          if (_NumberFormat == "%")
            positive += '%';
          positive += "_)";
          negative += "\\)";
          zero = "-";
        }
        // Sections are joined with semicolons in positive, negative, zero order; null sections are
        // left out.
        StringBuilder format = new StringBuilder();
        format.Append(positive);
        if (negative != null)
          format.Append(";" + negative);
        if (zero != null)
          format.Append(";" + zero);
        return format.ToString();
      }
      else if (_DataType == DataType.Date)
        return "Short Date";
      else
        return null;
    }

    public NameValueCollection GetExceptionContext()
    {
      // Name and data type are reported alongside exceptions raised while processing this column;
      // the type is null when unset.
      return new NameValueCollection
      {
        {"Report Column: Name", _Name},
        {"Report Column: Data Type", _DataType != null ? _DataType.ToString() : null}
      };
    }

    public bool GetFixed()
    {
      return _Fixed;
    }

    public string GetFormat()
    {
      // Same precedence and section logic as GetExcelFormat, but it produces a .NET custom numeric
      // format with no padding or fill, and there is no Date fallback. DecimalPlaces 2 gives
      // #,##0.00;(#,##0.00);-
      if (!String.IsNullOrWhiteSpace(_Format))
        return _Format;
      else if (!String.IsNullOrWhiteSpace(_NumberFormat) || _DecimalPlaces != null && _DecimalPlaces != 0 || _DataType == DataType.Number)
      {
        string decimals;
        string positive;
        string negative;
        string zero;
        if (_DecimalPlaces != null && _DecimalPlaces != 0)
          decimals = "." + new string('0', _DecimalPlaces.Value);
        else
          decimals = "";
        // Number format "0" with two places gives the single section 0.00.
        if (_NumberFormat == "0")
        {
          positive = "0" + decimals;
          negative = null;
          zero = null;
        }
        else
        {
          positive = "#,##0" + decimals;
          negative = "(#,##0" + decimals;
          // In a .NET custom format a % multiplies the value by 100 before display, so 0.125 with
          // two places shows 12.50%.
          if (_NumberFormat == "%")
            positive += '%';
          negative += ")";
          zero = "-";
        }
        StringBuilder format = new StringBuilder();
        format.Append(positive);
        if (negative != null)
          format.Append(";" + negative);
        if (zero != null)
          format.Append(";" + zero);
        return format.ToString();
      }
      else
        return null;
    }

    public bool? GetItalic()
    {
      return _Italic;
    }

    public ScriptClosure GetLink(DataSetProperties dataSet)
    {
      ScriptClosure link;
      _Link.TryGetValue(dataSet, out link);
      // Lookup order: the exact data set, then the NullDataSet entry.
      if (link == null && dataSet != ReportProperties.NullDataSet)
        _Link.TryGetValue(ReportProperties.NullDataSet, out link);
      // As a last resort, when exactly one link is stored, that link is returned even though its
      // data set differs. With two or more links the result stays null.
      if (link == null && _Link.Count == 1)
        foreach (ScriptClosure l in _Link.Values)
        {
          link = l;
          break;
        }
      return link;
    }

    public string GetNumberFormat()
    {
      return _NumberFormat;
    }

    public long GetOrder()
    {
      // Builds the key in three bands: order times Int32.MaxValue, plus definition order times
      // Int16.MaxValue, plus index. Example: no Order, DefaultOrder 3, DefinitionOrder 2, Index 5
      // gives 3*2147483647 + 2*32767 + 5 = 6442516480. Without any order the column falls into the
      // Int32.MaxValue band after ordered columns.
      int order = _Order ?? _DefaultOrder ?? Int32.MaxValue;
      return order * (long) Int32.MaxValue + (_DefinitionOrder ?? Int16.MaxValue) * Int16.MaxValue + _Index;
    }

    public bool GetRunningBalance()
    {
      return _RunningBalance;
    }

    public bool GetSort()
    {
      // An unset sort flag counts as false.
      return _Sort ?? false;
    }

    public bool GetSortDescending()
    {
      return _SortDescending ?? false;
    }

    public double GetSortOrder()
    {
      // An unset sort order counts as 1.
      return _SortOrder ?? 1;
    }

    public string GetSourceName(DataSetProperties dataSet)
    {
      string sourceName;
      _SourceName.TryGetValue(dataSet, out sourceName);
      // With no per-data-set source name, the column name is used; NullDataSet is not consulted
      // here.
      if (sourceName == null)
        sourceName = _Name;
      return sourceName;
    }

    public Title GetTitle()
    {
      Title title;
      // The stored title is cloned, so filling Text and Alignment below never changes it. Without
      // a stored title, a fresh one has both auto flags on.
      if (_Title != null)
        title = (ReportColumn.Title) _Title.Clone();
      else
        title = new Title {AutoText = true, AutoAlignment = true};
      // Auto text applies only when no explicit text exists. The ?? "" keeps Text non-null if the
      // formatted result is null.
      if (title.Text == null && title.AutoText == true)
        title.Text = StringFunctions.FormatIdentifier((ScriptValue) _Name, (ScriptValue) _Width).AsString() ?? "";
      // A right-aligned Number column gets a Center title, e.g. Alignment "right" gives "Center".
      // Any other column copies its own alignment, which may be null.
      if (title.Alignment == null && title.AutoAlignment == true)
        title.Alignment = _DataType == DataType.Number && String.Equals(_Alignment, "Right", StringComparison.OrdinalIgnoreCase) ? "Center" : _Alignment;
      return title;
    }

    public string GetTooltip()
    {
      return _Tooltip;
    }

    public Total GetTotal()
    {
      return _Total;
    }

    public ScriptClosure GetValue(DataSetProperties dataSet)
    {
      ScriptClosure value;
      _Value.TryGetValue(dataSet, out value);
      // Unlike GetLink, there is no single-entry fallback; only the exact data set and NullDataSet
      // are tried.
      if (value == null && dataSet != ReportProperties.NullDataSet)
        _Value.TryGetValue(ReportProperties.NullDataSet, out value);
      return value;
    }

    public ReportValues GetValues(DataSetProperties dataSet)
    {
      ReportValues values;
      _Values.TryGetValue(dataSet, out values);
      if (values == null && dataSet != ReportProperties.NullDataSet)
        _Values.TryGetValue(ReportProperties.NullDataSet, out values);
      return values;
    }

    public decimal GetWidth()
    {
      return GetWidth(10);
    }

    public decimal GetWidth(int defaultWidth)
    {
      // A width of 0 or below returns defaultWidth, e.g. 0 gives 10 through the parameterless
      // overload.
      return _Width > 0 ? _Width : defaultWidth;
    }

    public int Index
    {
      get { return _Index; }
      // Only this assembly assigns the position; GetOrder and WriteTrace read it.
      internal set { _Index = value; }
    }

    public string Name
    {
      get { return _Name; }
    }

    internal void SetAggregateValue(DataSetProperties dataSet, ScriptClosure aggregateValue)
    {
      // Like most setters below, this ignores the data set argument and keeps the first non-null
      // value. The earliest data set to supply a setting therefore decides it for the whole
      // column.
      if (_AggregateValue == null && aggregateValue != null)
        _AggregateValue = aggregateValue;
    }

    internal void SetAlignment(DataSetProperties dataSet, string alignment)
    {
      if (_Alignment == null && alignment != null)
        _Alignment = alignment;
    }

    internal void SetBold(DataSetProperties dataSet, bool? bold)
    {
      if (_Bold == null && bold != null)
        _Bold = bold;
    }

    internal void SetChart(DataSetProperties dataSet, string chart)
    {
      if (_Chart == null && chart != null)
        _Chart = chart;
    }

    internal void SetColor(DataSetProperties dataSet, ScriptClosure color)
    {
      if (_Color == null && color != null)
        _Color = color;
    }

    internal void SetDataBufferColumnIndex(DataSetProperties dataSet, int index)
    {
      // Unlike the other setters this overwrites: a later call for the same data set replaces the
      // stored index.
      _DataBufferColumnIndex[dataSet] = index;
    }

    internal void SetDataType(DataSetProperties dataSet, DataType dataType)
    {
      if (_DataType == null && dataType != null)
        _DataType = dataType;
    }

    internal void SetDecimalPlaces(DataSetProperties dataSet, int? decimalPlaces)
    {
      if (_DecimalPlaces == null && decimalPlaces != null)
        _DecimalPlaces = decimalPlaces;
    }

    internal void SetDefer(DataSetProperties dataSet, bool? defer)
    {
      // Can only switch from false to true. A null argument counts as false and changes nothing.
      if (!_Defer && (defer ?? false))
        _Defer = defer ?? false;
    }

    internal void SetDisplay(DataSetProperties dataSet, bool? display)
    {
      // A null argument counts as true, so any call with null or true turns display on for good.
      // No call can turn it back off.
      if (!_Display && (display ?? true))
        _Display = display ?? true;
    }

    internal void SetExcelFormat(DataSetProperties dataSet, string format)
    {
      if (_ExcelFormat == null && format != null)
        _ExcelFormat = format;
    }

    internal void SetFixed(DataSetProperties dataSet, bool @fixed)
    {
      // Once set to true, later false values are ignored.
      if (!_Fixed)
        if (@fixed)
          _Fixed = @fixed;
    }

    internal void SetFormat(DataSetProperties dataSet, string format)
    {
      if (_Format == null && format != null)
        _Format = format;
    }

    internal void SetItalic(DataSetProperties dataSet, bool? italic)
    {
      if (_Italic == null && italic != null)
        _Italic = italic;
    }

    internal void SetLink(DataSetProperties dataSet, ScriptClosure link)
    {
      // Write-once per data set: the first non-null link for each data set is kept.
      if (!_Link.ContainsKey(dataSet) && link != null)
        _Link[dataSet] = link;
    }

    internal void SetNumberFormat(DataSetProperties dataSet, string format)
    {
      if (_NumberFormat == null && format != null)
        _NumberFormat = format;
    }

    internal void SetOrder(DataSetProperties dataSet, int? order)
    {
      if (_Order == null && order != null)
        _Order = order;
    }

    internal void SetRunningBalance(DataSetProperties dataSet, bool runningBalance)
    {
      if (!_RunningBalance)
        if (runningBalance)
          _RunningBalance = runningBalance;
    }

    internal void SetSort(DataSetProperties dataSet, bool? sort)
    {
      if (_Sort == null && sort != null)
        _Sort = sort;
    }

    internal void SetSortDescending(DataSetProperties dataSet, bool? sortDescending)
    {
      if (_SortDescending == null && sortDescending != null)
        _SortDescending = sortDescending;
    }

    internal void SetSortOrder(DataSetProperties dataSet, double? sortOrder)
    {
      if (_SortOrder == null && sortOrder != null)
        _SortOrder = sortOrder;
    }

    internal void SetSourceName(DataSetProperties dataSet, string sourceName)
    {
      if (!_SourceName.ContainsKey(dataSet) && sourceName != null)
        _SourceName[dataSet] = sourceName;
    }

    internal void SetTooltip(DataSetProperties dataSet, string tooltip)
    {
      if (_Tooltip == null && tooltip != null)
        _Tooltip = tooltip;
    }

    internal void SetTitle(DataSetProperties dataSet, TitleProperties title)
    {
      // A null title is ignored. Title properties are themselves write-once, so a second call only
      // fills parts still null and the first values win.
      if (title != null)
      {
        if (_Title == null)
          _Title = new Title();
        _Title.Alignment = title.Alignment;
        _Title.AutoAlignment = title.AutoAlignment;
        _Title.Bold = title.Bold;
        _Title.Color = title.Color;
        _Title.Italic = title.Italic;
        _Title.Link = title.Link;
        _Title.Tooltip = title.Tooltip;
        _Title.Text = title.Text;
        _Title.AutoText = title.AutoText;
      }
    }

    internal void SetTotal(DataSetProperties dataSet, TotalProperties total)
    {
      if (total != null)
      {
        // As with SetTitle, repeated calls only fill the total's color or link if it is still
        // null.
        if (_Total == null)
          _Total = new Total();
        _Total.Color = total.Color;
        _Total.Link = total.Link;
      }
    }

    internal void SetValue(DataSetProperties dataSet, ScriptClosure value)
    {
      if (!_Value.ContainsKey(dataSet) && value != null)
        _Value[dataSet] = value;
    }

    internal void SetValues(DataSetProperties dataSet, ReportValues values)
    {
      if (!_Values.ContainsKey(dataSet) && values != null)
        _Values[dataSet] = values;
    }

    internal void SetWidth(DataSetProperties dataSet, decimal width)
    {
      // The first nonzero width wins, including a negative one, which GetWidth then treats as
      // unset.
      if (_Width == 0 && width != 0)
        _Width = width;
    }

    public void WriteTrace(XmlTextWriter xml, string name)
    {
      xml.WriteStartElement(name);
      _Name.WriteTrace(xml, "Name");
      _Index.WriteTrace(xml, "Index");
      _Alignment.WriteTrace(xml, "Alignment");
      _Bold.WriteTrace(xml, "Bold");
      _Chart.WriteTrace(xml, "Chart");
      _Color.WriteTrace(xml, "Color");
      _DataType.WriteTrace(xml, "Type");
      _DefaultOrder.WriteTrace(xml, "DefaultOrder");
      _Defer.WriteTrace(xml, "Defer");
      _DefinitionOrder.WriteTrace(xml, "DefinitionOrder");
      _DecimalPlaces.WriteTrace(xml, "DecimalPlaces");
      _Display.WriteTrace(xml, "Display");
      _ExcelFormat.WriteTrace(xml, "ExcelFormat");
      _Fixed.WriteTrace(xml, "Fixed");
      _Format.WriteTrace(xml, "Format");
      _Italic.WriteTrace(xml, "Italic");
      _NumberFormat.WriteTrace(xml, "NumberFormat");
      _Order.WriteTrace(xml, "Order");
      _RunningBalance.WriteTrace(xml, "RunningBalance");
      _Sort.WriteTrace(xml, "Sort");
      _SortDescending.WriteTrace(xml, "SortDescending");
      _SortOrder.WriteTrace(xml, "SortOrder");
      _Tooltip.WriteTrace(xml, "Tooltip");
      _Width.WriteTrace(xml, "Width");
      _DataSet.WriteTrace(xml, "DataSet");
      _AggregateValue.WriteTrace(xml, "AggregateValue");
      // Collects the distinct data sets that have a buffer index, link, source name or value
      // entry, so each gets one Dataset element.
      List<DataSetProperties> dataSets = new List<DataSetProperties>();
      foreach (DataSetProperties dataSet in _DataBufferColumnIndex.Keys)
        if (!dataSets.Contains(dataSet))
          dataSets.Add(dataSet);
      foreach (DataSetProperties dataSet in _Link.Keys)
        if (!dataSets.Contains(dataSet))
          dataSets.Add(dataSet);
      foreach (DataSetProperties dataSet in _SourceName.Keys)
        if (!dataSets.Contains(dataSet))
          dataSets.Add(dataSet);
      foreach (DataSetProperties dataSet in _Value.Keys)
        if (!dataSets.Contains(dataSet))
          dataSets.Add(dataSet);
      // Sorts by Id parsed as an integer, with a null Id counting as -1. Convert.ToInt32 throws
      // FormatException for a non-numeric Id.
      dataSets.Sort(delegate(DataSetProperties a, DataSetProperties b)
      {
        if (a.Id == b.Id)
          return 0;
        return Convert.ToInt32(a.Id ?? "-1") >= Convert.ToInt32(b.Id ?? "-1") ? 1 : -1;
      });
      foreach (DataSetProperties dataSet in dataSets)
      {
        xml.WriteStartElement("Dataset");
        // A null Id is written as (None).
        xml.WriteAttributeString("Id", dataSet.Id ?? "(None)");
        if (_Link.ContainsKey(dataSet))
          _Link[dataSet].WriteTrace(xml, "Link");
        if (_SourceName.ContainsKey(dataSet))
          _SourceName[dataSet].WriteTrace(xml, "SourceName");
        if (_DataBufferColumnIndex.ContainsKey(dataSet))
          _DataBufferColumnIndex[dataSet].WriteTrace(xml, "SourceIndex");
        if (_Value.ContainsKey(dataSet))
          _Value[dataSet].WriteTrace(xml, "Value");
        if (_Values.ContainsKey(dataSet))
          _Values[dataSet].WriteTrace(xml, "Values");
        xml.WriteEndElement();
      }
      if (_Title != null)
        _Title.WriteTrace(xml, "Title");
      if (_Total != null)
        _Total.WriteTrace(xml, "Total");
      xml.WriteEndElement();
    }

    /// <summary>
    /// Exposes the live dictionary, so changes made through it bypass SetValue's first-wins check
    /// and also affect GetValue.
    /// </summary>
    public Dictionary<DataSetProperties, ScriptClosure> Value
    {
      get { return _Value; }
    }

    public Dictionary<DataSetProperties, ReportValues> Values
    {
      get { return _Values; }
    }

    /// <summary>
    /// Every settable property keeps the first non-null value assigned; later assignments,
    /// including null, are ignored.
    /// </summary>
    public class Title : ICloneable, ITraceable
    {
      string _Alignment;
      bool? _Bold;
      string _Color;
      bool? _Italic;
      string _Link;
      string _Text;
      string _Tooltip;
      bool? _AutoText;
      bool? _AutoAlignment;

      internal Title()
      {
      }

      public string Alignment
      {
        get { return _Alignment; }
        set
        {
          if (_Alignment == null && value != null)
            _Alignment = value;
        }
      }

      public bool? AutoAlignment
      {
        get { return _AutoAlignment; }
        set
        {
          if (_AutoAlignment == null && value != null)
            _AutoAlignment = value;
        }
      }

      public bool? AutoText
      {
        get { return _AutoText; }
        set
        {
          if (_AutoText == null && value != null)
            _AutoText = value;
        }
      }
      public bool? Bold
      {
        get { return _Bold; }
        set
        {
          if (_Bold == null && value != null)
            _Bold = value;
        }
      }

      public object Clone()
      {
        // Sets the backing fields directly, so the copy has exactly the source's values, including
        // nulls, without going through the write-once setters.
        return new ReportColumn.Title
        {
          _Alignment = _Alignment,
          _AutoAlignment = _AutoAlignment,
          _AutoText = _AutoText,
          _Bold = _Bold,
          _Color = _Color,
          _Italic = _Italic,
          _Link = _Link,
          _Tooltip = _Tooltip,
          _Text = _Text
        };
      }

      public string Color
      {
        get { return _Color; }
        set
        {
          if (_Color == null && value != null)
            _Color = value;
        }
      }

      public bool? Italic
      {
        get { return _Italic; }
        set
        {
          if (_Italic == null && value != null)
            _Italic = value;
        }
      }

      public string Link
      {
        get { return _Link; }
        set
        {
          if (_Link == null && value != null)
            _Link = value;
        }
      }

      public string Text
      {
        get { return _Text; }
        set
        {
          if (_Text == null && value != null)
            _Text = value;
        }
      }

      public string Tooltip
      {
        get { return _Tooltip; }
        set
        {
          if (_Tooltip == null && value != null)
            _Tooltip = value;
        }
      }

      public void WriteTrace(XmlTextWriter xml, string name)
      {
        xml.WriteStartElement(name);
        _Alignment.WriteTrace(xml, "Alignment");
        _Bold.WriteTrace(xml, "Bold");
        _Color.WriteTrace(xml, "Color");
        _Italic.WriteTrace(xml, "Italic");
        _Link.WriteTrace(xml, "Link");
        _Text.WriteTrace(xml, "Text");
        _Tooltip.WriteTrace(xml, "Tooltip");
        _AutoText.WriteTrace(xml, "AutoText");
        _AutoAlignment.WriteTrace(xml, "AutoAlignment");
        xml.WriteEndElement();
      }
    }

    /// <summary>
    /// Holds the total row's color and link closures, each write-once in the same way as the Title
    /// properties.
    /// </summary>
    public class Total : ICloneable, ITraceable
    {
      ScriptClosure _Color;
      ScriptClosure _Link;

      internal Total()
      {
      }

      public object Clone()
      {
        // Copies the two closure references, so the clone and the original refer to the same
        // closure objects.
        return new ReportColumn.Total
        {
          _Color = _Color,
          _Link = _Link
        };
      }

      public ScriptClosure Color
      {
        get { return _Color; }
        set
        {
          if (_Color == null && value != null)
            _Color = value;
        }
      }

      public ScriptClosure Link
      {
        get { return _Link; }
        set
        {
          if (_Link == null && value != null)
            _Link = value;
        }
      }

      public void WriteTrace(XmlTextWriter xml, string name)
      {
        xml.WriteStartElement(name);
        // Null closures are passed to the WriteTrace extension like the other fields.
        _Color.WriteTrace(xml, "Color");
        _Link.WriteTrace(xml, "Link");
        xml.WriteEndElement();
      }
    }
  }
}
