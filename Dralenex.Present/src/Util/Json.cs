/*
 * Serializes a string-keyed dictionary to JSON-style text, recursing through nested dictionaries
 * and enumerables with the private __Encode overloads. Dates are written as JavaScript "new
 * Date(...)" expressions, so the output suits script evaluation rather than a strict JSON parser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using Dralenex.System;

namespace Dralenex.Present.Util
{
  public static class Json
  {
    /// <summary>
    /// Entries are written in the dictionary's enumeration order as "key: value", separated by ",
    /// ". An empty dictionary gives "{}".
    /// </summary>
    public static string ToJson(this Dictionary<string, object> data)
    {
      var jsonString = new StringBuilder();
      jsonString.Append("{");
      foreach (var d in data)
      {
        // A length above 1 means at least one entry already follows the opening brace, so a
        // separator is needed.
        if (jsonString.Length > 1)
        {
          jsonString.Append(", ");
        }
        jsonString.Append(__Encode(d.Key));
        jsonString.Append(": ");
        jsonString.Append(__Encode(d.Value));
      }
      jsonString.Append("}");
      return jsonString.ToString();
    }

    private static string __Encode(object o)
    {
      if (o == null)
      {
        return "null";
      }

      // The order of checks matters. String and Dictionary both implement IEnumerable, so they
      // must be matched before the generic array branch.
      if (o is string) 
      {
        return __Encode((string)o);
      }  

      // Only Decimal and Int32 are written as bare numbers, formatted with the invariant culture
      // so the decimal point is always ".". Other numeric types such as Int64 or Double reach the
      // ToString fallback and come out quoted.
      if (o is Decimal || o is Int32)
      {
        return Convert.ToString(o, CultureInfo.InvariantCulture);
      }

      if (o is DateTime)
      {
        // Gives milliseconds since the Unix epoch in UTC. A tick is 100 ns, so dividing the tick
        // difference by 10000 gives milliseconds; one second after the epoch yields "new
        // Date(1000)". ToUniversalTime treats values of unspecified kind as local time.
        return "new Date(" + (((DateTime)o).ToUniversalTime().Ticks - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks) / 10000 + ")";
      }

      if (o is Boolean)
      {
        return (Boolean)o ? "true" : "false";
      }

      if (o is Dictionary<string, object>) 
      {
        return ((Dictionary<string, object>)o).ToJson();
      }

      if (o is IEnumerable) 
      {
        return __Encode((IEnumerable)o);
      }

      return __Encode(o.ToString());
    }

    private static string __Encode(string s)
    {
      var jsonString = new StringBuilder();
      jsonString.Append('"');
      foreach (char c in s)
      {
        switch (c)
        {
          case '"': case '\\':
            jsonString.Append("\\" + c);
            break;
          case '\t':
            jsonString.Append("\\t");
            break;
          case '\r':
            jsonString.Append("\\r");
            break;
          case '\n':
            jsonString.Append("\\n");
            break;
          default:
            if (c >= ' ' && c < 128)
            {
              jsonString.Append(c);
            }
            else
            {
              jsonString.Append("\\u" + ((int)c).ToString("X4"));
            }
            break;
        }
      }

      jsonString.Append('"');
      return jsonString.ToString();
    }

    /// <summary>
    /// Writes the elements as a bracketed, comma-separated array, encoding each one recursively.
    /// </summary>
    private static string __Encode(IEnumerable o)
    {
      var jsonString = new StringBuilder();
      jsonString.Append('[');
      foreach (var element in o)
      {
        if (jsonString.Length > 1)
        {
          jsonString.Append(", ");
        }
        jsonString.Append(__Encode(element));
      }
      jsonString.Append(']');
      return jsonString.ToString();
    }
  }
}
