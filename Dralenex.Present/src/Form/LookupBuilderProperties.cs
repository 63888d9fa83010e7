/*
 * Describes a lookup builder bound to the Present.Form/Builder.Lookup template, offering a search
 * box and a results iframe. The interpreter expands the identifiers of the Url closure into a flat
 * list of parameter names through BuildParameterNames and packs that list with the root path, the
 * query string and the search parameter name. Under YUI 2 it writes the dialog markup with that
 * data inline. Otherwise it stores the data in Properties, which WriteBuilder serializes into the
 * hidden configuration block above its iframe and Close button. Required is forced off.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
   [Template("Present.Form/Builder.Lookup")]
   [ProhibitedTemplateAttributes("Required")]
   public class LookupBuilderProperties : BuilderProperties
   {
      public sealed class Interpreter : TemplateInterpreter<LookupBuilderProperties>
      {
         public override LookupBuilderProperties Execute(Template template, LookupBuilderProperties lookupBuilder, ITemplateContext context)
         {
            var html = (HtmlWriter)context["$HtmlWriter"];

            if (html.YuiVersion == 2)
            {
                var httpHtml = (HttpHtmlWriter)context["$HttpHtmlWriter"];
                var form = (FormProperties)context["$Form"];

                // The YUI 2 dialog needs the connection script, registered through the HTTP writer
                // rather than written inline.
                httpHtml.AddScript("/yui/build/connection/connection-min.js");

                var parameterNames=new List<string>();
                lookupBuilder.BuildParameterNames(lookupBuilder.Url.Identifiers, context, parameterNames);
                // This dictionary is local and goes only into the cell's comment attribute;
                // lookupBuilder.Properties is not set on this path.
                var properties=new Dictionary<string,object>();
                properties["root"]=Root.AppendPath("/");
                properties["url"]=lookupBuilder.Url.ToQueryString();
                properties["parameterNames"]=parameterNames;
                properties["searchParameterName"]=lookupBuilder.SearchParameterName;

                html.TableCellBeg("tr.$display=; colspan=3; tr.component=Dralenex.Present.Form.LookupBuilder; tr.#comment=?", properties.ToJson());
                html.DivBeg();
                html.DivBeg("class=hd");
                html.Span(lookupBuilder.Title??"Builder");
                html.DivEnd();
                html.DivBeg("class=bd");
                html.TableBeg("class=form-input; cols=3");   

                html.TableCellBeg("td.class=form-lookup-builder-label; td.$width=3em");
                html.DivBeg("class=form-lookup-builder-label; div.$width=8em");
                html.Label(lookupBuilder.SearchParameterLabel, "for=; class=form-lookup-builder-label");
                html.DivEnd();
                html.TableCellEnd();

                html.TableCellBeg("td.class=form-lookup-builder-control");
                html.DivBeg("class=form-control");
                html.Input("type=text; class=text; input.$width=20em");
                html.DivEnd();
                html.TableCellEnd();

                html.TableCellBeg("td.class=form-lookup-builder-search-button");
                html.DivBeg("class=form-lookup-builder-search-button; component=Dralenex.Present.Form.LookupBuilder.SearchButton");
                html.Input("value=Search; type=button; class=form-lookup-builder-search-button");
                html.DivEnd();
                html.TableCellEnd();

                html.TableCellBeg("colspan=3");
                html.DivBeg("");
                html.Label("Results:","for=");
                html.DivEnd();
                html.DivBeg("class=form-lookup-builder-control");
                // The iframe name comes from GetNextId.
                html.IFrame("name=?; class=form-lookup-builder; allowtransparency=true; frameborder=0", html.GetNextId());
                html.DivEnd();
                html.TableCellEnd();

                html.TableEnd();
                html.DivEnd();
                html.DivEnd();
                html.TableCellEnd();
            }
            else
            {
               // Build YUI3 properties.

               var parameterNames = new List<string>();
               // YUI 3 mode writes no markup here. It only fills Properties for WriteBuilder's
               // configuration block.
               lookupBuilder.BuildParameterNames(lookupBuilder.Url.Identifiers, context, parameterNames);
               
               lookupBuilder.Properties=new Dictionary<string,object>();
               lookupBuilder.Properties["root"] = Root.AppendPath("/");
               lookupBuilder.Properties["url"] = lookupBuilder.Url.ToQueryString();
               lookupBuilder.Properties["parameterNames"] = parameterNames;
               lookupBuilder.Properties["searchParameterName"] = lookupBuilder.SearchParameterName;
            }
            
            return lookupBuilder;
         }
      }

      /// <summary>
      /// Iframe width in em for WriteBuilder; null means 35.
      /// </summary>
      [OptionalTemplateAttribute]
      public int? Width;

      /// <summary>
      /// Iframe height in ex for WriteBuilder; null means 35.
      /// </summary>
      [OptionalTemplateAttribute]
      public int? Height;

      /// <summary>
      /// Label text beside the search box in the YUI 2 dialog.
      /// </summary>
      [OptionalTemplateAttribute]
      public string SearchParameterLabel="Title";

      /// <summary>
      /// Its identifiers seed BuildParameterNames, and its query string goes to the client as url.
      /// </summary>
      [RequiredTemplateAttribute]
      public ScriptClosure Url;

      /// <summary>
      /// Sent to the client as searchParameterName.
      /// </summary>
      [RequiredTemplateAttribute]
      public string SearchParameterName;

      // This obviates the need for Builder parameter attributes that use expressions like @(something), because we need to access the parameters at runtime.
      // Simulates behaviors of the *Combine/*Expand methods on the SourceList class.
      public void BuildParameterNames(IEnumerable<string> identifiers, ITemplateContext context, List<string> parameterNames)
      {
         // Depth-first: each identifier is appended if new, then its context value, if a Script or
         // ScriptClosure, is expanded in place. With Url identifiers a and b, where a holds a
         // closure over c, the list becomes a, c, b. An identifier already present is not added
         // again but is still looked up and expanded.
         foreach (string identifier in identifiers)
         {
            if (!parameterNames.Contains(identifier)) parameterNames.Add(identifier);

            object value = context[identifier];
            if (value is Script) BuildParameterNames(((Script)value).Identifiers, context, parameterNames);
            else if (value is ScriptClosure) BuildParameterNames(((ScriptClosure)value).Identifiers, context, parameterNames);
         }
      }

      public override void Initialize(Template template, ITemplateContext context)
      {
         // Required is cleared after the base runs, so the false value stands over anything the
         // base assigned.
         base.Initialize(template, context);
         
         Required=false; // No required field support with lookup-builders.
      }

      public override void WriteBuilder(ITemplateContext context, HtmlWriter html)
      {
         html.DivBeg("class=present-control-lookup-builder; div.$padding=7px; div.$height=auto; div.$width=auto");
         // Properties here is the dictionary filled by the non-YUI 2 path of Execute.
         html.DivBeg("class=-configuration; div.$display=none; div.#comment=?", Properties.ToJson());
         html.DivEnd();
         html.DivBeg("div.$background-color=#fff; div.$padding=7px");
         // With Width and Height unset, the frame is 35em wide and 35ex tall.
         html.IFrame("name=?; class=form-lookup-builder; allowtransparency=true; frameborder=0; iframe.$width=?em; iframe.$height=?ex;", html.GetNextId(), Width ?? 35, Height ?? 35);
         html.DivEnd();
         html.DivBeg("div.$text-align=right");
         html.Button("Close", "button.id=?; button.class=present-button -close; button.$margin-top=10px; button.$margin-right=0px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId()); 
         html.DivEnd();
         html.DivEnd();
      }      
   }
}
