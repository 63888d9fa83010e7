using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace Dralenex.Host
{
	/// <summary>
	/// The command-line start: ss.exe "url" outputFile|nul ["name=value&amp;name=value"]. It runs the URL through the
	/// engine in an ASP.NET domain rooted at the folder above its own bin folder and writes the response body to the
	/// output file; a .mht file gets the page with its related resources.
	/// </summary>
	public class Program : MarshalByRefObject
	{
		static int Main(string[] args)
		{
			var bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
			var program = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", Path.GetDirectoryName(bin));
			return program.Run(args);
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public int Run(string[] args)
		{
			Host.WriteLicense(Write);
			var cookies = new Dictionary<string, string>();
			if (args.Length > 2)
				foreach (var cookie in args[2].Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
					cookies[cookie.Split('=')[0]] = cookie.Replace("%26", "&");
			var request = new HostWorkerRequest(args[0], cookies.Values);
			var context = new HttpContext(request);
			var rootFilePath = ConfigurationManager.AppSettings["RootFilePath"];
			if (string.IsNullOrEmpty(rootFilePath))
				rootFilePath = HttpRuntime.AppDomainAppPath;
			if (!Host.ProcessRequest("/", rootFilePath, context, HandleException, Write, 1))
				return 1;
			if (args[1] == "nul")
				return 0;
			if (args[1].EndsWith(".mht", StringComparison.OrdinalIgnoreCase))
				request.ConvertToMhtml((IEnumerable<string>)context.Items["RelatedResourceUrls"] ?? new string[0], "/", rootFilePath, cookies, HandleException);
			File.WriteAllBytes(args[1], request.ResponseStream.ToArray());
			return 0;
		}

		static void HandleException(Exception exception)
		{
			Write(Host.Color.Red, exception.ToString(), true);
		}

		/// <summary>
		/// Host.Color's values are the ANSI colour numbers, so each colours the console through its escape sequence.
		/// </summary>
		static void Write(Host.Color color, string message, bool newLine)
		{
			Console.Write(color == Host.Color.Default ? "\x1b[0m" : "\x1b[1;3" + (int)color + "m");
			Console.Write(message + "\x1b[0m" + (newLine ? Environment.NewLine : ""));
		}
	}
}
