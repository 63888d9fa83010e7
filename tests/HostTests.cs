/*
 * Runs a site built from two tutorial templates and a stylesheet through requests and checks the
 * status, content type, text, redirect and error of each response. The xUnit class fixture builds
 * the site once, and every test in the class shares it. One template is asked for with both .txt
 * and .html, and the last test runs the site's bin/ss.exe under mono to render a page into a file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dralenex.Tests
{
	public class HostTests : IClassFixture<HostTests.TutorialSite>
	{
		public class TutorialSite
		{
			/// <summary>
			/// hello.xml is requested as /hello.txt and /hello.html, so the extension in the URL
			/// picks the output. bad.xml gives Times a string where a number is needed.
			/// </summary>
			public readonly Site Site = new Site(
				"hello.xml", Hosting.Tutorial("<Repeat Times='3' Identifier='i'><Print>{Tutorial.Hello(i)}</Print></Repeat>"),
				"bad.xml", Hosting.Tutorial("<Repeat Times=\"{'x'}\"><Print>a</Print></Repeat>"),
				"styles/a.css", "body { color: red }");
		}

		readonly Site _Site;

		public HostTests(TutorialSite site)
		{
			_Site = site.Site;
		}

		[Fact]
		public void TutorialTemplateAnswersAsTextAndAsHtml()
		{
			var text = _Site.Get("/hello.txt");
			Assert.Equal(200, text.Status);
			Assert.StartsWith("text/plain", text.ContentType);
			// Splitting on both CR and LF and dropping empty entries makes the check hold for any
			// line ending. The three repetitions of i give three lines.
			Assert.Equal(new[] { "Hello, 1!", "Hello, 2!", "Hello, 3!" }, text.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
			var html = _Site.Get("/hello.html");
			Assert.StartsWith("text/html", html.ContentType);
			Assert.Contains("<body", html.Text);
			// In HTML the three Print outputs sit next to each other with no break between them.
			Assert.Contains("Hello, 1!Hello, 2!Hello, 3!", html.Text);
		}

		[Fact]
		public void SiteConfigurationMapsStaticResourcesAndSystemUrls()
		{
			var css = _Site.Get("/styles/a.css");
			Assert.StartsWith("text/css", css.ContentType);
			Assert.Equal("body { color: red }", css.Text);
			// logout.sys is not one of the site's files, yet it answers 303 to /home.html.
			var logout = _Site.Get("/logout.sys");
			Assert.Equal(303, logout.Status);
			Assert.Equal("/home.html", logout.RedirectUrl);
		}

		[Fact]
		public void UnknownPathAnswers404()
		{
			Assert.Equal(404, _Site.Get("/nothing/here.html").Status);
		}

		[Fact]
		public void TemplateErrorReachesTheHandlerWithItsReason()
		{
			var response = _Site.Get("/bad.txt");
			Assert.Equal("an invalid template attribute", response.Reason);
			Assert.Contains("cannot be converted to a number", response.Error);
		}

		[Fact]
		public void SsWritesThePageToAFile()
		{
			var output = Path.Combine(_Site.Root, "hello-out.txt");
			var start = new ProcessStartInfo("mono", Path.Combine(_Site.Root, "bin", "ss.exe") + " /hello.txt " + output)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			using (var process = Process.Start(start))
			{
				// Standard output is read to its end before WaitForExit, so the child cannot stall
				// on a full output pipe.
				Assert.Contains("evaluation version", process.StandardOutput.ReadToEnd());
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
			Assert.Contains("Hello, 2!", File.ReadAllText(output));
		}
	}
}
