/*
 * Writes a named class rule to the output. For example, Name T1 with the Value "border-top: solid
 * 1px #000;" produces ".T1 {border-top: solid 1px #000;}", and Value is copied unchanged.
 */
using Dralenex.System;

namespace Dralenex.Compose
{
   [Template("Compose.Document/Style")]
   public class StyleProperties : TemplateProperties
   {
      [RequiredTemplateAttribute]
      public string Name;

      [RequiredTemplateAttribute]
      public string Value;
      
      public sealed class Interpreter : TemplateInterpreter<StyleProperties>
      {
         public override StyleProperties Execute(Template template, StyleProperties style, ITemplateContext context)
         {
            // The exact type is compared, so a subclass of HttpTextWriter or any other writer gets
            // no output, and the style is simply returned.
            if (context["$HttpWriter"].GetType() == typeof(HttpTextWriter))
            {
               HttpTextWriter output = (HttpTextWriter)context["$HttpWriter"];

               output.Write("." + style.Name + " {");
               output.Write(style.Value);
               output.Write("}");
            }

            return style;
         }
      }
   }
}
