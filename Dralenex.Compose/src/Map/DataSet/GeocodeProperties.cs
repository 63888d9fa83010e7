/*
 * Holds the geocoding settings for a map data set: a required name and a required URL script from
 * which Geocoder builds one lookup per row.
 */
using System;
using Dralenex.System;

namespace Dralenex.Compose.Map.DataSet
{
   [Template( "Compose.Map.DataSet/Geocode", InterpreterType = typeof( DataTemplateInterpreter ) )]
   public class GeocodeProperties : TemplateProperties
   {
      [RequiredTemplateAttributeAttribute]
      public String Name;

      [RequiredTemplateAttributeAttribute]
      public ScriptClosure Url;
   }
}
