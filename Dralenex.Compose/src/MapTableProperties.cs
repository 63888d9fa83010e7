/*
 * Registers the Compose/Map.Table template as a map variant whose interpreter returns the
 * properties as given.
 */
using Dralenex.System;
using Dralenex.Compose.Map.DataSet;

namespace Dralenex.Compose
{
   [Template("Compose/Map.Table")]
   public class MapTableProperties : MapProperties
   {
      public sealed class Interpreter : TemplateInterpreter<MapTableProperties>
      {
         public override MapTableProperties Execute( Template template, MapTableProperties map, ITemplateContext context )
         {
            // Unlike the map interpreter, this executes no children and builds no MapContext.
            return map;
         }
      }
   }
}
