/*
 * Holds the output writer for a root template and creates it as binary, text or HTML output. The
 * HTML variant also copies a frame's settings into the writer's frame. ScriptFunctionResult
 * renders whatever the writer holds into a memory stream and returns it as trimmed UTF-8 text. One
 * of the Create methods must run before the result is read, otherwise a null script value comes
 * back.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Security.Principal;
using System.IO;

namespace Dralenex.System {
  public class RootTemplateProperties : TemplateProperties {

    public void CreateHttpBinaryWriter(ITemplateContext context, string contentType) {
      Http = new HttpBinaryWriter(context.HttpContext, contentType);
    }

    public void CreateHttpHtmlWriter(ITemplateContext context, FrameProperties frame) {
      var httpHtmlWriter = new HttpHtmlWriter(context.HttpContext);
      httpHtmlWriter.Description = context.HttpHandler.Description;
      Http = httpHtmlWriter;
      // InitializeFrame only acts when Http is an HttpHtmlWriter, so it has to run after Http is
      // assigned on the line above.
      InitializeFrame(frame);
    }

    public void InitializeFrame(FrameProperties frame) {
      // Does nothing for a null frame or when Http was created as a binary or text writer.
      if (frame != null && Http is HttpHtmlWriter) {
        var httpHtmlWriter = (HttpHtmlWriter)Http;
        httpHtmlWriter.Frame["Menu"] = frame.Menu;
        httpHtmlWriter.Frame["Style"] = frame.Style;
        httpHtmlWriter.Frame["Title"] = frame.Title;
        httpHtmlWriter.Frame["WindowTitle"] = frame.WindowTitle;
        httpHtmlWriter.Frame["Extensions"] = frame.Extensions;
        // The named entries above are set even when null, but extra attributes are copied only
        // when non-null. An extra attribute whose key matches a named entry, such as "Title",
        // replaces it.
        foreach (var name in frame.AnyAttributes.Keys) {
          if (frame.AnyAttributes[name] != null) {
            httpHtmlWriter.Frame[name] = frame.AnyAttributes[name];
          }
        }
        if (frame.Links != null) {
          foreach (var link in frame.Links) {
            httpHtmlWriter.Frame.Links.Add(new HttpHtmlFrameProperties.Link(link.Url, link.Description));
          }
        }
        // Html items are joined in enumeration order with no separator. Frame.Html is left
        // untouched when the joined text is empty, for example when there are no items.
        var html = new global::System.Text.StringBuilder();
        if (frame.Html != null) {
          foreach (var item in frame.Html) {
            html.Append(item.Value);
          }
        }
        if (html.Length > 0) {
          httpHtmlWriter.Frame.Html = html.ToString();
        }
      }
    }

    public void CreateHttpTextWriter(ITemplateContext context, string contentType) {
      Http = new HttpTextWriter(context.HttpContext, contentType);
    }

    public virtual ScriptValue ScriptFunctionResult {
      get {
        if (Http != null) {
          using (var memory = new MemoryStream()) {
            Http.WriteTo(memory);
            return global::System.Text.Encoding.UTF8.GetString(memory.ToArray()).Trim();
          }
        }
        else {
          return ScriptValue.Null;
        }
      }
    }

    public HttpWriter              Http;

  }

}
