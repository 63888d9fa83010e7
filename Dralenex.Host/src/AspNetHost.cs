/*
 * Serves requests through the host as an ASP.NET handler. When the ASP.NET cache holds a stored
 * copy under the request's path and query, that copy is replayed, compressed if the client accepts
 * it. Otherwise the request goes to Host.ProcessRequest with __HandleException as the error
 * callback. After a 200 response whose body was left in context.Items["AspNetCachedResponse"],
 * that body is stored with its content type and charset for later requests. __HandleException
 * renders failures as an HTML page written straight to the current response through the __Write
 * helpers, and adds a plain-text copy to a mailto link.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;

namespace Dralenex.Host
{
	/// <summary>
	/// The handler has no instance fields, so one instance can be reused across requests as
	/// IsReusable allows; IRequiresSessionState gives the processing code access to session state.
	/// </summary>
	sealed class AspNetHost : IHttpHandler, IRequiresSessionState
	{
		public bool IsReusable
		{
			get { return true; }
		}

		/// <summary>
		/// The page heading names the Reason from exception.Data if one is set. The message list
		/// walks the InnerException chain. Details shows the Context name-value entries or, when
		/// there are none, the exception types and stack traces.
		/// </summary>
		static void __HandleException(Exception exception)
		{
			// The background is chosen by type name only, so any exception type named
			// DralenexException, from any namespace, gets the first color and all others the
			// second.
			var backColor = exception.GetType().Name == "DralenexException" ? "B4E0B5" : "FFFFC0";
			__Write("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\" \"http://www.w3.org/TR/html4/strict.dtd\">");
			__Write("<html>");
			__Write("<head>");
			__Write("</head>");
			__Write("<body style=\"background-color: #" + backColor + "\">");
			__Write("<div style=\"font-family: sans-serif; font-size: 93%; line-height: 1.4em; white-space: nowrap\">");
			__Write("<span style=\"font-size: 116%; font-weight: bold\">The system cannot process this request", false);
			if (exception.Data["Reason"] != null)
				__Write(" due to " + HttpUtility.HtmlEncode(exception.Data["Reason"].ToString()), false);
			__Write(".</span>");
			__Write("<br><br>");
			var messages = new List<string>();
			// Empty messages are skipped, and a message equal to the one just added is dropped, so
			// a wrapper that repeats its inner exception's text appears once; the last entry,
			// drawn in bold below, is the innermost non-empty message.
			for (var exc = exception; exc != null; exc = exc.InnerException)
			{
				if (exc.Message != "")
				{
					if (messages.Count == 0 || messages[messages.Count - 1] != exc.Message)
						messages.Add(exc.Message);
				}
			}
			__Write("Messages:<br>");
			for (var i = 0; i < messages.Count; i++)
			{
				__Write("&nbsp;&bull;&nbsp;&nbsp;", false);
				if (i == messages.Count - 1) __Write("<b>", false);
				__Write(HttpUtility.HtmlEncode(messages[i]), false);
				if (i == messages.Count - 1) __Write("</b>", false);
				__Write("<br>");
			}
			__Write("<br>");
			var context = (NameValueCollection)exception.Data["Context"];
			__Write("Details:<br>");
			if (context != null && context.Count > 0)
			{
				__Write("<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\">");
				// Keys are colon-separated paths, walked from last added to first. A leading part
				// whose prefix matches the previous row's is drawn in the background color so it
				// fades out. Example: after "Page:Load:Step", the key "Page:Load:Other" hides
				// "Page:" and "Load:", since j=0 and j=1 are below 3-1=2 and their prefixes match,
				// while "Other:" stays visible.
				var lastParts = new string[0];
				for (var i = context.Count - 1; i >= 0; i--)
				{
					var key = context.GetKey(i);
					var parts = key.Split(':');
					__Write("<tr><td>&nbsp;&nbsp;", false);
					for (var j = 0; j < parts.Length; j++)
					{
						__Write("<span", false);
						if (j < lastParts.Length - 1)
						{
							var isSame = true;
							for (var n = 0; n <= j; n++)
							{
								if (lastParts[n] != parts[n]) { isSame = false; break; }
							}
							if (isSame)
								__Write(" style=\"color: #" + backColor + "\"", false);
						}
						__Write(">" + parts[j] + ":", false);
						__Write("</span>", false);
					}
					__Write("&nbsp;&nbsp;<td>", false);
					if (context[key] != null)
					{
						__Write(HttpUtility.HtmlEncode(context[key]));
					}
					lastParts = parts;
				}
				__Write("</table>");
			}
			else
				__WriteException(exception);

			// The plain-text copy repeats the reason, messages and Context details with CRLF line
			// ends, folding line breaks inside messages into spaces; it carries no stack traces.
			var sb = new StringBuilder();
			sb.Append("The system cannot process this request");
			if (exception.Data["Reason"] != null)
				sb.Append(" due to " + exception.Data["Reason"].ToString());
			sb.Append(".\r\n");
			sb.Append("  Messages:\r\n");
			for (var i = 0; i < messages.Count; i++)
			{
				sb.Append("    " + messages[i].Replace(Environment.NewLine, " ") + "\r\n");
			}
			sb.Append("  Details:\r\n");
			if (context != null && context.Count > 0)
			{
				for (var i = context.Count - 1; i >= 0; i--)
				{
					var key = context.GetKey(i);
					sb.Append("    " + key + ": " + (context[key] != null ? context[key].Trim() : "") + "\r\n");
				}
			}
			__Write("<br><br>");
			// The request URL becomes the mail subject and the text copy the body, both passed
			// through __MailtoEncode so line breaks survive as %0d%0a.
			__Write("<a href=\"mailto:?Subject=" +
				__MailtoEncode(HttpContext.Current.Request.Url.ToString()) +
				"&Body=" + __MailtoEncode(sb.ToString()) +
				"\">");
			__Write("Email this error");
			__Write("</a>");

			__Write("</body>");
			__Write("</html>");
		}

		/// <summary>
		/// Letters, digits and the marks ! ' ( ) * - . _ ~ pass unchanged. A space becomes %20
		/// instead of the '+' that HttpUtility.UrlEncode gives, and CR and LF get explicit escapes.
		/// Every other character is encoded on its own by UrlEncode. Example: "a b\r\n" becomes
		/// "a%20b%0d%0a".
		/// </summary>
		static string __MailtoEncode(string s)
		{
			var sb = new StringBuilder();
			foreach (var c in s)
			{
				if (Char.IsLetterOrDigit(c))
					sb.Append(c);
				else switch (c)
					{
						case '!': case '\'': case '(': case ')': case '*': case '-': case '.': case '_': case '~':
							sb.Append(c);
							break;
						case ' ':
							sb.Append("%20");
							break;
						case '\r':
							sb.Append("%0d");
							break;
						case '\n':
							sb.Append("%0a");
							break;
						default:
							sb.Append(HttpUtility.UrlEncode(c.ToString()));
							break;
					}
			}
			return sb.ToString();
		}

		public void ProcessRequest(HttpContext context)
		{
			// A request proceeds only if the AppDomain carries a true ".sssrv" flag or
			// Host.Licensed is true; a missing flag unboxes to null and counts as false.
			var wantsEvaluationCode = ((bool?)AppDomain.CurrentDomain.GetData(".sssrv")) == true;
			if (!wantsEvaluationCode && !Host.Licensed)
			{
				__Write("This feature is not supported in the evaluation version.");
				return;
			}

			// Entries are keyed by path plus query, so the same page with different query strings
			// is stored separately; they are filled in at the end of this method.
			var aspNetCachedResponse = (AspNetCachedResponse)context.Cache.Get(context.Request.Url.PathAndQuery);
			if (aspNetCachedResponse != null)
			{
				context.Response.ContentType = aspNetCachedResponse.ContentType;
				context.Response.Charset = aspNetCachedResponse.Charset;
				context.Response.Cache.SetLastModified(DateTime.Now);
				context.Response.Cache.SetCacheability(HttpCacheability.Private);
				context.Response.Cache.SetMaxAge(new TimeSpan(30, 0, 0, 0));
				// Any If-Modified-Since header, whatever date it carries, gets a 304 with an empty
				// body.
				if (!String.IsNullOrEmpty(context.Request.Headers["If-Modified-Since"]))
				{
					context.Response.StatusCode = 304;
					context.Response.AppendHeader("content-length", "0");
					return;
				}

				context.Response.StatusCode = 200;
				if (aspNetCachedResponse.ContentType.StartsWith("text/", StringComparison.Ordinal))
				{
					context.Response.BufferOutput = true;
					var acceptedEncodings = (context.Request.Headers["accept-encoding"] ?? "").Split(',');
					MemoryStream responseStream;
					Stream stream;
					// gzip wins over deflate whenever both appear. Entries are matched by prefix
					// after trimming, so "gzip;q=0.5" counts and q values are not weighed;
					// "deflate, gzip" selects gzip.
					if (Array.FindIndex(acceptedEncodings, s => s.Trim().StartsWith("gzip", StringComparison.OrdinalIgnoreCase)) != -1)
					{
						// The gzip body is built once and kept on the cached entry for later hits,
						// whereas deflate is recompressed into a new stream on every request.
						if (aspNetCachedResponse.GZippedResponseStream == null)
						{
							aspNetCachedResponse.GZippedResponseStream = new MemoryStream();
							// leaveOpen is true so the memory stream stays usable after the gzip
							// stream is closed, and the close writes the gzip trailer before the
							// length is read.
							stream = new GZipStream(aspNetCachedResponse.GZippedResponseStream, CompressionMode.Compress, true);
							aspNetCachedResponse.ResponseStream.WriteTo(stream);
							stream.Flush();
							stream.Close();
						}
						responseStream = aspNetCachedResponse.GZippedResponseStream;
						stream = context.Response.OutputStream;
						context.Response.AppendHeader("content-encoding", "gzip");
					}
					else if (Array.FindIndex(acceptedEncodings, s => s.Trim().StartsWith("deflate", StringComparison.OrdinalIgnoreCase)) != -1)
					{
						responseStream = new MemoryStream();
						stream = new DeflateStream(responseStream, CompressionMode.Compress, true);
						aspNetCachedResponse.ResponseStream.WriteTo(stream);
						stream.Close();
						stream = context.Response.OutputStream;
						context.Response.AppendHeader("content-encoding", "deflate");
					}
					else
					{
						responseStream = aspNetCachedResponse.ResponseStream;
						stream = context.Response.OutputStream;
					}
					// Content-Length is the length of the bytes actually sent, compressed or not.
					context.Response.AppendHeader("content-length", responseStream.Length.ToString());
					if (responseStream.Length > 0)
					{
						responseStream.WriteTo(stream);
					}
					stream.Flush();
					if (stream is GZipStream || stream is DeflateStream)
						stream.Close();
				}
				else
				{
					context.Response.AppendHeader("content-length", aspNetCachedResponse.ResponseStream.Length.ToString());
					context.Response.BufferOutput = false;
					aspNetCachedResponse.ResponseStream.WriteTo(context.Response.OutputStream);
					context.Response.OutputStream.Flush();
				}
				return;
			}

			// A RootFilePath app setting overrides the application's own physical directory.
			var rootFilePath = ConfigurationManager.AppSettings["RootFilePath"];
			if (string.IsNullOrEmpty(rootFilePath))
				rootFilePath = context.Request.MapPath(context.Request.ApplicationPath);
			// When ".writeHelp" is set, ".helpLevel" must be set too, because it is unboxed
			// straight to Int32 and a null would throw.
			var writeHelp = (Host.WriteHelp)AppDomain.CurrentDomain.GetData(".writeHelp");
			if (writeHelp != null)
			{
				var helpLevel = (Int32)AppDomain.CurrentDomain.GetData(".helpLevel");
				Host.ProcessRequest(context.Request.ApplicationPath, rootFilePath, context,
					__HandleException, writeHelp, helpLevel);
			}
			else
			{
				Host.ProcessRequest(context.Request.ApplicationPath, rootFilePath, context, __HandleException);
			}
			// Only 200 responses whose body the processing code left in Items are cached, with a
			// one-hour sliding expiration.
			if (context.Response.StatusCode == 200 && context.Items["AspNetCachedResponse"] != null)
			{
				aspNetCachedResponse = new AspNetCachedResponse(context.Response, (MemoryStream)context.Items["AspNetCachedResponse"]);
				context.Cache.Insert(context.Request.Url.PathAndQuery, aspNetCachedResponse, null, Cache.NoAbsoluteExpiration, new global::System.TimeSpan(1, 0, 0));
			}
		}

		static void __Write(string html)
		{
			__Write(html, true);
		}

		/// <summary>
		/// Writes through HttpContext.Current, so these helpers only work during a request; the
		/// newline only breaks lines in the HTML source.
		/// </summary>
		static void __Write(string html, bool newLine)
		{
			HttpContext.Current.Response.Write(html);
			if (newLine) HttpContext.Current.Response.Write("\n");
		}

		static void __WriteException(Exception e)
		{
			__WriteException(e, "&nbsp;&nbsp;");
		}

		/// <summary>
		/// Type names come first, each inner exception indented by another "...". Stack lines are
		/// written after the recursion returns, so the innermost exception's trace comes before the
		/// outer ones.
		/// </summary>
		static void __WriteException(Exception e, string indent)
		{
			if (e == null) return;
			__Write(indent + HttpUtility.HtmlEncode(e.GetType().FullName) + "<br>");
			__WriteException(e.InnerException, indent + "...");
			if (e.StackTrace == null) return;
			var lines = e.StackTrace.Split(new string[] { "\n" }, StringSplitOptions.None);
			foreach (var line in lines)
			{
				if (line.Trim() == string.Empty) continue;
				__Write(indent + "&nbsp;" + HttpUtility.HtmlEncode(line.Trim()) + "<br>");
			}
		}

		/// <summary>
		/// One stored response shared by every request that hits the same cache key, including the
		/// gzip body built on first demand.
		/// </summary>
		public class AspNetCachedResponse
		{
			public string ContentType;
			public string Charset;
			public MemoryStream ResponseStream;
			public MemoryStream GZippedResponseStream;

			public AspNetCachedResponse(HttpResponse response, MemoryStream responseStream)
			{
				ContentType = response.ContentType;
				Charset = response.Charset;
				ResponseStream = responseStream;
			}
		}
	}
}
