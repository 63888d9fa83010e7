/*
 * Declares the Pivot template's attributes: a required Name plus optional Url and List scripts,
 * with the template run by DataTemplateInterpreter.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.Report.DataSet
{  
   [Template("Compose.Document.Report.DataSet/Pivot", InterpreterType=typeof(DataTemplateInterpreter))]
   public class PivotProperties : TemplateProperties
   {
      [RequiredTemplateAttribute]
      public string Name;
      
      [OptionalTemplateAttribute]
      public Script Url;
      
      [OptionalTemplateAttribute]
      public Script List;
   }
}
