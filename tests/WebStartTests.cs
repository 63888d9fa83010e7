/*
 * Runs start.sh with a free port in PORT, checks that its first output line announces that
 * address, then polls a tutorial page for up to 90 seconds and expects the evaluation sentence as
 * its body.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace Dralenex.Tests
{
	public class WebStartTests
	{
		[Fact]
		public void StartedSiteAnswersWithTheEvaluationSentence()
		{
			var port = Repo.FreePort();
			var start = new ProcessStartInfo("bash", "start.sh")
			{
				WorkingDirectory = Repo.Root,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			start.EnvironmentVariables["PORT"] = port.ToString();
			using (var process = Process.Start(start))
			{
				try
				{
					Assert.Equal("Serving http://127.0.0.1:" + port + "/", process.StandardOutput.ReadLine());
					string body = null;
					// A WebException, from a refused connection or an error status, leaves body
					// null, so the loop retries every 500 ms.
					for (var deadline = DateTime.Now.AddSeconds(90); body == null && DateTime.Now < deadline; Thread.Sleep(500))
					{
						try
						{
							using (var response = WebRequest.Create("http://127.0.0.1:" + port + "/Tutorial/Hello.html").GetResponse())
							using (var reader = new StreamReader(response.GetResponseStream()))
								body = reader.ReadToEnd();
						}
						catch (WebException) { }
					}
					// If the deadline passes, body stays null and this assertion fails.
					Assert.Equal("This feature is not supported in the evaluation version.", body?.TrimEnd());
				}
				finally
				{
					// Runs in finally, so the server is stopped even when an assertion fails.
					Process.Start("kill", process.Id.ToString()).WaitForExit();
					process.WaitForExit(30000);
				}
			}
		}
	}
}
