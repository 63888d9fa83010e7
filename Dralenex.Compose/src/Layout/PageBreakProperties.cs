/*
 * Binds the Compose.Document.Layout/PageBreak template, run by DataTemplateInterpreter, to a
 * property class that has no fields.
 */
using Dralenex.System;

namespace Dralenex.Compose.Layout
{  
   [Template("Compose.Document.Layout/PageBreak", InterpreterType=typeof(DataTemplateInterpreter))]
   public class PageBreakProperties : TemplateProperties
   { }
}
