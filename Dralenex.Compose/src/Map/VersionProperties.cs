/*
 * Holds the map's version element with an optional label.
 */
using System;
using Dralenex.System;

namespace Dralenex.Compose.Map
{
   [Template( "Compose.Map/Version", InterpreterType = typeof( DataTemplateInterpreter ) )]
   public class VersionProperties : TemplateProperties
   {
      [OptionalTemplateAttribute]
      public String Label;
   }
}
