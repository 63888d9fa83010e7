/*
 * Builds the text fragments for chart requests: JavaScript object literals for Highcharts series
 * and Google DataTable data, and comma- or pipe-joined parameter values for Google Image Chart
 * URLs. Every string that goes into a quoted JavaScript literal passes through
 * __EncodeJavaScriptString. The Google Image Chart helpers work together.
 * __ScaleGoogleImageChartSeries sets a shared Scale on every series. The min/max combiner can then
 * read scaled or unscaled extremes. The label builder thins and wraps axis labels and appends to
 * the caller's chxt axis list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Dralenex;
using Dralenex.System;

namespace Dralenex.Compose.RS
{
    partial class TableWriter
    {
        public static partial class Cht
        {
            /// <summary>
            /// Produces one Highcharts series object of the form {name: '...', data: [[x, y],
            /// ...]}, where the X value is written according to xDataType.
            /// </summary>
            private static string __BuildHighChartsSeriesData(
                Series series,
                DataType xDataType
            )
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("{");
                sb.Append("name: '" + __EncodeJavaScriptString(series.Title) + "', ");
                sb.Append("data: [");

                // Counts emitted points rather than loop passes, so the comma separator stays
                // correct when null values are skipped.
                int chartIndex = 0;

                foreach (KeyValuePair<ScriptValue, Nullable<decimal>> axisSeriesPair in series.Values)
                {
                    // Points whose value is null are left out of the data array entirely.
                    if (axisSeriesPair.Value != null)
                    {
                        if (chartIndex > 0)
                        {
                            sb.Append(", ");
                        }

                        sb.Append("[");
                        if (xDataType == DataType.Number)
                        {
                            // Numeric keys are written unquoted as their string form.
                            sb.Append(axisSeriesPair.Key.AsString());
                        }
                        else if (xDataType == DataType.Date)
                        {
                            DateTime utcDate = axisSeriesPair.Key.AsDateTime().Value;
                            // JavaScript months are zero-based, so March is written as 2. Only
                            // year, month and day are kept, and any time of day is dropped.
                            sb.Append("new Date(" + utcDate.Year.ToString() + ", " + (utcDate.Month - 1).ToString() + " , " + utcDate.Day.ToString() + ")");
                        }
                        else
                        {
                            sb.Append("'" + __EncodeJavaScriptString(axisSeriesPair.Key.AsString()) + "'");
                        }
                        sb.Append(", ");
                        // The invariant culture keeps a period as the decimal separator, so 1.5
                        // never becomes "1,5" and breaks the array syntax.
                        sb.Append(axisSeriesPair.Value.Value.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
                        sb.Append("]");

                        chartIndex++;
                    }
                }

                sb.Append("]");
                sb.Append("}");

                return sb.ToString();
            }

            /// <summary>
            /// Produces a Google DataTable literal: one column for the X axis and one number column
            /// per series, then one row per label holding the label cell followed by each series'
            /// value for that label.
            /// </summary>
            private static string __BuildGoogleDataTableJson(
                string xLabel,
                ScriptType xType,
                ScriptValue[] labels,
                List<Series> series)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("{");

                // cols

                sb.Append("cols: [");

                // The X column type is the ScriptType name lowercased, for example Date gives
                // 'date'.
                sb.Append("{label: '" + __EncodeJavaScriptString(xLabel) + "', type: '" + xType.ToString().ToLower() + "'}");

                for (int j = 0; j < series.Count; j++)
                {
                    sb.Append(", ");
                    sb.Append("{label: '" + __EncodeJavaScriptString(series[j].Title) + "', type: 'number'}");
                }

                sb.Append("], ");

                // rows

                sb.Append("rows: [");

                for (int i = 0; i < labels.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append("{");
                    sb.Append("c: [");

                    if (!labels[i].IsNull)
                    {
                        if (xType == ScriptType.Date)
                        {
                            DateTime utcDate = labels[i].AsDateTime().Value;
                            // The v part is a JavaScript Date with a zero-based month, and f is
                            // the display text in the current culture's short date pattern.
                            sb.Append("{v: new Date(" + utcDate.Year + ", " + (utcDate.Month - 1) + ", " + utcDate.Day + "), f: '" + utcDate.ToString("d") + "'}");
                        }
                        else if (xType == ScriptType.Number)
                        {
                            sb.Append("{v: " + labels[i].AsString() + "}");
                        }
                        else
                        {
                            sb.Append("{v: '" + __EncodeJavaScriptString(labels[i].AsString()) + "'}");
                        }
                    }
                    else
                    {
                        sb.Append("{v: null}");
                    }

                    // Every row gets exactly one cell per series, with {v: null} where the series
                    // has no value for the label, so rows stay aligned with the cols list.
                    for (int j = 0; j < series.Count; j++)
                    {
                        Nullable<decimal> value = series[j][labels[i]];
                        sb.Append(", ");
                        if (value != null)
                        {
                            sb.Append("{v: " + value.Value.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + "}");
                        }
                        else
                        {
                            sb.Append("{v: null}");
                        }
                    }

                    sb.Append("]");
                    sb.Append("}");
                }

                sb.Append("]");

                sb.Append("}");

                return sb.ToString();
            }

            /// <summary>
            /// Sets the Google Image Chart axis parameters. chxt gets the label axis, a second
            /// wrapped label row if needed and an optional title axis appended. chxl gets the label
            /// text per axis index. chxp centres the title when there is one.
            /// </summary>
            private static void __BuildGoogleImageChartLabelParameters(ScriptValue[] labels, string xLabel, ref string chxt, out string chxl, out string chxp)
            {
                #region Reduce Label Count

                // labelPad blank slots go before the first label, and labelSkip is the step
                // between printed labels.
                int labelPad = 0;
                int labelSkip = 1;

                // Google Image Chart API URI max length is 2048. Formula empirically determined for this max length.

                if (labels.Length >= 8)
                {
                    if (labels.Length == 9)
                    {
                        labelSkip = 2;
                    }
                    else if (labels.Length == 10)
                    {
                        labelPad = 1;
                        labelSkip = 2;
                    }
                    else
                    {
                        int length = labels.Length;
                        while (true)
                        {
                            // Shortens the length one label at a time, counting each removal as
                            // padding, until it fits one of the 7-, 6- or 5-step patterns. For
                            // example, 20 labels fail every test, but at 19 (pad 1) the test
                            // (19-7)%6==0 passes, so labelSkip is 3. For 8 labels the first test
                            // passes at once with labelSkip 1.
                            if ((length - 8) % 7 == 0)
                            {
                                labelSkip = (length - 8) / 7 + 1;
                                break;
                            }
                            else if ((length - 7) % 6 == 0)
                            {
                                labelSkip = (length - 7) / 6 + 1;
                                break;
                            }
                            else if ((length - 6) % 5 == 0)
                            {
                                labelSkip = (length - 6) / 5 + 1;
                                break;
                            }
                            else
                            {
                                length -= 1;
                                labelPad += 1;
                            }
                        }
                    }
                }

                #endregion

                #region Create Labels

                List<String> firstRow = new List<string>();
                List<String> secondRow = null;

                // Pad

                for (int i = 0; i < labelPad; i++)
                {
                    firstRow.Add("");
                }

                // First and Inner Labels

                for (int i = labelPad; i < labels.Length; i += labelSkip)
                {
                    firstRow.Add(labels[i].AsString());

                    // Blank slots are added only between printed labels, not after the last one.
                    // This keeps the row the same length as labels whenever the pattern steps land
                    // on the final label.
                    if (i < labels.Length - 1)
                    {
                        // Skipped Labels

                        for (int j = 0; j < labelSkip - 1; j++)
                        {
                            firstRow.Add("");
                        }
                    }
                }

                #endregion

                #region Wrap Tick Labels

                int firstRowLength = 0;
                foreach (String firstRowLabel in firstRow)
                {
                    firstRowLength += firstRowLabel.Length;
                }

                // Wrapping applies only when the caller's axis list is exactly "y" and the labels'
                // total length is over 56 characters.
                if (chxt == "y" && firstRowLength > 56)
                {
                    secondRow = new List<string>(firstRow);
                    // s flips sign at each non-empty label, so labels alternate rows: the first
                    // stays on the first row and is blanked in the second, the next moves to the
                    // second row, and so on.
                    int s = -1;

                    for (int i = 0; i < firstRow.Count; i++)
                    {
                        if (firstRow[i] != "")
                        {
                            if (s > 0)
                            {
                                firstRow[i] = "";
                            }
                            else
                            {
                                secondRow[i] = "";
                            }
                            s = -s;
                        }
                    }
                }

                #endregion

                // The label axis is the opposite of the caller's axis, and a wrapped second row
                // repeats that axis. So "y" becomes "y,x" or "y,x,x".
                chxt +=
                    "," + (chxt == "y" ? "x" : "y") +
                    (secondRow != null ? "," + (chxt == "y" ? "x" : "y") : "");

                // Axis index 1 is the first label row and index 2 the wrapped row, which is why
                // the title axis below takes index 2 or 3.
                chxl =
                    "1:|" + String.Join("|", firstRow) +
                    (secondRow != null ? "|2:|" + String.Join("|", secondRow) : "");

                if (!String.IsNullOrWhiteSpace(xLabel))
                {
                    chxt += ",x";
                    chxl +=
                        "|" + (secondRow == null ? "2" : "3") + ":|" + xLabel;

                    // A position of 50 puts the title label at the middle of its axis.
                    chxp = (secondRow == null ? "2" : "3") + ",50";
                }
                else
                {
                    chxp = null;
                }
            }

            private static string __CombineGoogleImageChartSeriesTitles(List<Series> series, string delimiter)
            {
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < series.Count; i++)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(delimiter);
                    }
                    sb.Append(series[i].Title);
                }

                return sb.ToString();
            }

            /// <summary>
            /// The series' encoded value strings are joined in series order, and GetValues receives
            /// the same label sequence for every series so the positions line up.
            /// </summary>
            private static string __CombineGoogleImageChartSeriesValues(List<Series> series, IEnumerable<ScriptValue> labels, string delimiter)
            {
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < series.Count; i++)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(delimiter);
                    }
                    sb.Append(series[i].GetValues(labels));
                }

                return sb.ToString();
            }

            /// <summary>
            /// With function 1 this returns the overall "min,max" across all series. With function
            /// 2 it returns "0,sum", where sum adds only the positive maxima; for example, maxima
            /// 5, -2 and 7 give "0,12". Any other function gives "0,0". Both numbers are rounded to
            /// whole values.
            /// </summary>
            private static string __CombineGoogleImageChartSeriesMinMaxValues(List<Series> series, int function, bool scaled)
            {
                decimal min = 0, max = 0;

                switch (function)
                {
                    case 1: // MIN/MAX
                        min = decimal.MaxValue;
                        max = decimal.MinValue;
                        break;
                }

                for (int i = 0; i < series.Count; i++)
                {
                    // The scaled flag chooses between the values after
                    // __ScaleGoogleImageChartSeries has set Scale and the raw values.
                    decimal seriesMin = scaled ? series[i].MinValue : series[i].UnscaledMinValue;
                    decimal seriesMax = scaled ? series[i].MaxValue : series[i].UnscaledMaxValue;

                    switch (function)
                    {
                        case 1: // MIN/MAX
                            if (seriesMin < min)
                            {
                                min = seriesMin;
                            }
                            if (seriesMax > max)
                            {
                                max = seriesMax;
                            }
                            break;

                        case 2: // SUM
                            if (seriesMax > 0)
                            {
                                max += seriesMax;
                            }
                            break;
                    }
                }

                return min.ToString("0") + "," + max.ToString("0");
            }

            private static string __CombineHighChartsXAxisCategories(ScriptValue[] labels)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("[");

                for (int i = 0; i < labels.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append("'" + __EncodeJavaScriptString(labels[i].AsString()) + "'");
                }

                sb.Append("]");

                return sb.ToString();
            }

            private static string __EncodeJavaScriptString(string value)
            {
                if (value == null)
                {
                    return "";
                }

                StringBuilder sb = new StringBuilder(value.Length);

                foreach (char c in value)
                {
                    if (c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&' || c < ' ' || c == '\u2028' || c == '\u2029')
                    {
                        sb.Append("\\u" + ((int)c).ToString("x4"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }

                return sb.ToString();
            }

            /// <summary>
            /// A parameter that is present in the query string is returned as given, even when
            /// empty. The default is used only when the key is absent, and the key match in AllKeys
            /// is exact.
            /// </summary>
            private static string __GoogleImageChartPassThruParameter(ITemplateContext context, string name, string defaultValue)
            {
                if (Array.IndexOf(context.HttpContext.Request.QueryString.AllKeys, name) != -1)
                {
                    return context.HttpContext.Request.QueryString[name];
                }
                else
                {
                    return defaultValue;
                }
            }

            /// <summary>
            /// Finds the lowest minimum and highest maximum over all series and gives every series
            /// the same scale, so values spread over 1000 units. For example, min 0 and max 250
            /// give a scale of 4. A zero range falls back to a scale of 1 to avoid dividing by
            /// zero.
            /// </summary>
            private static void __ScaleGoogleImageChartSeries(List<Series> series)
            {
                decimal min = decimal.MaxValue;
                decimal max = decimal.MinValue;

                for (int i = 0; i < series.Count; i++)
                {
                    if (series[i].MinValue < min)
                    {
                        min = series[i].MinValue;
                    }

                    if (series[i].MaxValue > max)
                    {
                        max = series[i].MaxValue;
                    }
                }

                decimal range = max - min;
                decimal scale = range != 0 ? 1000 / range : 1;

                for (int i = 0; i < series.Count; i++)
                {
                    series[i].Scale = scale;
                }
            }
        }
    }
}
