/*
 * Holds a map's criteria block: an optional label, a default location, a search flag and the
 * parameter children declared under it.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Compose.Map.Criteria;

namespace Dralenex.Compose.Map
{
   [Template( "Compose.Map/Criteria", InterpreterType = typeof( DataTemplateInterpreter ) )]
   [TemplateChildren( typeof( ParameterProperties ) )]
   public class CriteriaProperties : TemplateProperties
   {
      [OptionalTemplateAttribute]
      public String Label;

      /// <summary>
      /// Used when the template gives no location; the default is "Footer".
      /// </summary>
      [OptionalTemplateAttribute]
      public String DefaultLocation = "Footer";

      [OptionalTemplateAttribute]
      public Boolean SearchEnabled;

      public List<ParameterProperties> Parameters;
   }
}
