/*
 * Resolves a geographic point for every row of a data cursor by building one lookup URL per row
 * from a script closure and reading longitude and latitude from each returned result set. Geocode
 * must run before GetPoint: it keeps the cursor and fills a point array indexed by row, which
 * GetPoint later reads through the cursor's current row number. Rows whose lookup yields no row,
 * lacks either coordinate column or holds a null coordinate are stored as Double.MinValue for both
 * coordinates.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Select;
using Dralenex.Compose.Map.DataSet;

namespace Dralenex.Compose
{
   public class Geocoder
   {
      private ITemplateContext _Context;
      private String _Name;
      /// <summary>
      /// Script that turns the current cursor row into a lookup URL; prepared against the cursor's
      /// column names inside Geocode.
      /// </summary>
      private ScriptClosure _Url;

      private DataCursor _Cursor;
      private Point[] _Points;

      internal Geocoder( ITemplateContext context, GeocodeProperties geocode )
      {
         _Context = context;
         _Name = geocode.Name;
         _Url = geocode.Url;
      }

      public struct Point
      {
         public double Longitude;
         public double Latitude;
      }

      public void GetPoint( ref double longitude, ref double latitude )
      {
         // Reads the point for whatever row the stored cursor is on now, so it depends on Geocode
         // having set _Cursor and _Points and on the caller positioning that same cursor.
         Point point = _Points[_Cursor.RowNumber];

         longitude = point.Longitude;
         latitude = point.Latitude;
      }

      public void Geocode( DataCursor cursor )
      {
         _Cursor = cursor;

         List<String> names = new List<String>();
         foreach( IDataBufferColumn column in cursor.Columns )
         {
            names.Add( column.Name );
         }

         // The closure is compiled against this cursor's column names as a string-valued script,
         // so it can only reference columns of the data set being geocoded.
         _Url.Prepare( names, ScriptType.String );

         List<String> urls = new List<String>();

         // Rewinds before the walk so that one URL is produced per row, starting from the first,
         // whatever position the cursor was left in.
         cursor.Reset();

         while( cursor.MoveNext() )
         {
            urls.Add( _Url._Execute<String>( cursor ) );
         }

         // Points are filled in the order results come back, so slot n holds the answer for the
         // nth URL, which matches row number n only when one result is returned per URL in order.
         _Points = new Point[cursor.RowCount];

         int row = 0;
         foreach( SelectProperties results in TemplateInterpreter.ExecuteUrls<SelectProperties>( urls, _Context, true ) )
         {
            // Only the first row of each result is used; extra rows in a lookup response are
            // ignored.
            DataCursor parent = new DataCursor( results.Results, results.ResultsIndex );

            if( parent.MoveNext() )
            {
               // Columns are found by their Map.Longitude and Map.Latitude tags, not by column
               // name.
               IDataBufferColumn longitude = parent.Columns[(Tag)"Map.Longitude"];
               IDataBufferColumn latitude = parent.Columns[(Tag)"Map.Latitude"];

               if( longitude != null && latitude != null )
               {
                  if( parent[longitude] != null && parent[latitude] != null )
                  {
                     _Points[row].Longitude = Convert.ToDouble( parent[longitude] );
                     _Points[row].Latitude = Convert.ToDouble( parent[latitude] );
                  }
                  else
                  {
                     // Double.MinValue in both coordinates is the value written for a lookup that
                     // gives no usable point.
                     _Points[row].Longitude = Double.MinValue;
                     _Points[row].Latitude = Double.MinValue;
                  }
               }
               else
               {
                  _Points[row].Longitude = Double.MinValue;
                  _Points[row].Latitude = Double.MinValue;
               }
            }
            else
            {
               _Points[row].Longitude = Double.MinValue;
               _Points[row].Latitude = Double.MinValue;
            }

            row++;
         }
      }
   }
}
