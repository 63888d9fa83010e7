/*
 * Holds the settings of one map data set: the query URL script, drill-down links and parameter,
 * value, label, description and highlight scripts, plus an optional geocode child. MapProperties
 * later prepares these scripts against the query's columns and copies them into a MapLayer.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Dralenex.System;
using Dralenex.Compose.Map.DataSet;

namespace Dralenex.Compose.Map
{
   [TemplateChildren( typeof( Dralenex.Compose.Map.DataSet.GeocodeProperties ) )]
   [Template( "Compose.Map/DataSet", InterpreterType = typeof( DataTemplateInterpreter ) )]
   public class DataSetProperties : TemplateProperties, IIteratedDataSetProperties
   {
      [OptionalTemplateAttribute]
      public String Name;

      [OptionalTemplateAttribute]
      public ScriptClosure Url;

      [OptionalTemplateAttribute]
      public String DrillDownLink;

      [OptionalTemplateAttribute]
      public String ItemDrillDownLink;

      [OptionalTemplateAttribute]
      public String DrillDownParameterName;

      [OptionalTemplateAttribute]
      public ScriptClosure DrillDownParameterValue;

      [OptionalTemplateAttribute]
      public ScriptClosure Value;

      [OptionalTemplateAttribute]
      public String ValueFormat;

      [OptionalTemplateAttribute]
      public String ValueLabel;

      [OptionalTemplateAttribute]
      public String ItemLabel;

      [OptionalTemplateAttribute]
      public ScriptClosure ItemDescription;

      [OptionalTemplateAttribute]
      public ScriptClosure Highlight;

      /// <summary>
      /// Set from the optional Geocode child; when present, the map creates a Geocoder for this
      /// data set.
      /// </summary>
      public GeocodeProperties Geocode;

      /// <summary>
      /// Written to the trace output ahead of the base attributes.
      /// </summary>
      public String Id;

      public override void Initialize( Template template, ITemplateContext context )
      {
         base.Initialize( template, context );

         // With only a parameter name given, the value script is built from that name in quotes
         // inside braces, so DrillDownParameterName "Region" yields the script {"Region"}; an
         // explicit value script is left untouched.
         if( DrillDownParameterName != null && DrillDownParameterValue == null )
         {
            DrillDownParameterValue = new ScriptClosure( "{\"" + DrillDownParameterName + "\"}", context );
         }
      }

      public override void WriteTraceAttributes( XmlTextWriter xml )
      {
         Id.WriteTrace( xml, "Id" );
         base.WriteTraceAttributes( xml );
      }
   }
}
