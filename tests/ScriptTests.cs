/*
 * Runs script-language tests against one shared site built once per test class: the fixture lays a
 * configuration and a set of Tutorial templates, and each test requests one template, or an Eval
 * URL, and compares the printed lines. Template files are written as ".xml" and requested under
 * the same name with ".txt". Passing tests go through Lines, which fails on any handler error or
 * non-200 status. Failure tests instead check the status, the handler's error text or the
 * text-file log the fixture configures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Xunit;

namespace Dralenex.Tests
{
	/// <summary>
	/// The script language as users run it: scripts in Tutorial templates, Configuration.xml scripts and the Eval handler,
	/// each request through Host.ProcessRequest. Every Print writes one line.
	/// </summary>
	public class ScriptTests : IClassFixture<ScriptTests.ScriptSite>
	{
		public class ScriptSite
		{
			/// <summary>
			/// A fresh file name per fixture, so the log checks only see lines written by this
			/// class's requests.
			/// </summary>
			public readonly string Log = Path.Combine(Path.GetTempPath(), "dralenex-script-" + Guid.NewGuid().ToString("N") + ".log");
			public readonly Site Site;

			public ScriptSite()
			{
				// Each Replace depends on its tag existing in the shipped Configuration.xml; a
				// missing tag leaves the text unchanged and the injected settings, Eval handler,
				// Rate script and Check handler silently absent.
				var configuration = File.ReadAllText(Path.Combine(Repo.Root, "site", "Configuration.xml"))
					.Replace("<Settings>", "<Settings>" + Hosting.Setting("FiscalYearBeginMonth", "7") + Hosting.Setting("PasswordMinimumLength", "8")
						+ Hosting.Setting("PasswordMinimumStrength", "5") + Hosting.Setting("AuthenticationMethods", "Fixed") + Hosting.Setting("AuthenticationPassword", "admin")
						+ Hosting.Setting("LogEnabled", "Y") + Hosting.Setting("LogAccessAttributes", "AllUsers") + Hosting.Setting("LogConnections", "text(filename=" + Log + ")"))
					.Replace("<HttpHandlers>", "<HttpHandlers><HttpHandler ID='Eval' Url='/eval.sys' ResponseType='Dralenex.System.Eval' Access='AllUsers' />")
					.Replace("</Configuration>", "<Scripts><Script Name='Rate' Value='{0.25}' /></Scripts>"
						+ "<UserExceptionHandlers><UserExceptionHandler Type='Check' Url='/error.txt' /></UserExceptionHandlers></Configuration>");
				// Arguments alternate path and text. Most of the expected values below depend on
				// FiscalYearBeginMonth 7, the password length and strength settings, the log
				// connection and Passwords.xml set above.
				Site = new Site(
					"Configuration.xml", configuration,
					"Passwords.xml", "<Passwords xmlns='http://telvato.com/suite/passwords'><Password Name='admin' Value='pw' />"
						+ "<Password Name='Plain' Value='secret' /><MaskedPassword Name='Masked' Value='cHc=' /></Passwords>",
					"data.xml", "<Root><Item Name='a'>one</Item><Item Name='b'>two</Item><Other /></Root>",
					"hello.xml", Hosting.Tutorial("<Print>{Tutorial.Hello(n)}</Print>"),
					"admin.xml", Hosting.Tutorial("<Print>secret</Print>").Replace("AllUsers", "Admins"),
					"language.xml", Hosting.Tutorial(@"<Script>مدينة {'القاهرة'}</Script>
						<Print>{1 + 2 * 3 - 4 / 2}</Print> <Print>{(1 + 2) * 3}</Print> <Print>{2 * 3 >= 6 and not 1 = 2}</Print>
						<Print>{1 when 1 > 2, 2 when 3 > 2, else 3}</Print> <Print>{x {x * 2} apply 21}</Print> <Print>{'it''s'}</Print>
						<Print>{Date.AddDays(#2/28/2004#, 1)}</Print> <Print>{مدينة}</Print> <Print>{String.Length('日本語')}</Print>"),
					"syntax.xml", Hosting.Tutorial("<Print>{1 + }</Print>"),
					"unknown.xml", Hosting.Tutorial("<Print>{Nope.Nope(1)}</Print>"),
					"type.xml", Hosting.Tutorial("<Print>{Date.AddDays('x', 1)}</Print>"),
					"date.xml", Hosting.Tutorial(@"<Print>{Date.AddMonths(#1/31/2003#, 1)}</Print> <Print>{Date.DayOfWeek(#1/2/2003#)}</Print>
						<Print>{Date.MonthEnd(#2/20/2004#)}</Print> <Print>{String.Join(',', Date.Months(#1/15/2003#, #4/1/2003#))}</Print>
						<Print>{Date.FilterDescription('4/1/2009..6/30/2009')}</Print> <Print>{String.Join(',', Date.Trend('1/1/2010..1/31/2010', 2))}</Print>
						<Print>{Date.FiscalYear(#8/2/2003#)}</Print> <Print>{Date.FiscalYear(#9/10/2020#, 1)}</Print> <Print>{Date.FiscalMonth(#3/2/2003#)}</Print>
						<Print>{Date.FiscalYearBegin(#1/2/2003#)}</Print> <Print>{Date.FilterDescription('7/1/2002..6/30/2003')}</Print>"),
					"string.xml", Hosting.Tutorial(@"<Print>{String.Clean('(800) 555-1212', '(', ')', '-', ' ')}</Print> <Print>{String.Format(1234.5, 'N2')}</Print>
						<Print>{String.PadLeftZeros(42, 5)}</Print> <Print>{String.ProperCase('hello wORLD')}</Print> <Print>{String.Substring('abcdef', 2, 3)}</Print>
						<Print>{String.Join('-', String.Split('a;b;c', ';'))}</Print> <Print>{String.Hash('abc', 'MD5')}</Print>
						<Print>{String.FormatIdentifier('OrderID', 20)}</Print> <Print>{String.Entropy('HigH$EnTrOpY')}</Print>"),
					"random.xml", Hosting.Tutorial("<Print>{String.Random(8)}</Print>"),
					"list.xml", Hosting.Tutorial(@"<Print>{List.Count({1, 2, 3})}</Print> <Print>{List.Lookup('b', {'a', 'b'}, {1, 2})}</Print>
						<Print>{String.Join(',', List.Slice({1, 2, 3, 4, 5}, 1, 2))}</Print> <Print>{String.Join(',', List.Union({1, 2}, {2, 3}))}</Print>
						<Print>{String.Join(',', List.Remove({1, 2, 3, 2}, 2))}</Print> <Print>{List.Coalesce(null, null, 7)}</Print>
						<Print>{List.IndexOf({'a', 'b'}, 'b')}</Print> <Print>{List.Max({3, 9, 2})}</Print>
						<Print>{String.Join(',', List.Map({'a', 'b'}, '/hello.txt', 'n'))}</Print>"),
					"url.xml", Hosting.Tutorial(@"<Print>{Url.Build('/a.html', {'x', 'y'}, 1, 'b c')}</Print> <Print>{Url.ChangeExtension('/a/b.html?x=1', 'txt')}</Print>
						<Print>{Url.SetParameter('/a/b.html?x=1', 'y', 2)}</Print> <Print>{Url.GetParameter('/a/b.html?x=1', 'x')}</Print> <Print>{Url.GetPath('/a/b.html?x=1')}</Print>
						<Print>{Url.NormalizeQueryString('/a/b.html?y=2&amp;x=1')}</Print> <Print>{Url.MergeQueryStrings('x=1&amp;y=2', 'y=3&amp;z=4')}</Print>
						<Print>{String.Join(',', Url.Split('/a/b.html', true))}</Print> <Print>{Url.GetName(Url.This)}</Print>
						<Print>{Url.Execute('/hello.txt?n=Cy')}</Print>"),
					"select.xml", Hosting.Tutorial(@"<Print>{String.Join(',', Select.Filter({1, 5, 10, 20}, {'5..10'}))}</Print>
						<Print>{String.Join(',', Select.Filter({'apple', 'banana', 'cherry'}, {'!b*'}))}</Print>
						<Print>{Select.FilterEncode('a.b*')}</Print> <Print>{Select.DataSourceExists('Nothing')}</Print>"),
					"math.xml", Hosting.Tutorial(@"<Print>{Math.Ceiling(1.2)}</Print> <Print>{Math.Floor(-1.2)}</Print> <Print>{Math.Round(2.345, 2)}</Print>
						<Print>{Math.Round(2.5, 0)}</Print> <Print>{Math.Max({1, 5, 3})}</Print> <Print>{Math.Min({4, 2})}</Print>
						<Print>{Number.MaximumValue()}</Print> <Print>{Number.MinmumValue()}</Print>"),
					"map.xml", Hosting.Tutorial(@"<Print>{Map.Latitude('&lt;Point>&lt;coordinates>10,40,0&lt;/coordinates>&lt;/Point>')}</Print>
						<Print>{Map.Longitude('&lt;Point>&lt;coordinates>10,40,0&lt;/coordinates>&lt;/Point>')}</Print>
						<Print>{Map.ToPoint('&lt;LineString>&lt;coordinates>10,40,0 20,50,0&lt;/coordinates>&lt;/LineString>')}</Print>"),
					"user.xml", Hosting.Tutorial(@"<Print>{User.Id}</Print> <Print>{String.Join(',', User.Access)}</Print>
						<Print>{String.Join(',', User.GetAttributeNames(User.Id))}</Print> <Print>{List.Coalesce(User.GetId('other'), 'none')}</Print>"),
					"check.xml", Hosting.Tutorial("<Check Identifier='n' Required='true' Message='Give n.' /><Print>{n}</Print>"),
					"error.xml", Hosting.Tutorial(@"<Print>{Exception.Type}</Print> <Print>{Exception.Message}</Print> <Print>{Exception.Url}</Print>
						<Print>{Exception.GetMessage(__Exception)}</Print> <Print>{Exception.GetType('unknown')}</Print>"),
					"xml.xml", Hosting.Tutorial(@"<Print>{System.RootFilePath()}</Print>
						<Print>{String.Join(',', Xml.SelectNodes(System.RootFilePath(), 'data.xml', null, '//Item/@Name'))}</Print>
						<Print>{String.Join(',', Xml.SelectNodeNames(System.RootFilePath(), 'data.xml', null, '/Root/*'))}</Print>
						<Print>{Xml.SelectNodes(System.RootFilePath(), 'data.xml', null, '//Nothing/text()', null, null, 'none')}</Print>"),
					"password.xml", Hosting.Tutorial(@"<Print>{Password.GetPassword('Plain')}</Print> <Print>{Password.GetPassword('Masked')}</Print>
						<Print>{Password.MaskPassword('pw')}</Print> <Print>{Password.HashPassword('pw', 'salt')}</Print>"),
					"validate.xml", Hosting.Tutorial(@"<Print>{Validate.NewPassword('u', 'short', 'short')}</Print> <Print>{Validate.NewPassword('u', 'aaaaaaaaaa', 'aaaaaaaaaa')}</Print>
						<Print>{Validate.NewPassword('u', 'Str0ng!Pass#Word', 'Str0ng!Pass#Word')}</Print> <Print>{Validate.Password('admin', 'pw')}</Print>"),
					"scripts.xml", Hosting.Tutorial(@"<Script>a {2} b {a * 3} lazy {k * 10}</Script> <Script Evaluate='true'>eager {List.Count(k)}</Script>
						<Print>{b}</Print> <Print>{@Rate * 4}</Print> <Repeat Times='2' Identifier='k'><Print>~lazy~ ~eager~</Print></Repeat>"),
					"global.xml", Hosting.Tutorial(@"<Print>{List.Coalesce(@x, 'none')}</Print> <Repeat Times='2' Identifier='k'><Script>@x {k * 10}</Script><Print>{@x}</Print></Repeat>"),
					"trace.xml", Hosting.Tutorial(@"<Watch Identifier='w' /> <Script Evaluate='true'>w {6 * 7} t {'x'}</Script>
						<Trace Message='traced here' Color='Red' /> <Trace.Identifier Identifier='t' /> <Print>done</Print>"),
					"scripturl.xml", Hosting.Tutorial(@"<Script.Url Identifier='u' BaseUrl='/a/b.html' Extension='txt'><Parameter Name='x' Value='{1 + 1}' /><Parameter Name='y' /></Script.Url>
						<Script>y {'z w'}</Script> <Print>{u}</Print>"),
					"call.xml", Hosting.Tutorial("<Print>{['/hello.txt?n=', 'Bob']}</Print> <Print>{['/admin.txt']}</Print>"));
			}
		}

		readonly ScriptSite _Fixture;
		readonly Site _Site;

		/// <summary>
		/// xUnit passes in the one ScriptSite shared by every test of this class, so all tests use
		/// the same site folder and log.
		/// </summary>
		public ScriptTests(ScriptSite site)
		{
			_Fixture = site;
			_Site = site.Site;
		}

		string[] Lines(Response response)
		{
			Assert.Null(response.Error);
			Assert.Equal(200, response.Status);
			// Dropping empty entries means a Print that outputs nothing leaves no element. The
			// expected arrays count only non-empty lines.
			return response.Text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
		}

		string[] Lines(string url, params string[] headers)
		{
			// No cookies are sent; the headers are "Name: value" strings.
			return Lines(_Site.Get(url, new string[0], headers));
		}

		string Eval(string script, string bindings = "")
		{
			// Only the script is URL-encoded. Bindings are appended as given, so callers pass them
			// already encoded.
			return "/eval.sys?s=" + HttpUtility.UrlEncode(script) + bindings;
		}

		[Fact]
		public void TemplateScriptsEvaluateThroughTheEnginesParser()
		{
			// Worked: 1 + 6 - 2 = 5; (1 + 2) * 3 = 9; the "when" chain skips 1 > 2 and takes 2;
			// the lambda doubles 21 into 42; 'it''s' unescapes the doubled quote; the day after
			// 2/28/2004 is the leap day; the three-character string has length 3.
			Assert.Equal(new[] { "5", "9", "Y", "2", "42", "it's", "02/29/2004", "القاهرة", "3" }, Lines("/language.txt"));
		}

		[Fact]
		public void ScriptErrorsFoundWhileParsingTheTemplateAreLogged()
		{
			Assert.Equal(500, _Site.Get("/syntax.txt").Status);
			Assert.Equal(500, _Site.Get("/unknown.txt").Status);
			// Both failures are checked in the log, not the response, because they return only a
			// 500 status.
			var log = File.ReadAllText(_Fixture.Log);
			Assert.Contains("Syntax error near '}'. Expected one of the following: 'String', 'Number', 'Date', 'Identifier', '{', '-'", log);
			Assert.Contains("The 'Nope.Nope' function is not defined.", log);
		}

		[Fact]
		public void WrongArgumentTypeReachesTheHandler()
		{
			var response = _Site.Get("/type.txt");
			// Reason comes from the exception's Data["Reason"], copied by SiteHost.Request.
			Assert.Equal("an invalid template attribute", response.Reason);
			Assert.Contains("Cannot execute the Date.AddDays(value, days) function with parameters {'x'} and {1}.", response.Error);
		}

		[Fact]
		public void ValuesThatCannotBeConvertedAreErrors()
		{
			// Each of these two requests fails with 500, and its message is found in the shared
			// log.
			Assert.Equal(500, _Site.Get(Eval("{not #1/2/2003#}")).Status);
			Assert.Contains("A script value of type 'Date' cannot be converted to a boolean.", File.ReadAllText(_Fixture.Log));
			Assert.Equal(500, _Site.Get(Eval("{x {x * 2}}")).Status);
			Assert.Contains("A script value of type 'Lambda' cannot be converted to a string.", File.ReadAllText(_Fixture.Log));
		}

		[Fact]
		public void DateFunctions()
		{
			// Worked: Jan 31 plus one month clamps to Feb 28; 1/2/2003 is a Thursday, so 5 counts
			// Sunday as 1. With the year starting in July, 8/2/2003 is in FY 2004 and March is
			// fiscal month 9. The explicit 1 makes 2020 a calendar year. Apr–Jun 2009 is still
			// described as a calendar quarter.
			Assert.Equal(new[] { "02/28/2003", "5", "02/29/2004", "01/01/2003,02/01/2003,03/01/2003", "Q2 2009",
				"01/01/2010..01/31/2010,02/01/2010..02/28/2010", "2004", "2020", "9", "07/01/2002", "FY 2002-03" }, Lines("/date.txt"));
		}

		[Fact]
		public void StringFunctions()
		{
			// The MD5 hash comes back in Base64, not hex.
			Assert.Equal(new[] { "8005551212", "1,234.50", "00042", "Hello WORLD", "cde", "a-b-c", "kAFQmDzST7DWlj99KOF/cg==", "Order ID", "16" },
				Lines("/string.txt"));
			// Two separate requests must give different random strings.
			Assert.NotEqual(_Site.Get("/random.txt").Text, _Site.Get("/random.txt").Text);
		}

		[Fact]
		public void SubstringLongerThanTheRestGivesTheRest()
		{
			Assert.Equal("cdef", _Site.Get(Eval("{String.Substring('abcdef', 2, 10)}")).Text);
		}

		[Fact]
		public void ListFunctions()
		{
			// Slice starts at zero-based index 1 and takes 2 items. Remove drops every 2. IndexOf
			// is zero-based. Map runs /hello.txt once per item, bound as n.
			Assert.Equal(new[] { "3", "2", "2,3", "1,2,3", "1,3", "7", "1", "9", "Hello, a!,Hello, b!" }, Lines("/list.txt"));
		}

		[Fact]
		public void UrlFunctions()
		{
			// Build pairs the name list with the values that follow and encodes the space as '+'.
			// NormalizeQueryString sorts y=2&x=1. When both strings have y, MergeQueryStrings
			// keeps the first one's value. GetPath gives the folder.
			Assert.Equal(new[] { "/a.html?x=1&y=b+c", "/a/b.txt?x=1", "/a/b.html?x=1&y=2", "1", "/a", "/a/b.html?x=1&y=2", "?x=1&y=2&z=4", "a,b.html",
				"url.txt", "Hello, Cy!" }, Lines("/url.txt"));
		}

		[Fact]
		public void SelectFunctionsWithoutADatabase()
		{
			// '5..10' includes both ends; '!b*' excludes names starting with b; FilterEncode
			// prefixes each of '.' and '*' with a backtick.
			Assert.Equal(new[] { "5,10", "apple,cherry", "a`.b`*", "N" }, Lines("/select.txt"));
		}

		[Fact]
		public void MathAndNumberFunctions()
		{
			// Round(2.5, 0) gives 2, rounding to even. The last two values are the 32-bit integer
			// bounds.
			Assert.Equal(new[] { "2", "-2", "2.34", "2", "5", "2", "2147483647", "-2147483648" }, Lines("/math.txt"));
		}

		[Fact]
		public void MapFunctions()
		{
			// Coordinates are read longitude first, so latitude is 40. The line's point is the
			// midpoint of (10,40) and (20,50).
			Assert.Equal(new[] { "40", "10", "<Point><coordinates>15,45,0</coordinates></Point>" }, Lines("/map.txt"));
		}

		[Fact]
		public void UserFunctionsReadTheLoggedInUser()
		{
			// The login is sent as two request headers. GetId of an unknown user gives null, which
			// Coalesce replaces with 'none'.
			Assert.Equal(new[] { "admin", "AllUsers,AuthenticatedUsers", "Id,Access", "none" },
				Lines("/user.txt", "X-Login-User-Id: admin", "X-Login-Password: pw"));
		}

		[Fact]
		public void FailedCheckRaisesTheCheckExceptionThatTheErrorPageReads()
		{
			Assert.Equal(new[] { "5" }, Lines("/check.txt?n=5"));
			var failed = _Site.Get("/check.txt");
			// A failed Check becomes a 303 to the Check handler's Url, with the exception carried
			// in __Exception.
			Assert.Equal(303, failed.Status);
			Assert.StartsWith("/error.txt?__Exception=", failed.RedirectUrl);
			// The error page reads the exception from that query value; the URL it reports is the
			// failing request's.
			Assert.Equal(new[] { "Check", "Give n.", "http://localhost/check.txt", "Give n." }, Lines(failed.RedirectUrl));
		}

		[Fact]
		public void SystemAndXmlFunctions()
		{
			Assert.Equal(new[] { _Site.Root, "a,b", "Item,Item,Other", "none" }, Lines("/xml.txt"));
		}

		[Fact]
		public void PasswordFunctions()
		{
			// Expected hash: SHA-1 of UTF-8 "pwsalt", fed back into SHA-1 for 1001 hashes in all,
			// then Base64.
			var hash = Encoding.UTF8.GetBytes("pwsalt");
			using (var sha1 = SHA1.Create())
				for (var i = 0; i < 1001; i++)
					hash = sha1.ComputeHash(hash);
			// Masking 'pw' gives the same value stored for the 'Masked' entry, and GetPassword
			// returns it unmasked.
			Assert.Equal(new[] { "secret", "pw", "cHc=", Convert.ToBase64String(hash) }, Lines("/password.txt"));
		}

		[Fact]
		public void ValidateFunctions()
		{
			// With a minimum length of 8, 'short' fails; 'aaaaaaaaaa' is long enough but still
			// gives N.
			Assert.Equal(new[] { "N", "N", "Y", "N" }, Lines("/validate.txt"));
		}

		[Fact]
		public void NamedAndGlobalScripts()
		{
			// b = 2 * 3 = 6, and 0.25 * 4 prints as 1.00. lazy is evaluated each time it is used,
			// so k = 1 and 2 give 10 and 20. eager was evaluated once, before k existed, and stays
			// 0.
			Assert.Equal(new[] { "6", "1.00", "10 0", "20 0" }, Lines("/scripts.txt"));
			// @x is unset on the first print, then reassigned in each repetition.
			Assert.Equal(new[] { "none", "10", "20" }, Lines("/global.txt"));
		}

		[Fact]
		public void TraceAndWatchWriteTheLog()
		{
			Assert.Equal(new[] { "done" }, Lines("/trace.txt"));
			var log = File.ReadAllText(_Fixture.Log);
			// Log entries are tab-separated. A watched identifier shows its script form, while
			// Trace.Identifier shows the plain value.
			Assert.Contains("\tMessage\tw = {42}", log);
			Assert.Contains("\tMessage\ttraced here", log);
			Assert.Contains("\tMessage\tt = x", log);
		}

		[Fact]
		public void ScriptUrlBuildsAUrlFromItsParameters()
		{
			// y is defined after Script.Url yet appears as z+w, so the parameters are read when u
			// is printed. x is 1 + 1.
			Assert.Equal(new[] { "/a/b.txt?x=2&y=z+w" }, Lines("/scripturl.txt"));
		}

		[Fact]
		public void TemplateCalledAsAFunction()
		{
			Assert.Equal(new[] { "Hello, Bob!", "secret" }, Lines("/call.txt"));
			// A bracketed list is joined into a URL and the template's output is returned.
			Assert.Equal("Hello, Ann!", _Site.Get(Eval("{['/hello.txt?n=', 'Ann']}")).Text);
			// The same Admins-only template that call.txt prints is refused through Eval.
			Assert.Contains("You are not authorized to access this page.", _Site.Get(Eval("{['/admin.txt']}")).Error);
		}

		[Fact]
		public void EvalAnswersTheFirstQueryValueWithTheOthersAsBindings()
		{
			// %7B6%7D and %7B7%7D decode to {6} and {7}, so a and b are numbers, while name stays
			// the plain string bob.
			var response = _Site.Get(Eval("{a * b, String.UpperCase(name)}", "&a=%7B6%7D&b=%7B7%7D&name=bob"));
			Assert.Equal("text/plain", response.ContentType.Split(';')[0]);
			// The two results are joined with no separator: 6 * 7 = 42, followed by BOB.
			Assert.Equal("42BOB", response.Text);
			// RootFilePath works in templates (xml.txt) but Eval refuses it as not public.
			Assert.Equal(500, _Site.Get(Eval("{System.RootFilePath()}")).Status);
			Assert.Contains("The 'System.RootFilePath' function is not public.", File.ReadAllText(_Fixture.Log));
		}
	}
}
