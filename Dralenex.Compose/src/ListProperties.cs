/*
 * Renders a Compose/List template as HTML, XHTML, CSS or PDF, choosing the format from the
 * extension of the requested resource. Each branch creates a matching HTTP writer, publishes it
 * and, for HTML and PDF, the value alignment in a template scope, then executes the child
 * templates and hands the list to the writer for that format.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dralenex.System;
using HttpWriter = Dralenex.System.HttpWriter;
using Dralenex.Compose.List;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.Cells;

namespace Dralenex.Compose
{
   [TemplateChildren( typeof( SectionProperties ), typeof( DataSetProperties ), typeof( ItemProperties ) )]
   [Template( "Compose/List" )]
   public sealed class ListProperties : ComposeElementProperties
   {
      [OptionalTemplateAttribute]
      public String Title;

      [OptionalTemplateAttribute]
      public String NameAlignment;

      [OptionalTemplateAttribute]
      public int? NameWidth;

      [OptionalTemplateAttribute]
      public String ValueAlignment;

      [OptionalTemplateAttribute]
      public int? ValueWidth;

      public List<ListElementProperties> Items;
      public HttpWriter Http;

      public sealed class Interpreter : TemplateInterpreter<ListProperties>
      {
         /// <summary>
         /// Output extensions this interpreter declares it serves.
         /// </summary>
         public override IEnumerable<String> Extensions
         {
            get
            {
               return new String[] { "html", "xhtml", "css", "pdf" };
            }
         }

         public override ListProperties Execute( Template template, ListProperties list, ITemplateContext context )
         {
            // Values placed in the scope apply while the children execute and are discarded when
            // the scope is disposed at the end of the block.
            using( TemplateContextScope scope = context.BeginScope() )
            {
               // The extension of the requested resource path selects the branch; an extension
               // matching none of them writes nothing and returns the list with Http left null.
               String extension = Path.GetExtension( context.ResourcePathAndName );

               // A .xml request is rendered through the same HTML path as .html and .xhtml.
               if( extension.Equals( ".xml", StringComparison.OrdinalIgnoreCase ) || extension.Equals( ".html", StringComparison.OrdinalIgnoreCase ) || extension.Equals( ".xhtml", StringComparison.OrdinalIgnoreCase ) )
               {
                  // The XHTML flag also controls the stylesheet link below: with "/r/a.xhtml" the
                  // ".xhtml" suffix is replaced giving "/r/a.css", while "/r/a.xml" or "/r/a.html"
                  // become "/r/a.css" through the other replacements; the request query string is
                  // then appended.
                  Boolean xhtml = extension.Equals( ".xhtml", StringComparison.OrdinalIgnoreCase );
                     list.Http = new HttpHtmlWriter( context.HttpContext );
                     ( list.Http as HttpHtmlWriter ).Description = context.HttpHandler.Description;
                     ( list.Http as HttpHtmlWriter ).Xhtml = xhtml;
                     // Publishing the writer as $HttpWriter before the children run lets child
                     // templates reach the same output stream.
                     scope["$HttpWriter"] = list.Http;
                  ( list.Http as HttpHtmlWriter ).AddScript( "/dralenex-base.js" );
                  ( list.Http as HttpHtmlWriter ).AddLink( "/dralenex-compose-list.css", "stylesheet", "text/css" );
                  ( list.Http as HttpHtmlWriter ).AddLink( "/custom-compose.css", "stylesheet", "text/css" );
                  ( list.Http as HttpHtmlWriter ).AddLink( new HttpHtmlWriter.Link()
                  {
                     HRef = context.ResourcePathAndName.Replace( ".xml", ".css" ).Replace( "." + ( xhtml ? "x" : "" ) + "html", ".css" ) + context.HttpContext.Request.Url.Query,
                     Rel = "stylesheet",
                     Type = "text/css",
                     Embed = true
                  } );
                  // Value alignment falls back to "left" when the template gives none; the CSS
                  // branch sets no alignment.
                  scope["$ValueAlignment"] = list.ValueAlignment ?? "left";

                  // Children run only after the writer and alignment are in scope, so they can see
                  // both.
                  list.Items = ExecuteChildren<ListElementProperties>( template, context ).ToList();

                  ListWriter.Html.WriteList( list, context );
               }
               else if( extension.Equals( ".css", StringComparison.OrdinalIgnoreCase ) )
               {
                  // CSS output is plain text with a text/css content type and no HTML head links.
                  list.Http = new HttpTextWriter( context.HttpContext, "text/css" );
                  scope["$HttpWriter"] = list.Http;

                  list.Items = ExecuteChildren<ListElementProperties>( template, context ).ToList();

                  ListWriter.Css.WriteList( list, context );
               }
               else if( extension.Equals( ".pdf", StringComparison.OrdinalIgnoreCase ) )
               {
                  // PDF output goes through a binary writer with an application/pdf content type.
                  list.Http = new HttpBinaryWriter( context.HttpContext, "application/pdf" );
                  scope["$HttpWriter"] = list.Http;
                  scope["$ValueAlignment"] = list.ValueAlignment ?? "left";

                  list.Items = ExecuteChildren<ListElementProperties>( template, context ).ToList();

                  ListWriter.Pdf.WriteList( list, context );
               }
            }

            return list;
         }
      }
   }
}
