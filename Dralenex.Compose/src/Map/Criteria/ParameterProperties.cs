/*
 * Holds one named criteria parameter of a map, with an optional label, location and value; Name is
 * required, the rest optional.
 */
using System;
using Dralenex.System;

namespace Dralenex.Compose.Map.Criteria
{
   [Template( "Compose.Map.Criteria/Parameter", InterpreterType = typeof( DataTemplateInterpreter ) )]
   public class ParameterProperties : TemplateProperties
   {
      [RequiredTemplateAttributeAttribute]
      public String Name;

      [OptionalTemplateAttribute]
      public String Label;

      [OptionalTemplateAttribute]
      public String Location;

      [OptionalTemplateAttribute]
      public String Value;
   }
}
