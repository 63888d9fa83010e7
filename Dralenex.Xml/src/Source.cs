/*
 * When the query string has DynamicUrl, it builds a TemplateContext for that path and query, runs
 * DynamicInterpreter with execution turned off so the template's XML is generated but not run, and
 * writes that XML out as the source; otherwise the base request handling applies.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;

using Dralenex.System;

namespace Dralenex.Xml
{
    public class Source : Dralenex.System.Source
    {
        public override Dralenex.System.HttpWriter ProcessRequest()
        {
            DynamicProperties DynamicProperties;

            string DynamicUrl = QueryString["DynamicUrl"];
            if (!string.IsNullOrEmpty(DynamicUrl))
            {
                TemplateHttpHandler HttpHandler = GetTemplateHttpHandler();

                // The localhost prefix only lets Uri parse the relative URL; just AbsolutePath and
                // Query are used.
                Uri DynamicUri = new Uri("http://localhost" + DynamicUrl);
                TemplateContext Context = new TemplateContext();
                Context.Configuration = Configuration;
                Context.Form = new NameValueCollection();
                Context.HttpHandler = HttpHandler;
                Context.QueryString = Dralenex.System.HttpUtility.ParseQueryString(DynamicUri.Query);
                Context.ResourcePathAndName = DynamicUri.AbsolutePath;
                Context.User = User;

                if (HttpHandler.ParseException == null)
                {
                    using (TemplateContextScope Scope = Context.BeginScope())
                    {
                        Context.Initialize(HttpHandler, Scope);

                        DynamicInterpreter Interpreter = new DynamicInterpreter(false);
                        DynamicProperties = (DynamicProperties)Interpreter.Execute(HttpHandler.Template, Context);
                    }
                }
                else
                {
                    throw HttpHandler.ParseException;
                }

                // The writer leaves the stream at its end, so it is rewound before being read as
                // UTF-8.
                DynamicProperties.Xml.BaseStream.Position = 0;
                return WriteSource(new StreamReader(DynamicProperties.Xml.BaseStream, Encoding.UTF8));
            }

            return base.ProcessRequest();
        }
    }
}
