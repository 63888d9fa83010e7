using System;
using System.Collections.Generic;
using System.IO;

namespace Dralenex.System
{
	/// <summary>
	/// Represents properties used by a <document>template</document>.
	/// </summary>
	[Template("Redirect")]
	[TemplateDocumentation ("Redirects to a local or remote url.")]
	public class RedirectProperties : RootTemplateProperties
	{
		[RequiredTemplate]
		[TemplateDocumentation ("A string value that specifies the local or remote url to redirect to.")]
		public string Url;

		[OptionalTemplate]
		[TemplateDocumentation ("A true/false value (default = true) that indicates whether to forward the original extension to the redirect url.")]
		public bool ForwardExtension = true;

		[OptionalTemplate]
		[TemplateDocumentation ("A true/false value (default = true) that indicates whether to forward the query string to the redirect url.")]
		public bool ForwardQueryString = true;

        public sealed class Interpreter : TemplateInterpreter<RedirectProperties>
        {
            public override RedirectProperties Execute(Template template, RedirectProperties redirect, ITemplateContext context)
            {
                if (redirect.ForwardExtension || redirect.ForwardQueryString)
                {
                    Uri uri;
                    string scheme;

                    if (redirect.Url.StartsWith("http://") || redirect.Url.StartsWith("https://"))
                    {
                        uri = new Uri(redirect.Url);
                        scheme = uri.Scheme + "://" + uri.Authority;
                    }
                    else
                    {
                        uri = new Uri("http://localhost" + redirect.Url);
                        scheme = null;
                    }

                    string absolutePath;

                    if (redirect.ForwardExtension && Path.HasExtension(uri.AbsolutePath))
                        absolutePath = Path.ChangeExtension(uri.AbsolutePath, Path.GetExtension(context.Url.ResourceExtension));
                    else
                        absolutePath = uri.AbsolutePath;

                    string queryString;

                    if (redirect.ForwardQueryString)
                        queryString = MergeQueryStrings(uri.Query, context.Url.QueryString);
                    else
                        queryString = uri.Query;

                    if (scheme == null)
                        throw new HttpRedirectException(Root.AppendPath(absolutePath) + queryString);
                    else
                        throw new HttpRedirectException(scheme + absolutePath + queryString);
                }
                else if (redirect.Url.StartsWith("http://") || redirect.Url.StartsWith("https://"))
                    throw new HttpRedirectException(redirect.Url);
                else
                    throw new HttpRedirectException(Root.AppendPath(redirect.Url));
            }

            public override IEnumerable<string> Extensions
            {
                get { return new string[] { "*" }; }
            }

			public string MergeQueryStrings(string queryString1, global::System.Collections.Specialized.NameValueCollection queryString2)
			{
				var keys = new List<string>();
				var values = new List<string>();

		    	// add queryString1 name/value pairs

		    	var queryString = HttpUtility.ParseQueryString (queryString1);

		    	foreach (string key in queryString.Keys)
		    	{
		    		keys.Add (key);
		    		values.Add (queryString [key]);
		    	}

		    	// add queryString2 name/value pairs that do not already exist in queryString1

				foreach (string key in queryString2.Keys)
				{
					if (! keys.Contains (key))
					{
						keys.Add (key);
						values.Add (queryString2 [key]);
					}
				}

		        var value = new global::System.Text.StringBuilder();

		        for (int i = 0; i < keys.Count; i++)
				{
					if (value.Length > 0)
						value.Append ("&");
					
					value.Append (HttpUtility.QueryStringEncode (keys [i]));
					value.Append ("=");
					value.Append (HttpUtility.QueryStringEncode (values [i]));
		        }
					
		        return value.Length > 0 ? "?" + value.ToString() : "";
		    }
		}
	}
}
