/*
 * Builds an HTML response from a "Present" template and its element children. The root interpreter
 * runs redirect children first, then chooses a frame and creates the response writer. It then
 * places that writer and an HtmlWriter wrapper into a context scope under "$HttpHtmlWriter" and
 * "$HtmlWriter". The Html and Text element interpreters read those keys to write inline content or
 * the output of another URL's template. Scripts that the children buffered are flushed only after
 * every child has run.
 */
using System;
using System.Collections.Generic;
using Dralenex.Present.Util;
using Dralenex.System;
using System.IO;


namespace Dralenex.Present
{


    [TemplateChildren(new Type[] { typeof(FrameProperties), typeof(PresentElementProperties), typeof(RedirectProperties) })]
    [Template("Present")]
    public sealed class PresentProperties : RootTemplateProperties
    {
        #region Template properties

        [OptionalTemplateAttribute]
        public string FrameStyle;

        [OptionalTemplateAttribute]
        public bool? FrameMenu;

        #endregion


        #region Template interpreter

        public sealed class Interpreter : TemplateInterpreter<PresentProperties>
        {
            public override PresentProperties Execute(Template template, PresentProperties present, ITemplateContext context)
            {
                ExecuteChildren<RedirectProperties>(template, context);

                string extension = Path.GetExtension(context.ResourcePathAndName);

                // Path.GetExtension returns "" when there is no extension, so such a resource
                // takes the framed branch. Only ".shtml", in any letter case, gets a frame with
                // Style "None".
                if (!extension.Equals(".shtml", StringComparison.OrdinalIgnoreCase))
                {
                    FrameProperties frame = ExecuteChild<FrameProperties>(template, context);
                    present.CreateHttpHtmlWriter(context, frame);
                }
                else
                {
                    present.CreateHttpHtmlWriter(context, new FrameProperties { Style = "None" });
                }
                // The cast assumes CreateHttpHtmlWriter stored an HttpHtmlWriter in present.Http.
                // Both writers are shared by all element children, so they write to one output and
                // one script buffer.
                HttpHtmlWriter http = (HttpHtmlWriter)present.Http;
                HtmlWriter writer = new HtmlWriter(http);

                // The frame settings are stored per request only when an HttpContext with Items
                // exists. Otherwise they are skipped without error.
                if (context.HttpContext != null && context.HttpContext.Items != null)
                {
                    context.HttpContext.Items["FrameStyle"] = present.FrameStyle;
                    context.HttpContext.Items["FrameMenu"] = present.FrameMenu;
                }

                // The shared framework script and files are added before the custom ones. This
                // only happens when the writer reports YUI version 2.
                if (http.YuiVersion == 2)
                {
                    http.AddScript("/yui/build/connection/connection-min.js");
                    http.AddLink("/dralenex-present.css", "stylesheet", "text/css");
                    http.AddLink("/custom-present.css", "stylesheet", "text/css");
                    http.AddScript("/dralenex-present.js");
                    http.AddScript("/custom-present.js");
                }

                // NOTE: The way this is used is really bad.  Originally, there may have been a good reason for using it instead of a proper interface.
                using (TemplateContextScope scope = context.BeginScope())
                {
                    // These keys must match the lookups in the Html and Text interpreters. They
                    // exist only inside this scope, so element children must run within it.
                    scope["$HttpHtmlWriter"] = http;
                    scope["$HtmlWriter"] = writer;

                    ExecuteChildren<PresentElementProperties>(template, context);
                }

                // This flushes queued events and plain JavaScript blocks into one trailing script
                // element, after all children have added theirs.
                writer.Scripts();

                return present;
            }


            //========================================================================
            public override IEnumerable<string> Extensions
            {
                // Extensions are listed without dots, unlike the ".shtml" comparison in Execute.
                get { return new string[] { "html", "shtml" }; }
            }
        }

        #endregion
    }


    [Template("Present/Html")]
    public class HtmlProperties : PresentElementProperties
    {
        #region Template properties

        [OptionalTemplateAttribute]
        public string Url;

        [OptionalTemplateAttribute]
        public bool Asynchronous;

        [TemplateInnerTextAttribute]
        public string Value;

        #endregion


        #region Template interpreter

        public sealed class Interpreter : TemplateInterpreter<HtmlProperties>
        {
            public override HtmlProperties Execute(Template template, HtmlProperties html, ITemplateContext context)
            {
                HtmlWriter writer = (HtmlWriter)context["$HtmlWriter"];
                HttpHtmlWriter http = (HttpHtmlWriter)context["$HttpHtmlWriter"];

                // Url takes precedence over inner text. When both are null, nothing is written.
                if (html.Url != null)
                {
                    if (!html.Asynchronous)
                    {
                        // Executes the URL's template now and copies its output into this response
                        // unchanged.
                        RootTemplateProperties result = ExecuteUrl<RootTemplateProperties>(html.Url, context);
                        http.Write(result.Http);
                    }
                    else
                    {
                        // OpenTag gives the component div a generated id and pushes a script that
                        // constructs the component with that id. The JSON options, with contentUrl
                        // resolved through Root.AppendPath, fill the "?" and are written as an
                        // HTML comment inside the div.
                        Dictionary<string, object> options = new Dictionary<string, object>();
                        options["contentUrl"] = Root.AppendPath(html.Url);

                        writer.DivBeg("component=Dralenex.Present.DynamicComponent; #comment=?", (HtmlAttributeValue)Json.ToJson(options));
                        writer.DivEnd();
                    }
                }
                else if (html.Value != null)
                {
                    // Inner text is written as raw HTML, without encoding.
                    writer.Write(html.Value);
                }

                return html;
            }
        }

        #endregion
    }


    [Template("Present/Text")]
    public class TextProperties : PresentElementProperties
    {
        #region Template properties

        [OptionalTemplateAttribute]
        public string Url;

        [TemplateInnerTextAttribute]
        public string Value;

        #endregion


        #region Template interpreter

        public sealed class Interpreter : TemplateInterpreter<TextProperties>
        {
            public override TextProperties Execute(Template template, TextProperties text, ITemplateContext context)
            {
                HtmlWriter writer = (HtmlWriter)context["$HtmlWriter"];
                HttpHtmlWriter http = (HttpHtmlWriter)context["$HttpHtmlWriter"];

                if (text.Url != null)
                {
                    RootTemplateProperties result = ExecuteUrl<RootTemplateProperties>(text.Url, context);
                    // The other template's output is HTML-encoded, so its markup appears as
                    // literal text rather than being rendered.
                    http.Write(HttpUtility.HtmlEncode(result.Http.ToString()));
                }
                else if (text.Value != null)
                {
                    writer.Write(HttpUtility.HtmlEncode(text.Value));
                }

                return text;
            }
        }

        #endregion
    }
}
