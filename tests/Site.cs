using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Dralenex.Host;

namespace Dralenex.Tests
{
	/// <summary>
	/// A site folder (the shipped site/ files, the built assemblies in bin/ and the files a test gives) served in its own
	/// ASP.NET domain; requests run through Dralenex.Host.Host.ProcessRequest with the host's HostWorkerRequest.
	/// </summary>
	public sealed class Site
	{
		public readonly string Root;
		readonly SiteHost _Host;

		public Site(params string[] pathsAndTexts) : this(null, pathsAndTexts)
		{
		}

		/// <summary>
		/// A site whose folder the caller also lays (binary files...) before it starts.
		/// </summary>
		public Site(Action<string> lay, params string[] pathsAndTexts)
		{
			Root = Path.Combine(Path.GetTempPath(), "dralenex-" + Guid.NewGuid().ToString("N"));
			var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
			foreach (var file in Directory.GetFiles(Path.Combine(Repo.Root, "site")))
				File.Copy(file, Path.Combine(Root, Path.GetFileName(file)));
			foreach (var file in Directory.GetFiles(Path.Combine(Repo.Root, "build", "Debug")))
				if (file.EndsWith(".dll") || file.EndsWith(".exe"))
					File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
			File.Copy(typeof(SiteHost).Assembly.Location, Path.Combine(bin, Path.GetFileName(typeof(SiteHost).Assembly.Location)));
			for (var i = 0; i < pathsAndTexts.Length; i += 2)
				Write(pathsAndTexts[i], pathsAndTexts[i + 1]);
			lay?.Invoke(Root);
			_Host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", Root);
		}

		public void Write(string path, string text)
		{
			path = Path.Combine(Root, path.TrimStart('/'));
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		public Response Get(string url, params string[] cookies)
		{
			return _Host.Request("GET", url, cookies, null, null);
		}

		/// <summary>
		/// Posts a form body ("name=value&amp;name=value", URL-encoded) with the given cookies and "Name: value" headers.
		/// </summary>
		public Response Post(string url, string form, string[] cookies = null, params string[] headers)
		{
			return _Host.Request("POST", url, cookies ?? new string[0], headers, form);
		}

		public Response Get(string url, string[] cookies, params string[] headers)
		{
			return _Host.Request("GET", url, cookies, headers, null);
		}

		/// <summary>
		/// Sends a request with any verb (PUT, DELETE...) and "Name: value" headers.
		/// </summary>
		public Response Send(string method, string url, params string[] headers)
		{
			return _Host.Request(method, url, new string[0], headers, null);
		}

		/// <summary>
		/// Posts a body the test builds (a multipart upload, for example) with its content type.
		/// </summary>
		public Response Post(string url, byte[] body, string contentType)
		{
			return _Host.Request("POST", url, new string[0], new[] { "Content-Type: " + contentType }, null, body);
		}
	}

	[Serializable]
	public sealed class Response
	{
		public int Status;
		public string ContentType;
		public string CacheControl;
		public string RedirectUrl;
		public byte[] Bytes;
		public string[] Cookies;
		public string Error;
		public string Reason;

		public string Text
		{
			get { return Encoding.UTF8.GetString(Bytes); }
		}
	}

	public sealed class SiteHost : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public Response Request(string method, string url, string[] cookies, string[] headers, string form, byte[] body = null)
		{
			var request = new TestWorkerRequest(method, url, cookies, headers, form, body);
			var context = new HttpContext(request);
			var response = new Response();
			// As ASP.NET does, the request's context is the current one while it runs.
			HttpContext.Current = context;
			Host.Host.ProcessRequest("/", HttpRuntime.AppDomainAppPath, context, exception =>
			{
				response.Error = exception.ToString();
				response.Reason = (string)exception.Data["Reason"];
			});
			HttpContext.Current = null;
			response.Status = request.StatusCode;
			response.ContentType = request.ContentType?.ToString();
			response.CacheControl = request.CacheControl;
			response.RedirectUrl = request.RedirectUrl;
			response.Bytes = request.ResponseStream.ToArray();
			response.Cookies = new List<string>(request.ResponseCookies).ToArray();
			return response;
		}
	}

	/// <summary>
	/// The host's own worker request with a verb, "Name: value" headers and a URL-encoded form body (or a body of
	/// the type its Content-Type header names) added.
	/// </summary>
	sealed class TestWorkerRequest : HostWorkerRequest
	{
		readonly string _Method;
		readonly string[] _Headers;
		readonly byte[] _Form;

		public TestWorkerRequest(string method, string url, string[] cookies, string[] headers, string form, byte[] body = null) : base(url, cookies)
		{
			_Method = method;
			_Headers = headers ?? new string[0];
			_Form = form == null ? body : Encoding.UTF8.GetBytes(form);
		}

		public override string GetHttpVerbName()
		{
			return _Method;
		}

		/// <summary>
		/// The application and its folder, as an ASP.NET host gives them (Mono's base answers null, which its
		/// configuration lookups through the current context can't take).
		/// </summary>
		public override string GetAppPath()
		{
			return "/";
		}

		public override string GetAppPathTranslated()
		{
			return HttpRuntime.AppDomainAppPath;
		}

		public override string MapPath(string virtualPath)
		{
			return Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('/'));
		}

		public override byte[] GetPreloadedEntityBody()
		{
			return _Form ?? base.GetPreloadedEntityBody();
		}

		/// <summary>
		/// A browser on this machine: the host's own request gives its URL's host name, "localhost", here.
		/// </summary>
		public override string GetRemoteAddress()
		{
			return "127.0.0.1";
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return true;
		}

		public override string GetKnownRequestHeader(int index)
		{
			if (_Form != null && index == HeaderContentType)
				return GetUnknownRequestHeader("Content-Type") ?? "application/x-www-form-urlencoded";
			if (_Form != null && index == HeaderContentLength)
				return _Form.Length.ToString();
			var name = GetKnownRequestHeaderName(index);
			foreach (var header in _Headers)
				if (header.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
					return header.Substring(name.Length + 1).Trim();
			return base.GetKnownRequestHeader(index);
		}

		public override string GetUnknownRequestHeader(string name)
		{
			foreach (var header in _Headers)
				if (header.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
					return header.Substring(name.Length + 1).Trim();
			return null;
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			var headers = new List<string[]>();
			foreach (var header in _Headers)
			{
				var name = header.Substring(0, header.IndexOf(':'));
				if (GetKnownRequestHeaderIndex(name) < 0)
					headers.Add(new[] { name, header.Substring(name.Length + 1).Trim() });
			}
			return headers.ToArray();
		}
	}
}
