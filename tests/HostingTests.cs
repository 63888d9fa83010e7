/*
 * Integration tests that start sites made from generated configuration and template files, send
 * requests to them and check routing, user-exception redirects, logging, frames, documentation,
 * file, redirect, XML and dynamic templates, static resources, compression, alert mail, the error
 * page and configuration writing. The static Hosting helpers build the XML strings that each
 * fixture passes to Site as alternating relative path and content pairs. Each test class takes an
 * xUnit class fixture, so all facts of a class share one site and its files, log, cache and
 * configuration. ErrorPageHost runs inside an ASP.NET application domain and calls the request
 * pipeline directly. Facts that change files poll through Hosting.Until.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using ZipFile = Ionic.Zip.ZipFile;
using Xunit;

namespace Dralenex.Tests
{
	/// <summary>
	/// Templates, configuration and handlers for the hosting tests.
	/// </summary>
	static class Hosting
	{
		/// <summary>
		/// Wraps body in the root element with the template namespace and Access='AllUsers'.
		/// Attributes are inserted as they stand, so callers pass extra ones such as Url or
		/// Priority. Several fixtures change access by replacing the literal text
		/// "Access='AllUsers'", which only works while this spelling, with single quotes, stays
		/// exactly as written here.
		/// </summary>
		public static string Template(string attributes, string body)
		{
			return "<Template xmlns='http://telvato.com/suite' Access='AllUsers' " + attributes + ">" + body + "</Template>";
		}

		/// <summary>
		/// Shortcut for a template whose body is a single Tutorial element holding the given
		/// statements.
		/// </summary>
		public static string Tutorial(string body)
		{
			return Template("", "<Tutorial>" + body + "</Tutorial>");
		}

		/// <summary>
		/// The shipped site/Configuration.xml with settings, handlers and other sections added.
		/// </summary>
		public static string Configuration(string settings, string handlers, string more = "")
		{
			// The shipped file is read again on every call, so each fixture starts from its
			// current content.
			var shipped = File.ReadAllText(Path.Combine(Repo.Root, "site", "Configuration.xml"));
			// Insertion relies on the closing tags being indented by exactly two spaces; if the
			// text is not found, Replace leaves the file unchanged and nothing is added. The extra
			// sections go right after the closing HttpHandlers tag, so they become siblings of it
			// under the root.
			return shipped.Replace("  </Settings>", settings + "\n  </Settings>").Replace("  </HttpHandlers>", handlers + "\n  </HttpHandlers>" + more);
		}

		public static string Setting(string name, string value)
		{
			// Name and value go into single-quoted attributes unescaped, so they must not contain
			// a single quote, a less-than sign or an ampersand.
			return "<Setting Name='" + name + "' Value='" + value + "'/>";
		}

		public static string Handler(string id, string url, string type, string more = "")
		{
			// Every handler is open to AllUsers; more carries extra attributes, for example
			// LogEnabled='N' or Cacheable='Y'.
			return "<HttpHandler ID='" + id + "' Url='" + url + "' ResponseType='" + type + "' Access='AllUsers' " + more + "/>";
		}

		/// <summary>
		/// Asks until the answer passes (a file change reaches the engine through a file watcher).
		/// </summary>
		public static Response Until(Func<Response> get, Func<Response, bool> done)
		{
			// The first call is made without waiting; after that there are at most 100 more calls,
			// 100 ms apart, so a change gets about ten seconds to arrive.
			var response = get();
			for (var i = 0; i < 100 && !done(response); i++)
			{
				Thread.Sleep(100);
				response = get();
			}
			// The last response is returned even when done never passed, so the caller's assertion
			// then fails on the real value rather than on a timeout.
			return response;
		}
	}

	public class HostingTests : IClassFixture<HostingTests.HostingSite>
	{
		/// <summary>
		/// Built once for the whole HostingTests class and disposed after its last fact, so every
		/// fact shares the same site, data file and log file.
		/// </summary>
		public class HostingSite : IDisposable
		{
			/// <summary>
			/// Content for the File template; written before the site is created so that file.xml
			/// points at an existing file.
			/// </summary>
			public readonly string DataFile = Path.GetTempFileName();
			/// <summary>
			/// Passed to the LogConnections setting; the logging fact reads it back after its
			/// requests.
			/// </summary>
			public readonly string LogFile = Path.GetTempFileName();
			/// <summary>
			/// Field initializers run before the constructor body, so the port is known when
			/// remote.xml is built; the remote fact listens on this same port.
			/// </summary>
			public readonly int Port = Repo.FreePort();
			public readonly Site Site;

			public HostingSite()
			{
				File.WriteAllText(DataFile, "file body");
				// The Quiet handler uses the same type as Version but sets LogEnabled='N', so
				// logging can be compared per handler. The UserExceptionHandlers section sends
				// user exceptions to /error.txt by default and Check exceptions to /check.txt?a=1,
				// which already has a query. secret.xml is turned into an AuthenticatedUsers
				// template and remote.xml reads from this fixture's port.
				Site = new Site(
					"Configuration.xml", Hosting.Configuration(
						Hosting.Setting("LogEnabled", "Y") + Hosting.Setting("LogAccessAttributes", "AllUsers") + Hosting.Setting("LogConnections", "text(filename=" + LogFile + ")") +
						Hosting.Setting("FrameVersion", "TEST"),
						Hosting.Handler("Version", "/version.sys", "Dralenex.System.Version, Dralenex.System") +
						Hosting.Handler("About", "/about.html", "Dralenex.Application.About, Dralenex.Application") +
						Hosting.Handler("IFrame", "/iframe.html", "Dralenex.System.IFrame, Dralenex.System") +
						Hosting.Handler("Unauthorized", "/unauthorized.sys", "Dralenex.System.HttpUnauthorizedError, Dralenex.System") +
						Hosting.Handler("Schema", "/Template.xsd", "Dralenex.System.TemplateSchema, Dralenex.System") +
						Hosting.Handler("Documentation", "/documentation[^?]*.html", "Dralenex.System.Documentation, Dralenex.System") +
						Hosting.Handler("Source", "/source.html", "Dralenex.Xml.Source, Dralenex.Xml") +
						Hosting.Handler("Quiet", "/quiet.sys", "Dralenex.System.Version, Dralenex.System", "LogEnabled='N'"),
						"\n  <UserExceptionHandlers Url='/error.txt'>\n    <UserExceptionHandler Type='Check' Url='/check.txt?a=1' />\n  </UserExceptionHandlers>"),
					"hello.xml", Hosting.Tutorial("<Print>Hello</Print>"),
					"secret.xml", Hosting.Tutorial("<Print>secret</Print>").Replace("Access='AllUsers'", "Access='AuthenticatedUsers'"),
					"checked.xml", Hosting.Tutorial("<Check Identifier='q' Required='True'/><Print>{q}</Print>"),
					"error.xml", Hosting.Tutorial("<Print>~Exception.GetType(__Exception)~: ~Exception.GetMessage(__Exception)~</Print>"),
					"check.xml", Hosting.Tutorial("<Print>~a~ ~Exception.GetType(__Exception)~</Print>"),
					"framed.xml", Hosting.Tutorial("<Frame Title='Framed title' SearchUrl='/hello.html'><Link Url='/parent.html' Description='Parent'/></Frame><Print>Body</Print>"),
					"plain.xml", Hosting.Tutorial("<Frame Menu='False' WindowTitle='Plain window'/><Print>Plain</Print>"),
					"images/toolbar_medium/source_enabled.gif", "GIF89a",
					"file.xml", Hosting.Template("", "<File PathAndFileName='" + DataFile + "' ContentType='text/csv'/>"),
					"missing.xml", Hosting.Template("", "<File PathAndFileName='" + DataFile + ".none'/>"),
					"go.xml", Hosting.Template("", "<Redirect Url='/hello.html?b=2'/>"),
					"away.xml", Hosting.Template("", "<Redirect Url='http://example.org/x.html?c=3' ForwardExtension='False' ForwardQueryString='False'/>"),
					"items.xml", Hosting.Template("", "<Xml><Element Name='items'><Element Name='item'><Attribute Name='n' Value='{1 + 1}'/><Text>one</Text></Element><Element Name='item'><Attribute Name='n' Value='3'/><Text>two</Text></Element></Element></Xml>"),
					"useitems.xml", Hosting.Tutorial("<Print>{['/items.xml']}</Print>"),
					"inc.xml", "<a><b x='1'>first</b><b x='2'>second</b></a>",
					"include.xml", Hosting.Template("", "<Dynamic><Element Name='Tutorial'><Element Name='Print'><Include FileName='inc.xml' XPath='/a/b[2]/text()'/></Element></Element></Dynamic>"),
					"includetemplate.xml", Hosting.Template("", "<Dynamic><Element Name='Tutorial'><Include.Template Url='/hello.xml' XPath='//ss:Print' XPathNamespacePrefix='ss'/></Element></Dynamic>"),
					"dynamic.xml", Hosting.Template("", "<Dynamic><Element Name='Tutorial'><Element Name='Print'><Text>made ~1 + q~</Text></Element></Element></Dynamic>"),
					"gen.xml", Hosting.Template("", "<Xml><Element Name='Template'><Attribute Name='xmlns' Value='http://telvato.com/suite'/><Attribute Name='Access' Value='AllUsers'/><Element Name='Tutorial'><Element Name='Print'><Text>generated</Text></Element></Element></Element></Xml>"),
					"fromurl.xml", Hosting.Template("", "<Dynamic Url='/gen.xml'/>"),
					"register.xml", Hosting.Tutorial("<Print>{Xml.DynamicTemplate('/gen.xml')}</Print>"),
					"select.xml", Hosting.Tutorial("<Script.XmlSelectNodes Path='{System.RootFilePath()}' FileName='inc.xml' XPath='/a/b'><Name Identifier='names'/><Attribute Name='x' Identifier='xs'/><Attribute Name='y' Default='{0}'/></Script.XmlSelectNodes><Print>~String.Join(',', names)~ ~String.Join(',', xs)~ ~y~</Print>"),
					"sub/selecttemplate.xml", Hosting.Tutorial("<Script.XmlSelectNodes.Template Template='/sub/selecttemplate.xml' XPath='/ss:Template'><Attribute Name='Access' Identifier='access'/></Script.XmlSelectNodes.Template><Print>{access}</Print>"),
					"params.xml", Hosting.Template("", "<Parameters AllowAny='False'><Parameter Name='a'/></Parameters><Tutorial><Print>~a~-~b~</Print></Tutorial>"),
					"anyparams.xml", Hosting.Template("", "<Parameters><Parameter Name='a'/></Parameters><Tutorial><Print>~a~-~b~</Print></Tutorial>"),
					"named.xml", Hosting.Template("Url='/named/page.txt'", "<Tutorial><Print>named</Print></Tutorial>"),
					"low.xml", Hosting.Template("Url='/hello.txt' Priority='-1'", "<Tutorial><Print>low</Print></Tutorial>"),
					"high.xml", Hosting.Template("Url='/named/page.txt' Priority='1'", "<Tutorial><Print>high</Print></Tutorial>"),
					"remote.xml", Hosting.Tutorial("<Script.XmlSelectNodes Url='http://127.0.0.1:" + Port + "/data.xml?x=1' XPath='/r/v'><Attribute Name='k' Identifier='k'/></Script.XmlSelectNodes><Print>{k}</Print>"),
					"gzip.xml", Hosting.Tutorial("<Print>zipped text</Print>").Replace("Access='AllUsers'", "Access='AllUsers' Cacheable='Y'"));
			}

			/// <summary>
			/// Removes both temporary files; the site's own folder is left to Site.
			/// </summary>
			public void Dispose()
			{
				File.Delete(DataFile);
				File.Delete(LogFile);
			}
		}

		readonly HostingSite _Fixture;
		readonly Site _Site;

		public HostingTests(HostingSite site)
		{
			_Fixture = site;
			_Site = site.Site;
		}

		/// <summary>
		/// Each assertion pins one routing rule: a PUT gets 405, the root redirects with 302 to
		/// /home.html, and a space in the path is replaced by an underscore while the query is
		/// kept. A path without an extension is refused with 403, unknown extensions and unknown
		/// method calls after a semicolon get 404, and HEAD is answered with 200.
		/// </summary>
		[Fact]
		public void RoutingAnswersMethodsDefaultPageSpacesMethodCallsAndErrors()
		{
			Assert.Equal(405, _Site.Send("PUT", "/hello.txt").Status);
			var root = _Site.Get("/");
			Assert.Equal(302, root.Status);
			Assert.Equal("/home.html", root.RedirectUrl);
			var spaced = _Site.Get("/hel lo.txt?a=1");
			Assert.Equal(302, spaced.Status);
			Assert.Equal("/hel_lo.txt?a=1", spaced.RedirectUrl);
			Assert.Equal(403, _Site.Get("/hello").Status);
			Assert.Equal(401, _Site.Get("/unauthorized.sys").Status);
			Assert.Equal(404, _Site.Get("/hello.pdf").Status);
			Assert.Equal(404, _Site.Get("/version.sys;Nothing").Status);
			Assert.Equal(200, _Site.Send("HEAD", "/hello.txt").Status);
		}

		/// <summary>
		/// An anonymous request for the AuthenticatedUsers page must not fail outright but redirect
		/// with 303 to the configured page, with the exception passed as __Exception.
		/// </summary>
		[Fact]
		public void UserExceptionsGoToTheirConfiguredPages()
		{
			var secret = _Site.Get("/secret.txt");
			Assert.Equal(303, secret.Status);
			Assert.StartsWith("/error.txt?__Exception=", secret.RedirectUrl);
			Assert.Equal("Unauthorized: You are not authorized to access this page.", _Site.Get(secret.RedirectUrl).Text.Trim());
			// A missing required q raises a Check exception, so the Check handler's Url is used;
			// because it already holds a=1 the exception is appended with an ampersand, and the
			// page then prints "1 Check".
			var check = _Site.Get("/checked.txt");
			Assert.StartsWith("/check.txt?a=1&__Exception=", check.RedirectUrl);
			Assert.Equal("1 Check", _Site.Get(check.RedirectUrl).Text.Trim());
			// With this header the redirect is switched off and the user exception shows up in the
			// response error instead.
			var raw = _Site.Get("/secret.txt", new string[0], "X-User-Exception-Handler: disable");
			Assert.Contains("UserException", raw.Error);
		}

		/// <summary>
		/// Both requests complete before the log is read, so their entries are already written; the
		/// query string is expected to appear in the log as well.
		/// </summary>
		[Fact]
		public void LogWritesRequestsOfLoggedHandlers()
		{
			_Site.Get("/quiet.sys");
			_Site.Get("/hello.txt?logged=1");
			var log = File.ReadAllText(_Fixture.LogFile);
			Assert.Contains("/hello.txt?logged=1", log);
			Assert.DoesNotContain("/quiet.sys", log);
		}

		[Fact]
		public void VersionAndAboutAnswer()
		{
			// The expected version is the newest last-write time among the site's bin files,
			// formatted as year.month.day from the UTC time.
			var newest = Directory.GetFiles(Path.Combine(_Site.Root, "bin")).Max(f => File.GetLastWriteTimeUtc(f));
			Assert.Equal(newest.ToString("yyyy.MM.dd"), _Site.Get("/version.sys").Text.Trim());
			Assert.Contains("Copyright (C) 2006-" + DateTime.Today.Year + " Contoso Software, LLC.", _Site.Get("/about.html").Text);
		}

		[Fact]
		public void IFrameReturnsTheInnerPageWithoutItsFrame()
		{
			// The query of /iframe.html is the inner page's URL; the inner page comes back as
			// plain text without its frame HTML.
			var inner = _Site.Get("/iframe.html?/framed.html");
			Assert.StartsWith("text/plain", inner.ContentType);
			Assert.StartsWith("Body", inner.Text);
			Assert.DoesNotContain("<html", inner.Text);
			// An iframe whose inner URL, with ? and / percent-encoded, is again the iframe page is
			// refused with 404.
			Assert.Equal(404, _Site.Get("/iframe.html?/iframe.html%3f%2fhello.html").Status);
		}

		[Fact]
		public void FrameDrawsHeaderMenuAndContextInItsStyles()
		{
			// Frame.Style in the query picks the style. The Dralenex style adds a title suffix,
			// the FrameVersion setting (TEST), a breadcrumb from Home through the Link element to
			// the page, and menu links that carry the style and _Extension forward.
			var page = _Site.Get("/framed.html?Frame.Style=Dralenex").Text;
			Assert.Contains("<title>Framed title - dralenex/gov</title>", page);
			Assert.Contains("<div class=\"frame-version\">&nbsp;TEST&nbsp;", page);
			Assert.Contains("<a href=\"/home.html\">Home</a>&nbsp;&nbsp;>&nbsp;<a href=\"/parent.html\">Parent</a>&nbsp;&nbsp;>&nbsp;<a href=\"/framed.html\">Framed title</a>", page);
			Assert.Contains("<a class=\"frame-menu-item\" href=\"/hello.html?Frame.Style=Dralenex&amp;_Extension=.html\"", page);
			// The source icon exists because the fixture wrote
			// images/toolbar_medium/source_enabled.gif; its link carries a 14-digit number after
			// the question mark.
			Assert.Matches("<a class=\"frame-menu-item\" href=\"/source.html\\?Template=/framed.xml\" title=\"View template source code\" target=\"\"><img class=\"frame-menu-item\" src=\"/images/toolbar_medium/source_enabled.gif\\?\\d{14}\"", page);
			Assert.Contains("<img class=\"frame-menu-item-disabled\" src=\"/images/toolbar_medium/map_disabled.gif\">", page);
			// With Menu='False' the menu area is drawn empty, and WindowTitle replaces the browser
			// title.
			var plain = _Site.Get("/plain.html?Frame.Style=Dralenex").Text;
			Assert.Contains("class=\"frame-menu-empty dock-left\"", plain);
			Assert.Contains("<title>Plain window</title>", plain);
			Assert.Contains("<meta name=\"viewport\"", _Site.Get("/framed.html?Frame.Style=Datapp").Text);
			// Style None leaves only the page body; with no style given the page carries no frame
			// header.
			Assert.Equal("Body", _Site.Get("/framed.html?Frame.Style=None").Text.Trim());
			Assert.DoesNotContain("frame-header", _Site.Get("/framed.html").Text);
		}

		[Fact]
		public void SchemaAndDocumentationPagesDescribeTemplatesAndFunctions()
		{
			// The schema is served as XML and declares the Tutorial element; the documentation
			// pages link statements, describe functions and offer a test form for a function.
			var xsd = _Site.Get("/Template.xsd");
			Assert.StartsWith("text/xml", xsd.ContentType);
			Assert.Contains("name=\"Tutorial\"", xsd.Text);
			Assert.Contains("<a href=\"/documentation/template/Tutorial/Print/details.html\">Print</a>", _Site.Get("/documentation/template/Tutorial/details.html").Text);
			Assert.Contains("Given a value, returns the number of characters in the string value.", _Site.Get("/documentation/function/String/Length/details.html").Text);
			Assert.Contains("<form method=\"get\">", _Site.Get("/documentation/function/String/Length/test.html?value=abc").Text);
			Assert.Contains("<a href=\"/documentation/template/System/Check/details.html\">System.Check</a>", _Site.Get("/documentation.html").Text);
		}

		[Fact]
		public void FileTemplateSendsTheDiskFile()
		{
			// The File template answers any extension with the disk file and the ContentType named
			// in the template; a missing file gives 500.
			var file = _Site.Get("/file.anything");
			Assert.StartsWith("text/csv", file.ContentType);
			Assert.Equal("file body", file.Text);
			Assert.Equal(500, _Site.Get("/missing.txt").Status);
		}

		[Fact]
		public void RedirectTemplateForwardsExtensionAndQuery()
		{
			// A local redirect answers 303 and appends the incoming query after the target's own:
			// b=2 then a=1. With ForwardExtension and ForwardQueryString off, the target is used
			// unchanged.
			var local = _Site.Get("/go.txt?a=1");
			Assert.Equal(303, local.Status);
			Assert.Equal("/hello.txt?b=2&a=1", local.RedirectUrl);
			Assert.Equal("http://example.org/x.html?c=3", _Site.Get("/away.txt?a=1").RedirectUrl);
		}

		[Fact]
		public void XmlTemplateAnswersExecuteUrl()
		{
			// useitems.xml runs /items.xml through the {['...']} expression and prints the result;
			// the attribute value {1 + 1} must come out as 2.
			var text = _Site.Get("/useitems.txt").Text;
			Assert.Contains("<item n=\"2\">one</item>", text);
			Assert.Contains("<item n=\"3\">two</item>", text);
		}

		[Fact]
		public void IncludeCopiesNodesFromAFileAndFromATemplate()
		{
			// The XPath /a/b[2]/text() picks the text of the second b element of inc.xml,
			// "second"; the template include maps the ss prefix to the template namespace to copy
			// the Print element of hello.xml.
			Assert.Equal("second", _Site.Get("/include.txt").Text.Trim());
			Assert.Equal("Hello", _Site.Get("/includetemplate.txt").Text.Trim());
		}

		[Fact]
		public void ScriptXmlSelectNodesBindsNamesAttributesAndDefaults()
		{
			// For the two b elements of inc.xml, names gets "b,b" and xs gets "1,2"; neither has a
			// y attribute, so y takes its Default {0}, giving "b,b 1,2 0".
			Assert.Equal("b,b 1,2 0", _Site.Get("/select.txt").Text.Trim());
			// The template reads its own root element and prints its Access attribute.
			Assert.Equal("AllUsers", _Site.Get("/sub/selecttemplate.txt").Text.Trim());
		}

		[Fact]
		public void DynamicTemplatesRunAndShowTheirSource()
		{
			// The Dynamic body is built first and then run, so ~1 + q~ with q=2 prints "made 3".
			Assert.Equal("made 3", _Site.Get("/dynamic.txt?q=2").Text.Trim());
			Assert.Equal("generated", _Site.Get("/fromurl.txt").Text.Trim());
			// The template generated from /gen.xml answers .txt but not .pdf.
			Assert.Equal(404, _Site.Get("/fromurl.pdf").Status);
			// The source page shows the template built for the DynamicUrl request, so q=5 shows
			// "made 6", HTML-escaped.
			Assert.Contains("&lt;Print&gt;made 6&lt;/Print&gt;", _Site.Get("/source.html?Template=/dynamic.xml&DynamicUrl=%2fdynamic.txt%3fq%3d5").Text);
			Assert.Contains("&lt;Print&gt;Hello&lt;/Print&gt;", _Site.Get("/source.html?Template=/hello.xml").Text);
			// In the framed page's source link the DynamicUrl keeps / and ? but encodes = as %3d
			// and & as %26.
			Assert.Contains("href=\"/source.html?Template=/dynamic.xml&amp;DynamicUrl=/dynamic.html?Frame.Style%3dDralenex%26q%3d2\"", _Site.Get("/dynamic.html?Frame.Style=Dralenex&q=2").Text);
		}

		[Fact]
		public void DynamicTemplateRegistersATempHandler()
		{
			// Xml.DynamicTemplate answers a path under /temp ending in .xml; requesting the same
			// name with .txt runs the generated template, and an unknown name under /temp gives
			// 404.
			var path = _Site.Get("/register.txt").Text.Trim();
			Assert.Matches("^/temp/[-_A-Za-z0-9=]+\\.xml$", path);
			Assert.Equal("generated", _Site.Get(Path.ChangeExtension(path, ".txt")).Text.Trim());
			Assert.Equal(404, _Site.Get("/temp/none.txt").Status);
		}

		[Fact]
		public void TemplateUrlPriorityAndParameters()
		{
			// named.xml and high.xml both claim /named/page.txt and the one with Priority 1
			// answers; low.xml claims /hello.txt with Priority -1 and hello.xml still answers.
			Assert.Equal("high", _Site.Get("/named/page.txt").Text.Trim());
			Assert.Equal("Hello", _Site.Get("/hello.txt").Text.Trim());
			// With AllowAny='False' the undeclared b is dropped and prints empty, giving "1-";
			// without it b passes through, giving "1-2".
			Assert.Equal("1-", _Site.Get("/params.txt?a=1&b=2").Text.Trim());
			Assert.Equal("1-2", _Site.Get("/anyparams.txt?a=1&b=2").Text.Trim());
		}

		[Fact]
		public void ResponsesAreCompressedAndCachedAsAsked()
		{
			// With both encodings offered the body is gzip, and the Cacheable template gets a
			// one-hour private max-age.
			var gzip = _Site.Get("/gzip.txt", new string[0], "Accept-Encoding: deflate, gzip");
			Assert.Equal("zipped text", Inflate(new GZipStream(new MemoryStream(gzip.Bytes), CompressionMode.Decompress)).Trim());
			Assert.Equal("private, max-age=3600", gzip.CacheControl);
			// With only deflate offered the body is deflate, and a template that is not cacheable
			// gets max-age=0.
			var deflate = _Site.Get("/hello.txt", new string[0], "Accept-Encoding: deflate");
			Assert.Equal("Hello", Inflate(new DeflateStream(new MemoryStream(deflate.Bytes), CompressionMode.Decompress)).Trim());
			Assert.Equal("private, max-age=0", deflate.CacheControl);
		}

		/// <summary>
		/// Reads the decompressed stream to its end as text; disposing the reader also disposes the
		/// stream.
		/// </summary>
		static string Inflate(Stream stream)
		{
			using (var reader = new StreamReader(stream))
				return reader.ReadToEnd();
		}

		[Fact]
		public void RemoteUrlsAreFetched()
		{
			// The listener takes the port the fixture put into remote.xml.
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + _Fixture.Port + "/");
			listener.Start();
			try
			{
				// The context is requested before the page is fetched, so the engine's request is
				// served. Only this one request is answered: the continuation writes a small XML
				// body, closes the response and returns the requested path and query.
				var serving = listener.GetContextAsync().ContinueWith(t =>
				{
					var body = Encoding.UTF8.GetBytes("<r><v k='remote'/></r>");
					t.Result.Response.OutputStream.Write(body, 0, body.Length);
					t.Result.Response.Close();
					return t.Result.Request.Url.PathAndQuery;
				});
				Assert.Equal("remote", _Site.Get("/remote.txt").Text.Trim());
				// Result waits for the continuation; the engine must have asked for exactly
				// /data.xml?x=1.
				Assert.Equal("/data.xml?x=1", serving.Result);
			}
			finally
			{
				// Stopping in finally frees the port even when an assertion fails.
				listener.Stop();
			}
		}
	}
}

namespace Dralenex.Tests
{
	/// <summary>
	/// Static resources (root, embedded, zip; combined, versioned, resized), the Binaries package and the Reset handler.
	/// </summary>
	public class StaticResourceTests : IClassFixture<StaticResourceTests.StaticSite>
	{
		// A 4x2 red PNG.
		const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR4nGP4z8AARwzIHABvqgf5gNwAKAAAAABJRU5ErkJggg==";

		/// <summary>
		/// Files that cannot be given as text, the PNG and the zip, are written by the delegate
		/// into the site root. The handlers serve any .xsd as cacheable XML, the Binaries package
		/// and Reset. The bin files are there to check which ones the package takes, and cached.xml
		/// prints a new String.Unique value on every run it is not served from the cache.
		/// </summary>
		public class StaticSite
		{
			public readonly Site Site = new Site(root =>
				{
					File.WriteAllBytes(Path.Combine(root, "images", "red.png"), Convert.FromBase64String(Png));
					using (var zip = new ZipFile())
					{
						// The entry path inside the zip is the URL path it is served under.
						zip.AddEntry("packed/z.js", Encoding.ASCII.GetBytes("var z = 26;"));
						zip.Save(Path.Combine(root, "pack.zip"));
					}
				},
				"Configuration.xml", Hosting.Configuration("",
					Hosting.Handler("Xsd", "/[^?]*.xsd", "Dralenex.System.Xml, Dralenex.System", "Cacheable='Y'") +
					Hosting.Handler("Binaries", "/binaries.zip", "Dralenex.System.Binaries, Dralenex.System") +
					Hosting.Handler("Reset", "/reset.sys", "Dralenex.System.Reset, Dralenex.System")),
				"images/keep.txt", "",
				"a.js", "var a = 1;",
				"styles/b.css", "b { }",
				"web.config.default", "<configuration />",
				"bin/Custom.txt", "custom",
				"bin/notes.txt", "notes",
				"bin/x.pdb", "symbols",
				"cached.xml", Hosting.Tutorial("<Print>{String.Unique()}</Print>").Replace("Access='AllUsers'", "Access='AllUsers' Cacheable='Y'"),
				"usecached.xml", Hosting.Tutorial("<Print>{['/cached.txt']}</Print>"));
		}

		readonly Site _Site;

		public StaticResourceTests(StaticSite site)
		{
			_Site = site.Site;
		}

		[Fact]
		public void StaticResourcesComeFromRootEmbeddedAndZipFiles()
		{
			// a.js comes from the site root and z.js from the zip; Configuration.xsd is not
			// written into the site, yet it is served through the cacheable Xsd handler with the
			// query ?1 present.
			Assert.Equal("var a = 1;", _Site.Get("/a.js").Text);
			Assert.Equal("var z = 26;", _Site.Get("/packed/z.js").Text);
			var xsd = _Site.Get("/Configuration.xsd?1");
			Assert.StartsWith("text/xml", xsd.ContentType);
			Assert.Contains("http://telvato.com/suite/configuration", xsd.Text);
			Assert.Equal("private, max-age=3600", xsd.CacheControl);
			Assert.Equal(404, _Site.Get("/none.js").Status);
		}

		[Fact]
		public void CombinedResourcesComeInOneResponse()
		{
			// The combine.js query lists resource paths separated by &, each of which may carry
			// its own ?version. The answer joins them, each followed by a newline; a missing
			// resource or one of another type, here a stylesheet, gives 404 for the whole request.
			var combined = _Site.Get("/combine.js?/a.js&/packed/z.js?2");
			Assert.StartsWith("text/javascript", combined.ContentType);
			Assert.Equal("var a = 1;\nvar z = 26;\n", combined.Text);
			Assert.Equal(404, _Site.Get("/combine.js?/a.js&/none.js").Status);
			Assert.Equal(404, _Site.Get("/combine.js?/a.js&/styles/b.css").Status);
		}

		[Fact]
		public void ImagesAreResized()
		{
			// Without a size the PNG comes back byte for byte.
			var original = _Site.Get("/images/red.png");
			Assert.Equal("image/png", original.ContentType);
			Assert.Equal(Convert.FromBase64String(Png), original.Bytes);
			// Width=2 halves the width and the height follows the ratio, so 4x2 becomes 2x1.
			// Width=9 does not enlarge and stays 4x2, and Height=1 again gives 2x1.
			var half = _Site.Get("/images/red.png?Width=2");
			Assert.Equal("image/png", half.ContentType);
			Assert.Equal(new[] { 2, 1 }, Size(half.Bytes));
			Assert.Equal(new[] { 4, 2 }, Size(_Site.Get("/images/red.png?Width=9").Bytes));
			Assert.Equal(new[] { 2, 1 }, Size(_Site.Get("/images/red.png?Height=1").Bytes));
		}

		/// <summary>
		/// A PNG starts with an 8-byte signature followed by the IHDR chunk's 4-byte length and
		/// 4-byte type, so width is the big-endian integer in bytes 16 to 19 and height in bytes 20
		/// to 23. The array needs at least 24 bytes.
		/// </summary>
		static int[] Size(byte[] png)
		{
			return new[] { png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23] };
		}

		[Fact]
		public void BinariesZipHoldsTheDeploymentPackage()
		{
			// The package holds the engine DLL and notes.txt from bin but neither Custom.txt nor
			// the .pdb file, and it also holds Template.xsd.
			var response = _Site.Get("/binaries.zip");
			Assert.Equal("application/octet-stream", response.ContentType);
			using (var zip = ZipFile.Read(new MemoryStream(response.Bytes)))
			{
				var names = zip.Entries.Select(e => e.FileName).ToList();
				Assert.Contains("bin/Dralenex.System.dll", names);
				Assert.Contains("bin/notes.txt", names);
				Assert.DoesNotContain("bin/Custom.txt", names);
				Assert.DoesNotContain("bin/x.pdb", names);
				Assert.Contains("Template.xsd", names);
				var config = new MemoryStream();
				// web.config is expected to be built from web.config.default; a leading byte order
				// mark is trimmed before comparing.
				zip["web.config"].Extract(config);
				Assert.Equal("<configuration />", Encoding.UTF8.GetString(config.ToArray()).TrimStart('\uFEFF'));
			}
		}

		[Fact]
		public void ResetDropsTheServerCache()
		{
			// Two equal reads of a page that prints a unique value show it came from the cache;
			// after Reset the value must change.
			var first = _Site.Get("/usecached.txt").Text;
			Assert.Equal(first, _Site.Get("/usecached.txt").Text);
			Assert.Equal(200, _Site.Get("/reset.sys").Status);
			Assert.NotEqual(first, _Site.Get("/usecached.txt").Text);
		}
	}
}

namespace Dralenex.Tests
{
	/// <summary>
	/// Alert mail on unhandled errors, taken by a pickup folder.
	/// </summary>
	public class AlertTests : IClassFixture<AlertTests.AlertSite>
	{
		/// <summary>
		/// Settings switch alerts on and send mail to a pickup folder that is unique to this run.
		/// The Exception-type handler turns failures into a redirect to /sorry.txt.
		/// </summary>
		public class AlertSite : IDisposable
		{
			public readonly string Pickup = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dralenex-pickup-" + Guid.NewGuid().ToString("N"))).FullName;
			public readonly Site Site;

			public AlertSite()
			{
				Site = new Site(
					"Configuration.xml", Hosting.Configuration(
						Hosting.Setting("AlertEnabled", "Y") + Hosting.Setting("NotifyFromAddress", "admin@example.org") +
						Hosting.Setting("NotifyCopyAddresses", "ops@example.org") + Hosting.Setting("NotifyPickupPath", Pickup),
						Hosting.Handler("Throw", "/throw.sys", "Dralenex.System.ThrowDralenexException, Dralenex.System"),
						"\n  <UserExceptionHandlers>\n    <UserExceptionHandler Type='Exception' Url='/sorry.txt' />\n  </UserExceptionHandlers>"),
					"sorry.xml", Hosting.Tutorial("<Print>sorry</Print>"),
					"bad.xml", Hosting.Tutorial("<Repeat Times=\"{'x'}\"><Print>a</Print></Repeat>"),
					"checked.xml", Hosting.Tutorial("<Check Identifier='q' Required='True'/><Print>{q}</Print>"));
			}

			public void Dispose()
			{
				// Deletes the folder together with every mail written into it.
				Directory.Delete(Pickup, true);
			}
		}

		readonly AlertSite _Fixture;

		public AlertTests(AlertSite site)
		{
			_Fixture = site;
		}

		string[] Mails(string subject)
		{
			// Every mail file in the folder is read, and those whose text holds the given subject
			// line are kept, so counts include all mails written so far by the shared fixture.
			return Directory.GetFiles(_Fixture.Pickup).Select(File.ReadAllText).Where(m => m.Contains("Subject: " + subject)).ToArray();
		}

		[Fact]
		public void UnhandledErrorsAreMailedAndShownAsUserExceptions()
		{
			// A thrown error still redirects with 303 to the Exception handler's page, and two
			// mails are written, one to the from address and one to the copy address, each with
			// the request path in its table.
			var failed = _Fixture.Site.Get("/throw.sys?a=1");
			Assert.Equal(303, failed.Status);
			Assert.StartsWith("/sorry.txt?__Exception=", failed.RedirectUrl);
			var mails = Mails("Internal Server Error");
			Assert.Equal(2, mails.Length);
			Assert.Single(mails, m => m.Contains("To: admin@example.org"));
			Assert.Single(mails, m => m.Contains("To: ops@example.org"));
			Assert.All(mails, m => Assert.Contains("<tr><td width=\"15%\">Path and Name<td width=\"85%\">/throw.sys", m));
			// 'x' cannot be the Repeat count, so the template fails; this again redirects and
			// gives two mails with its own subject.
			Assert.Equal(303, _Fixture.Site.Get("/bad.txt").Status);
			Assert.Equal(2, Mails("Dralenex Exception").Length);
			// A failed Check is a user exception: it is not mailed, so the number of files must
			// stay the same.
			var files = Directory.GetFiles(_Fixture.Pickup).Length;
			Assert.Equal("an unhandled user exception", _Fixture.Site.Get("/checked.txt").Reason);
			Assert.Equal(files, Directory.GetFiles(_Fixture.Pickup).Length);
		}
	}

	/// <summary>
	/// AspNetHost's error page and the replay of an engine exception. AspNetHost serves requests only behind its licence
	/// check, which stays; its error page is what it hands Host.ProcessRequest as the exception handler, and that is what
	/// these requests use in a host of their own over the site.
	/// </summary>
	public class ErrorPageTests : IClassFixture<ErrorPageTests.ErrorSite>
	{
		/// <summary>
		/// CreateApplicationHost builds a new ASP.NET application domain rooted at the site folder
		/// and returns a proxy to an ErrorPageHost created inside it.
		/// </summary>
		public class ErrorSite
		{
			public readonly Site Site = new Site(
				"Configuration.xml", Hosting.Configuration("",
					Hosting.Handler("Throw", "/throw.sys", "Dralenex.System.ThrowDralenexException, Dralenex.System")),
				"bad.xml", Hosting.Tutorial("<Repeat Times=\"{'x'}\"><Print>a</Print></Repeat>"));
			public readonly ErrorPageHost Host;

			public ErrorSite()
			{
				Host = (ErrorPageHost)ApplicationHost.CreateApplicationHost(typeof(ErrorPageHost), "/", Site.Root);
			}
		}

		readonly ErrorPageHost _Host;

		public ErrorPageTests(ErrorSite site)
		{
			_Host = site.Host;
		}

		[Fact]
		public void ErrorPageShowsMessagesDetailsAndAMailLink()
		{
			// Element 0 of the answer is the page and element 1 the handle. The page must show the
			// message, the inner messages, details and a mailto link whose subject and body are
			// URL-encoded.
			var page = _Host.Request("/bad.txt")[0];
			Assert.Contains("<body style=\"background-color: #B4E0B5\">", page);
			Assert.Contains("The system cannot process this request due to an invalid template attribute.</span>", page);
			Assert.Contains("Messages:<br>\n&nbsp;&bull;&nbsp;&nbsp;An error occurred while evaluating an attribute script.<br>", page);
			Assert.Matches("&nbsp;&bull;&nbsp;&nbsp;<b>[^<]*cannot be converted to a number[^<]*</b><br>", page);
			Assert.Contains("Details:<br>", page);
			Assert.Contains("<a href=\"mailto:?Subject=http%3a%2f%2flocalhost%2fbad.txt&Body=The%20system%20cannot%20process%20this%20request%20due%20to%20an%20invalid%20template%20attribute.%0d%0a", page);
			Assert.Contains(">\nEmail this error\n</a>", page);
		}

		[Fact]
		public void ThrowDralenexExceptionReplaysAnEngineException()
		{
			// The handle of the engine exception from bad.txt, passed to throw.sys as __Exception,
			// makes it raise that exception again: same handle, same message.
			var handle = _Host.Request("/bad.txt")[1];
			var replay = _Host.Request("/throw.sys?__Exception=" + handle);
			Assert.Equal(handle, replay[1]);
			Assert.Contains("due to an invalid template attribute.", replay[0]);
		}
	}

	/// <summary>
	/// Runs a request as AspNetHost does once past its licence check: engine errors go to AspNetHost's own error page.
	/// Answers the page and the handle of the engine exception, if any.
	/// </summary>
	public sealed class ErrorPageHost : MarshalByRefObject
	{
		/// <summary>
		/// A null lease keeps the remoting proxy held by the fixture alive for as long as the tests
		/// run.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Builds the request and its context, then binds AspNetHost's private static
		/// __HandleException as the HandleException delegate through reflection; CreateDelegate
		/// throws if that method's signature differs. The wrapper passed to ProcessRequest records
		/// the handle when the exception is a DralenexException, otherwise it stays null, and then
		/// renders the error page. Flush moves the buffered output into the worker request, whose
		/// stream is decoded as UTF-8. HttpContext.Current is set only for the call.
		/// </summary>
		public string[] Request(string url)
		{
			var request = new TestWorkerRequest("GET", url, new string[0], null, null);
			var context = new HttpContext(request);
			var errorPage = (Host.Host.HandleException)Delegate.CreateDelegate(typeof(Host.Host.HandleException),
				typeof(Host.Host).Assembly.GetType("Dralenex.Host.AspNetHost").GetMethod("__HandleException", BindingFlags.NonPublic | BindingFlags.Static));
			string handle = null;
			HttpContext.Current = context;
			Host.Host.ProcessRequest("/", HttpRuntime.AppDomainAppPath, context, exception =>
			{
				handle = (exception as Dralenex.System.DralenexException)?.Handle;
				errorPage(exception);
			});
			context.Response.Flush();
			HttpContext.Current = null;
			return new[] { Encoding.UTF8.GetString(request.ResponseStream.ToArray()), handle };
		}
	}

	/// <summary>
	/// Configure writing Configuration.xml and Passwords.xml, and configuration reloaded on a file change.
	/// </summary>
	public class ConfigureTests : IClassFixture<ConfigureTests.ConfigureSite>
	{
		/// <summary>
		/// The DataProviders section declares the ODBC provider that the DataSource post names by
		/// Type=Odbc.
		/// </summary>
		public class ConfigureSite
		{
			public readonly Site Site = new Site(
				"Configuration.xml", Hosting.Configuration("",
					Hosting.Handler("Configure", "/configure.sys", "Dralenex.System.Configure, Dralenex.System"),
					"\n  <DataProviders>\n    <DataProvider Name='System.Data.Odbc' Assembly='System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089' ConnectionType='System.Data.Odbc.OdbcConnection' ConnectionStringBuilderType='System.Data.Odbc.OdbcConnectionStringBuilder' />\n  </DataProviders>"),
				"greet.xml", Hosting.Tutorial("<Print>{Settings.Greeting}</Print>"),
				"changing.xml", Hosting.Tutorial("<Print>before</Print>"));
		}

		readonly Site _Site;

		public ConfigureTests(ConfigureSite site)
		{
			_Site = site.Site;
		}

		[Fact]
		public void ConfigureWritesSettingsDataSourcesAndPasswords()
		{
			// A saved setting reaches the engine through the file watcher, so the page is polled
			// until it prints Hi.
			Assert.Equal(200, _Site.Post("/configure.sys;Setting", "Name=Greeting&Value=Hi").Status);
			Assert.Equal("Hi", Hosting.Until(() => _Site.Get("/greet.txt"), r => r.Text.Trim() == "Hi").Text.Trim());
			// With RedirectUrl in the query the post answers 303 to that URL; the encoded
			// Dsn%3Dmain is stored as Dsn=main.
			var redirected = _Site.Post("/configure.sys;DataSource?RedirectUrl=/greet.html", "Name=Main&ConnectionString=Dsn%3Dmain&Type=Odbc&TransactionIsolationLevel=Serializable");
			Assert.Equal(303, redirected.Status);
			Assert.Equal("/greet.html", redirected.RedirectUrl);
			Assert.Equal(200, _Site.Post("/configure.sys;Password", "Name=Db&Password=secret&Type=Hashed").Status);
			var configuration = new XmlDocument();
			configuration.Load(Path.Combine(_Site.Root, "Configuration.xml"));
			// The new DataSources element must be the first child of the root, before Settings.
			var first = (XmlElement)configuration.DocumentElement.FirstChild;
			Assert.Equal("DataSources", first.LocalName);
			Assert.Equal("Dsn=main", ((XmlElement)first.FirstChild).GetAttribute("ConnectionString"));
			Assert.Equal("Settings", first.NextSibling.LocalName);
			var passwords = new XmlDocument();
			passwords.Load(Path.Combine(_Site.Root, "Passwords.xml"));
			// The password is stored hashed with a salt, never as the posted text.
			var password = (XmlElement)passwords.DocumentElement.FirstChild;
			Assert.Equal("HashedPassword", password.LocalName);
			Assert.NotEqual("", password.GetAttribute("Salt"));
			Assert.NotEqual("secret", password.GetAttribute("Value"));
			// A missing Name and an unknown password Type both fail as user exceptions with their
			// messages.
			var missing = _Site.Post("/configure.sys;Setting", "Value=x");
			Assert.Equal("an unhandled user exception", missing.Reason);
			Assert.Contains("Name is required.", missing.Error);
			Assert.Contains("Type is not valid.", _Site.Post("/configure.sys;Password", "Name=Db&Password=x&Type=Clear").Error);
		}

		[Fact]
		public void ChangedFilesReloadTheConfiguration()
		{
			// Written files reach the engine through the file watcher, so both the changed and the
			// new template are polled; the new page is polled until its status is 200.
			Assert.Equal("before", _Site.Get("/changing.txt").Text.Trim());
			_Site.Write("changing.xml", Hosting.Tutorial("<Print>after</Print>"));
			Assert.Equal("after", Hosting.Until(() => _Site.Get("/changing.txt"), r => r.Text.Trim() == "after").Text.Trim());
			_Site.Write("added.xml", Hosting.Tutorial("<Print>added</Print>"));
			Assert.Equal("added", Hosting.Until(() => _Site.Get("/added.txt"), r => r.Status == 200).Text.Trim());
		}
	}
}
