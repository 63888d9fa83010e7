/*
 * Provides shared option handling for inputs that choose among values. GetOptions builds a
 * DataCursor from the first source present: a URL run as a select template, the Options list with
 * optional OptionLabels, or child Option/Options templates. With none of these it returns null.
 * Column 0 holds the value and column 1, when present, holds the label. IsOptionSelected compares
 * the cursor's current row against Value, against the multi-select Values array, or against a
 * given value. Initialize sets Scalar to true when nothing has set it.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
  /// <exclude />
  public class OptionsInputProperties : InputProperties
  {
    /// <exclude />
    [OptionalTemplateAttribute]
    public string OptionsOrientation = "Horizontal";
    /// <exclude />
    [OptionalTemplateAttribute]
    public List<object> Options;
    /// <exclude />
    [OptionalTemplateAttribute]
    public List<string> OptionLabels;
    /// <exclude />
    [OptionalTemplateAttribute]
    public string OptionsUrl;
    /// <summary>
    /// When this is non-null, IsOptionSelected matches against these values instead of Value.
    /// </summary>
    public string[] Values;

    public override void Initialize(Template template, ITemplateContext context)
    {
      // The default is applied before base.Initialize so the base sees it, and it applies only
      // when Scalar is still unset.
      if (Scalar == null)
      {
        Scalar = true;
      }
      base.Initialize(template, context);
    }
    public string GetOptionLabel(DataCursor options)
    {
      string label;
      // Column 1 is used when present and non-null, otherwise column 0, otherwise ""; for example,
      // the row ("1", null) gives "1".
      if (options.Columns.Count > 1)
      {
        label = options[1] != null ? options[1].ToString() : options[0] != null ? options[0].ToString() : "";
      }
      else
      {
        label = options[0] != null ? options[0].ToString() : "";
      }
      return label;
    }
    /// <summary>
    /// Without a template only the URL and Options sources can produce options.
    /// </summary>
    public DataCursor GetOptions(TemplateInterpreter interpreter, ITemplateContext context)
    {
      return GetOptions(interpreter, null, context);
    }
    public DataCursor GetOptions(TemplateInterpreter interpreter, Template template, ITemplateContext context)
    {
      DataCursor options = null;
      if (OptionsUrl != null)
      {
        // OptionsUrl takes precedence even when Options is also set.
        Select.SelectProperties select = TemplateInterpreter.ExecuteUrl<Select.SelectProperties>(OptionsUrl, context);
        options = new DataCursor(select.Results, select.ResultsIndex);
      }
      else if (Options != null)
      {
        DataBuffer.Initializer initializer;
        var buffer = new DataBuffer(out initializer);
        // Without labels the buffer has a single "Value" column, which the label methods then fall
        // back to.
        if (OptionLabels == null)
        {
          initializer.BeginLoadData(new string[] { "Value" }, new Type[] { typeof(object) });
        }
        else
        {
          initializer.BeginLoadData(new string[] { "Value", "Label" }, new Type[] { typeof(object), typeof(string) });
        }
        for (int index = 0; index < Options.Count; index++)
        {
          object[] loadValues;
          if (OptionLabels == null)
          {
            loadValues = new object[] { Options[index] };
          }
          else
          {
            // OptionLabels is read at the same index, so it needs at least as many entries as
            // Options, or the list indexer throws.
            loadValues = new object[] { Options[index], OptionLabels[index] };
          }
          initializer.LoadData(loadValues);
        }
        initializer.EndLoadData();
        options = new DataCursor(buffer);
      }
      else if (template != null)
      {
        DataBuffer.Initializer initializer;
        var buffer = new DataBuffer(out initializer);
        initializer.BeginLoadData(new string[] { "Value", "Label" }, new Type[] { typeof(object), typeof(string) });
        IEnumerable<OptionElementProperties> properties = interpreter.ExecuteChildren<OptionElementProperties>(template, context);
        foreach (OptionElementProperties property in properties)
        {
          foreach (OptionProperties option in property.Options)
          {
            // An option without a Label uses its Value as the label.
            initializer.LoadData(new object[] { option.Value, option.Label ?? option.Value });
          }
        }
        initializer.EndLoadData();
        options = new DataCursor(buffer);
      }
      return options;
    }
    public bool IsOptionSelected(DataCursor options)
    {
      string optionValue = null;
      // A null in column 0 leaves optionValue null, which the predicate treats as blank.
      if (options[0] != null)
      {
        optionValue = options[0].ToString();
      }

      // Blank means null, empty or whitespace, and a blank value matches only a blank one; for
      // example, "" against null is true and " " against "A" is false. Other pairs use the
      // configured string comparer.
      Predicate<string> predicate = delegate (string s)
      {
        if (string.IsNullOrWhiteSpace(optionValue) || string.IsNullOrWhiteSpace(s))
        {
          return string.IsNullOrWhiteSpace(optionValue) && string.IsNullOrWhiteSpace(s);
        }
        else
        {
          return Dralenex.System.Configuration.StringComparer.Equals(optionValue, s);
        }
      };

      // Values overrides Value whenever it is set.
      if (Values != null)
      {
        // checking multi-select values
        return Array.FindIndex(Values, predicate) != -1;
      }
      else
      {
        return predicate(Value);
      }
    }
    /// <summary>
    /// This overload compares raw objects. Null matches only null. If either side is a string, the
    /// configured string comparer is used; otherwise Equals is used, so a boxed 5 (int) does not
    /// match 5L.
    /// </summary>
    public bool IsOptionSelected(DataCursor options, object selectedValue)
    {
      var o = options[0];
      if (o == null || selectedValue == null)
      {
        return o == null && selectedValue == null;
      }
      if (o is string || selectedValue is string)
      {
        return Dralenex.System.Configuration.StringComparer.Equals(o, selectedValue);
      }
      else
      {
        return o.Equals(selectedValue);
      }
    }
    /// <summary>
    /// Unlike GetOptionLabel, this uses column 1 whenever there are two columns, even if that cell
    /// is null, and then writes an empty label.
    /// </summary>
    public virtual void WriteOptionLabel(HtmlWriter html, DataCursor options, string id)
    {
      object label;
      if (options.Columns.Count > 1)
      {
        label = options[1];
      }
      else
      {
        label = options[0];
      }
      html.DivBeg("class=form-option-label");
      html.Label((HtmlInnerText)(label != null ? label.ToString() : ""), "class=form-option-label; for=?", id);
      html.DivEnd();
    }
  }
}
