/*
 * Adds a stylesheet link to the page for the Url attribute, casting the context's $HttpWriter to
 * HttpHtmlWriter; a writer of any other type makes the cast throw.
 */
using Dralenex.System;

namespace Dralenex.Compose
{
   [Template("Compose.Document/StyleSheet")]
   public class StyleSheetProperties : TemplateProperties
   {
      [RequiredTemplateAttribute]
      public string Url;

      public sealed class Interpreter : TemplateInterpreter<StyleSheetProperties>
      {
         public override StyleSheetProperties Execute(Template template, StyleSheetProperties styleSheet, ITemplateContext context)
         {
            HttpHtmlWriter output = (HttpHtmlWriter)context["$HttpWriter"];

            output.AddLink(styleSheet.Url, "stylesheet", "text/css");

            return styleSheet;
         }
      }
   }
}
