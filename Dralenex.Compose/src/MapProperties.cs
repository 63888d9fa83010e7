/*
 * Builds and queries a Compose/Map element. The interpreter executes the data set, criteria and
 * version children, clamps the tile size and stores a private MapContext with one entry per data
 * set. QueryData, called afterwards, runs every data set's URL, stores the results, prepares each
 * data set's scripts against its result columns, geocodes where configured and produces one
 * MapLayer per data set, mirroring the first layer into the Cursor, Geocoder and Value fields.
 * Both steps take the same lock on the context.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Select;
using Dralenex.Compose.Map.DataSet;
using PostSharp.Aspects;

namespace Dralenex.Compose
{
   /// <summary>
   /// Shared base for composed elements such as maps and lists; it adds nothing of its own.
   /// </summary>
   public class ComposeElementProperties : TemplateProperties
   {
   }

   [TemplateChildren( typeof( Dralenex.Compose.Map.IIteratedDataSetProperties ), typeof( Dralenex.Compose.Map.CriteriaProperties ), typeof( Dralenex.Compose.Map.VersionProperties ) )]
   [Template( "Compose/Map" )]
   public class MapProperties : ComposeElementProperties
   {
      [OptionalTemplateAttribute]
      public String Title;

      [OptionalTemplateAttribute]
      public int TileSize;

      [OptionalTemplateAttribute]
      public int? MarkerThreshold;

      [OptionalTemplateAttribute]
      public Boolean? Header;

      [OptionalTemplateAttribute]
      public Boolean? Footer;

      [OptionalTemplateAttribute]
      public Decimal? Latitude;

      [OptionalTemplateAttribute]
      public Decimal? Longitude;

      [OptionalTemplateAttribute]
      public int? Zoom;

      public List<Map.DataSetProperties> DataSets;
      public Map.CriteriaProperties Criteria;
      public Map.VersionProperties Version;

      public List<MapLayer> Layers;
      public DataCursor Cursor; // Layers[0].Cursor
      public Geocoder Geocoder; // Layers[0].Geocoder
      public ScriptClosure Value; // Layers[0].Value

      /// <summary>
      /// Grows by the row count of every data set each time QueryData runs; it is never reset here.
      /// </summary>
      public int RowsProcessed;
      public TimeSpan ElapsedTime;

      /// <summary>
      /// Guards _Context so the interpreter's setup and QueryData do not interleave.
      /// </summary>
      private Object _ContextLock = new Object();

      [DralenexException]
      public void QueryData()
      {
         lock( _ContextLock )
         {
            // Until the interpreter has built the context, QueryData does nothing.
            if( _Context != null )
            {
               _Context.ProcessStart = DateTime.Now;

               List<String> urls = new List<String>();
               // Data was sized from DataSets.Count, so index i names the same data set in both
               // lists.
               for( int i = 0; i < _Context.Data.Length; i++ )
               {
                  urls.Add( DataSets[i].Url.PrepareAndExecute<String>() );
               }

               // Results are read back by position, so result i is taken to belong to URL i.
               List<SelectProperties> results = new List<SelectProperties>( TemplateInterpreter.ExecuteUrls<SelectProperties>( urls, _Context.TemplateContext, true ) );
               for( int i = 0; i < _Context.Data.Length; i++ )
               {
                  _Context.Data[i].Results = results[i].Results;
                  _Context.Data[i].ResultsIndex = results[i].ResultsIndex;
               }

               Layers = new List<MapLayer>();
               for( int i = 0; i < _Context.Data.Length; i++ )
               {
                  DataCursor cursor = new DataCursor( _Context.Data[i].Results, _Context.Data[i].ResultsIndex );

                  List<String> names = new List<String>();
                  foreach( IDataBufferColumn column in cursor.Columns )
                  {
                     names.Add( column.Name );
                  }

                  ScriptClosure value = _Context.Data[i].DataSet.Value;
                  // Each script is compiled for the type its use needs: Value as a number,
                  // descriptions and drill-down values as strings, Highlight as a boolean.
                  if( value != null ) value.Prepare( names, ScriptType.Number );

                  ScriptClosure itemDescription = _Context.Data[i].DataSet.ItemDescription;
                  if( itemDescription != null ) itemDescription.Prepare( names, ScriptType.String );

                  ScriptClosure drillDownParameterValue = _Context.Data[i].DataSet.DrillDownParameterValue;
                  if( drillDownParameterValue != null ) drillDownParameterValue.Prepare( names, ScriptType.String );

                  ScriptClosure highlight = _Context.Data[i].DataSet.Highlight;
                  if( highlight != null ) highlight.Prepare( names, ScriptType.Boolean );

                  Geocoder geocoder = null;
                  if( _Context.Data[i].Geocoder != null )
                  {
                     geocoder = _Context.Data[i].Geocoder;
                     // Geocoding walks the cursor and resets it, so it runs after the scripts are
                     // prepared and before the cursor is stored in the layer.
                     geocoder.Geocode( cursor );
                  }

                  MapLayer layer = new MapLayer();
                  layer.Cursor = cursor;
                  layer.Geocoder = geocoder;
                  layer.Value = value;
                  layer.ValueFormat = _Context.Data[i].DataSet.ValueFormat;
                  layer.ValueLabel = _Context.Data[i].DataSet.ValueLabel;
                  layer.ItemLabel = _Context.Data[i].DataSet.ItemLabel;
                  layer.ItemDescription = itemDescription;
                  layer.DrillDownLink = _Context.Data[i].DataSet.DrillDownLink;
                  layer.ItemDrillDownLink = _Context.Data[i].DataSet.ItemDrillDownLink;
                  layer.DrillDownParameterName = _Context.Data[i].DataSet.DrillDownParameterName;
                  layer.DrillDownParameterValue = drillDownParameterValue;
                  layer.Highlight = highlight;
                  Layers.Add( layer );

                  // The first data set also fills the single-layer fields, which stay null when
                  // there are no data sets.
                  if( i == 0 )
                  {
                     Cursor = cursor;
                     Geocoder = geocoder;
                     Value = value;
                  }

                  RowsProcessed += results[i].Results.RowCount;
               }

               // Measures from the ProcessStart set at the top of this query to the end of layer
               // building.
               ElapsedTime = DateTime.Now.Subtract( _Context.ProcessStart );
            }
         }
      }
      /// <summary>
      /// Per-map state shared between the interpreter and QueryData: the interpreter and template
      /// context used for the queries and one DataContext per data set.
      /// </summary>
      private class MapContext
      {
         public TemplateInterpreter TemplateInterpreter;
         public ITemplateContext TemplateContext;
         public DataContext[] Data;
         public DateTime ProcessStart;

         /// <summary>
         /// Pairs a data set with its optional geocoder and, once QueryData runs, its query results
         /// and index.
         /// </summary>
         public class DataContext
         {
            public Map.DataSetProperties DataSet;
            public Geocoder Geocoder;
            public IDataBuffer Results;
            public DataIndex ResultsIndex;
         }
      }
      private MapContext _Context;

      public sealed class Interpreter : TemplateInterpreter<MapProperties>
      {
         public override MapProperties Execute( Template template, MapProperties map, ITemplateContext context )
         {
            // Tile size is clamped to 0 through 2, so 5 becomes 2 and -1 becomes 0.
            if( map.TileSize < 0 ) map.TileSize = 0;
            if( map.TileSize > 2 ) map.TileSize = 2;

            // Every iterated data set child is converted to DataSetProperties, so the data set
            // order here sets the layer order later.
            map.DataSets = new List<Map.DataSetProperties>( ExecuteChildren( typeof( Map.IIteratedDataSetProperties ), template, context ).ConvertAll<Map.DataSetProperties>() );
            map.Criteria = ExecuteChild<Map.CriteriaProperties>( template, context );
            map.Version = ExecuteChild<Map.VersionProperties>( template, context );

            lock( map._ContextLock )
            {
               map._Context = new MapContext();

               map._Context.TemplateInterpreter = this;
               map._Context.TemplateContext = context;

               map._Context.Data = new MapContext.DataContext[map.DataSets.Count];
               for( int i = 0; i < map._Context.Data.Length; i++ )
               {
                  map._Context.Data[i] = new MapContext.DataContext() { DataSet = map.DataSets[i] };
                  // A geocoder is created only for data sets with a geocode child; the others keep
                  // a null Geocoder.
                  if( map.DataSets[i].Geocode != null ) map._Context.Data[i].Geocoder = new Geocoder( context, map.DataSets[i].Geocode );
               }
            }

            return map;
         }
      }
   }
}
