using System;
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

		public Site(params string[] pathsAndTexts)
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
			return _Host.Get(url, cookies);
		}
	}

	[Serializable]
	public sealed class Response
	{
		public int Status;
		public string ContentType;
		public string RedirectUrl;
		public byte[] Bytes;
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

		public Response Get(string url, string[] cookies)
		{
			var request = new HostWorkerRequest(url, cookies);
			var context = new HttpContext(request);
			var response = new Response();
			Host.Host.ProcessRequest("/", HttpRuntime.AppDomainAppPath, context, exception =>
			{
				response.Error = exception.ToString();
				response.Reason = (string)exception.Data["Reason"];
			});
			response.Status = request.StatusCode;
			response.ContentType = request.ContentType?.ToString();
			response.RedirectUrl = request.RedirectUrl;
			response.Bytes = request.ResponseStream.ToArray();
			return response;
		}
	}
}
