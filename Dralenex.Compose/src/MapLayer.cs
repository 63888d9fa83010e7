/*
 * Carries everything needed to draw one data set of a map: its result cursor, optional geocoder,
 * the prepared value, description, drill-down and highlight scripts, and the plain formatting and
 * link strings copied from the data set.
 */
using System;
using Dralenex.System;
using Dralenex.Compose.Map;
using Dralenex.Compose.Map.DataSet;

namespace Dralenex.Compose
{
   public class MapLayer
   {
      public DataCursor Cursor;
      /// <summary>
      /// Null when the data set has no geocode child.
      /// </summary>
      public Geocoder Geocoder;

      public ScriptClosure Value;
      public String ValueFormat;
      public String ValueLabel;

      public String ItemLabel;
      public ScriptClosure ItemDescription;
      public String DrillDownLink;
      public String ItemDrillDownLink;

      public String DrillDownParameterName;
      public ScriptClosure DrillDownParameterValue;

      public ScriptClosure Highlight;
   }
}
