/*
 * Tests the engine's login, tickets and access checks on four sites, each built once per test
 * class by an xUnit class fixture and shared by that class's tests. The static Security class
 * writes the template, configuration and handler XML the sites are made of, and it reads
 * responses: Ticket picks out the ticket cookie, Follow goes through a 303 to the exception page,
 * and Lines joins a 200 body's lines with '|'. SecurityTests uses a fixed password, Passwords.xml
 * and a TokenServer on a free local port. SecurityDatabaseTests seeds and empties tables in the
 * test database. SecurityAccessTests signs in as the local machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Xunit;

namespace Dralenex.Tests
{
	static class Security
	{
		/// <summary>
		/// Both arguments are spliced in without escaping. The access sits in single quotes, so it
		/// must not contain one, and the body is placed inside a Tutorial element.
		/// </summary>
		public static string Template(string access, string body)
		{
			return "<Template xmlns='http://telvato.com/suite' Access='" + access + "'><Tutorial>" + body + "</Tutorial></Template>";
		}

		/// <summary>
		/// DefaultPage is always /home.html. Exceptions without a listed UserExceptionHandler go to
		/// /error.txt, which each site defines to print the exception. The more argument lands
		/// before Settings, where the database site adds its data provider and source.
		/// </summary>
		public static string Configuration(string settings, string handlers, string exceptionHandlers, string more = "")
		{
			return "<Configuration xmlns='http://telvato.com/suite/configuration'>" + more + "<Settings><Setting Name='DefaultPage' Value='/home.html'/>" + settings
				+ "</Settings><HttpHandlers>" + handlers + "</HttpHandlers><UserExceptionHandlers Url='/error.txt'>" + exceptionHandlers + "</UserExceptionHandlers></Configuration>";
		}

		public static string Handler(string url, string type, string access = "AllUsers")
		{
			// The ID is the part of the URL between the leading slash and the first dot, so
			// "/logout.sys" gets "logout". A URL without a dot makes Substring throw.
			return "<HttpHandler ID='" + url.Substring(1, url.IndexOf('.') - 1) + "' Url='" + url + "' ResponseType='" + type + "' Access='" + access + "'/>";
		}

		public static string Ticket(Response response)
		{
			// The name with its '=' is 32 characters long, so the length test skips the emptied
			// cookie that a logout sends. The result is null when no ticket is set, and the
			// "name=value" text can be passed back as a request cookie.
			return Array.Find(response.Cookies, c => c.StartsWith("Dralenex/AuthenticationTicketId=") && c.Length > 32);
		}

		/// <summary>
		/// Follows a redirect to a UserExceptionHandler page and gives the page's text.
		/// </summary>
		public static string Follow(Site site, Response response)
		{
			Assert.True(response.Status == 303, response.Status + " " + response.Error + response.Text);
			// The exception page prints its lines, and trimming drops the final line break.
			return site.Get(response.RedirectUrl).Text.Trim();
		}

		public static string Lines(Response response)
		{
			Assert.True(response.Status == 200, response.Status + " " + response.RedirectUrl + " " + response.Error + response.Text);
			// Empty entries are dropped, so a page with two Print elements reads "a|b" for any
			// line ending.
			return string.Join("|", response.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}
	}

	/// <summary>
	/// The fixed password of Setting AuthenticationPassword, the ticket cookie, the login, logout, account and
	/// change-password redirects, Passwords.xml and its snippet handlers, and OAuth2 tokens from a token server here.
	/// </summary>
	public class SecurityTests : IClassFixture<SecurityTests.FixedSite>
	{
		/// <summary>
		/// Built once for all SecurityTests and disposed after them, which closes the token
		/// server's listener.
		/// </summary>
		public class FixedSite : IDisposable
		{
			public readonly TokenServer Tokens = new TokenServer();
			public readonly Site Site;
			public readonly string Passwords;

			/// <summary>
			/// The fixed method checks only the password. The access and e-mail of a user come from
			/// access/users/select.xml, whose admin row grants the Admins access that whoami.xml
			/// demands.
			/// </summary>
			public FixedSite()
			{
				// The password is encrypted with ProtectedData at machine scope, so a process on
				// the same machine can decrypt it. The first test expects it back as the login
				// password.
				var protectedSecret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine));
				// The file has four entries: a protected one that serves as the fixed login
				// password, a hashed one that GetPassword must refuse, an OAuth2 entry holding
				// only an access code, and one whose access token expired long ago but has a
				// refresh token. The snippet and OAuth2 tests depend on exactly these.
				Passwords = "<Passwords xmlns='http://telvato.com/suite/passwords'><ProtectedPassword Name='admin' Value='" + protectedSecret + "'/>"
					+ "<HashedPassword Name='hashed' Value='x' Salt='y'/>"
					+ "<OAuth2Password Name='drive' AuthorizationServer='Google' AccessCode='code1'/>"
					+ "<OAuth2Password Name='sheets' AuthorizationServer='Google' AccessToken='at0' ExpiresAt='2001-01-01' RefreshToken='rt0'/></Passwords>";
				// web.config gains an appSetting before system.web that points the Google token
				// endpoint at the token server's /token path. AuthenticationPassword names a
				// Passwords.xml entry rather than holding a password. Unauthorized exceptions go
				// to /login.sys. drive.xml downloads into a temp file with a fresh GUID name, so
				// separate runs do not share it.
				Site = new Site(
					"web.config", File.ReadAllText(Path.Combine(Repo.Root, "site", "web.config")).Replace("<system.web>", "<appSettings><add key='OAuth2GoogleAuthorizationUrl' value='" + Tokens.Url + "token'/></appSettings><system.web>"),
					"Configuration.xml", Security.Configuration(
						"<Setting Name='AuthenticationMethods' Value='Fixed'/><Setting Name='AuthenticationPassword' Value='admin'/><Setting Name='LoginPage' Value='/signin.html'/>"
						+ "<Setting Name='LogoutPage' Value='/bye.html'/><Setting Name='AccountPage' Value='/account.html'/><Setting Name='ChangePasswordPage' Value='/password.html'/>",
						Security.Handler("/logout.sys", "Logout") + Security.Handler("/user.sys", "Account", "AuthenticatedUsers") + Security.Handler("/login.sys", "Login")
						+ Security.Handler("/password.sys", "ChangePassword", "AuthenticatedUsers") + Security.Handler("/oauth2.sys", "Dralenex.System.RequestOAuth2Password, Dralenex.System")
						+ Security.Handler("/hash.sys", "Dralenex.System.HashPassword, Dralenex.System") + Security.Handler("/mask.sys", "Dralenex.System.MaskPassword, Dralenex.System")
						+ Security.Handler("/protect.sys", "Dralenex.System.ProtectPassword, Dralenex.System"),
						"<UserExceptionHandler Type='Unauthorized' Url='/login.sys'/>"),
					"Passwords.xml", Passwords,
					"access/users/select.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Query><Table AutoFilter='Y'><Column Name='UserId' Values=\"{{'admin', 'other'}}\"/>"
						+ "<Column Name='Access' Values=\"{{'Admins, Staff', 'Nobody'}}\"/><Column Name='Email' Values=\"{{'admin@example.org', 'other@example.org'}}\"/></Table></Query></Select></Template>",
					"whoami.xml", Security.Template("Admins", "<Print>{User.Id}</Print><Print>{User.Email}</Print>"),
					"secret.xml", Security.Template("AllUsers", "<Print>{Password.GetPassword(Name)}</Print>"),
					"drive.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Query><CsvFile Url='" + Tokens.Url + "drive.csv' UrlPassword='drive' Path='" + Path.GetTempPath() + "' FileName='drive-" + Guid.NewGuid().ToString("N") + ".csv' FirstRowContainsFieldNames='Y'/></Query></Select></Template>",
					"error.xml", Security.Template("AllUsers", "<Print>{Exception.Type}</Print><Print>{Exception.Message}</Print>"));
			}

			public void Dispose()
			{
				Tokens.Dispose();
			}
		}

		/// <summary>
		/// Kept beside _Site for the token server's grant log and the original Passwords.xml text.
		/// </summary>
		readonly FixedSite _Fixture;
		readonly Site _Site;

		public SecurityTests(FixedSite site)
		{
			_Fixture = site;
			_Site = site.Site;
		}

		[Fact]
		public void FixedPasswordLogsInAndTheTicketCookieKeepsTheSession()
		{
			var anonymous = _Site.Get("/whoami.txt");
			// An anonymous request to an Admins template is sent to the Unauthorized handler, with
			// the exception in the query.
			Assert.StartsWith("/login.sys?__Exception=", anonymous.RedirectUrl);
			// Credentials in the POST body log in and serve the same request. The response sets
			// both a UserId cookie and a ticket cookie.
			var login = _Site.Post("/whoami.txt", "__LoginUserId=admin&__LoginPassword=secret");
			Assert.Equal("admin|admin@example.org", Security.Lines(login));
			Assert.Contains("Dralenex/UserId=admin", login.Cookies);
			var ticket = Security.Ticket(login);
			// Only the ticket cookie is sent again, so the ticket alone carries the session.
			Assert.Equal("admin|admin@example.org", Security.Lines(_Site.Get("/whoami.txt", ticket)));
		}

		[Fact]
		public void WrongPasswordsFailAndRepeatedFailuresLockTheUserId()
		{
			// The error page prints type and message on two lines, and CRLF is turned into '|' so
			// both can be compared.
			Assert.Equal("LoginFailed|Your user id, password, or access code is not valid, or your account is disabled or expired.",
				Security.Follow(_Site, _Site.Get("/whoami.txt?__LoginUserId=admin&__LoginPassword=wrong")).Replace("\r\n", "|"));
			// The repeated failures use a user id other than admin, whose login the other tests on
			// this shared site need. The password is right, yet five tries give the ordinary
			// failure and the sixth reports the lock.
			for (var i = 0; i < 5; i++)
				Assert.EndsWith("disabled or expired.", Security.Follow(_Site, _Site.Get("/whoami.txt?__LoginUserId=mallory&__LoginPassword=secret")));
			Assert.Contains("Your account is temporarily locked.", Security.Follow(_Site, _Site.Get("/whoami.txt?__LoginUserId=mallory&__LoginPassword=secret")));
		}

		[Fact]
		public void LoginAccountAndChangePasswordPagesRedirect()
		{
			var login = _Site.Get("/login.sys?__Exception=abc");
			// The login redirect is absolute on localhost and keeps the __Exception query. Without
			// that query, the Referer cookie becomes RedirectUrl.
			Assert.Equal("http://localhost/signin.html?__Exception=abc", login.RedirectUrl);
			Assert.Equal("http://localhost/signin.html?RedirectUrl=/report.html", _Site.Get("/login.sys", "Dralenex/Referer=/report.html").RedirectUrl);
			var ticket = Security.Ticket(_Site.Post("/whoami.txt", "__LoginUserId=admin&__LoginPassword=secret"));
			// The account redirect, unlike the login and change-password ones, stays relative and
			// carries both the user id and the referer.
			Assert.Equal("/account.html?Id=admin&RedirectUrl=/report.html", _Site.Get("/user.sys", ticket, "Dralenex/Referer=/report.html").RedirectUrl);
			Assert.Equal("http://localhost/password.html?Id=admin", _Site.Get("/password.sys", ticket).RedirectUrl);
		}

		[Fact]
		public void LogoutEndsTheSession()
		{
			var ticket = Security.Ticket(_Site.Post("/whoami.txt", "__LoginUserId=admin&__LoginPassword=secret"));
			var logout = _Site.Get("/logout.sys", ticket);
			Assert.Equal("/bye.html", logout.RedirectUrl);
			// Logout sends both cookies back emptied, and the old ticket is then sent to login
			// again.
			Assert.Equal(new[] { "Dralenex/AuthenticationTicketId=", "Dralenex/UserId=" }, logout.Cookies);
			Assert.StartsWith("/login.sys?__Exception=", _Site.Get("/whoami.txt", ticket).RedirectUrl);
		}

		[Fact]
		public void ProtectedPasswordsAreReadAndHashedOrUnknownOnesFail()
		{
			// GetPassword decrypts the protected entry. It fails for the hashed entry and for a
			// name not in the file, and the error names the function and its parameter.
			Assert.Equal("secret", Security.Lines(_Site.Get("/secret.txt?Name=admin")));
			Assert.Contains("Cannot execute the Password.GetPassword(configuration, name) function with parameters {'hashed'}", _Site.Get("/secret.txt?Name=hashed").Error);
			Assert.Contains("Cannot execute the Password.GetPassword(configuration, name) function with parameters {'unknown'}", _Site.Get("/secret.txt?Name=unknown").Error);
		}

		[Fact]
		public void SnippetsOfTheHandlersServeFromPasswordsXml()
		{
			// Each handler answers with a Passwords.xml entry. The three are spliced in and the
			// original admin entry is renamed to old, so the admin login below works only through
			// the entry the hash handler produced.
			var snippets = _Site.Get("/hash.sys?Name=admin&Password=secret").Text + _Site.Get("/mask.sys?Name=masked&Password=p2").Text + _Site.Get("/protect.sys?Name=protected&Password=p3").Text;
			_Site.Write("Passwords.xml", _Fixture.Passwords.Replace("<ProtectedPassword Name='admin'", snippets + "<Password Name='old'"));
			// The site picks up the rewritten file after a delay, so the test polls until the
			// protected entry resolves: up to 100 tries, 100 ms apart, about ten seconds.
			for (var i = 0; i < 100 && _Site.Get("/secret.txt?Name=protected").Error != null; i++)
				Thread.Sleep(100);
			Assert.Equal("p2|p3", Security.Lines(_Site.Get("/secret.txt?Name=masked")) + "|" + Security.Lines(_Site.Get("/secret.txt?Name=protected")));
			Assert.Equal("admin|admin@example.org", Security.Lines(_Site.Post("/whoami.txt", "__LoginUserId=admin&__LoginPassword=secret")));
			// Puts the original file back for the other tests that share this site.
			_Site.Write("Passwords.xml", _Fixture.Passwords);
		}

		[Fact]
		public void OAuth2TokensAreExchangedRefreshedAndWrittenBack()
		{
			// The consent redirect carries the client id and requested scope. The test only reads
			// the redirect URL.
			var consent = _Site.Get("/oauth2.sys?AuthorizationServer=Google&Scope=drive");
			Assert.StartsWith("https://accounts.google.com:443/o/oauth2/auth?client_id=", consent.RedirectUrl);
			Assert.Contains("&scope=drive&response_type=code", consent.RedirectUrl);
			// Reading drive.csv makes the site trade the drive entry's access code for at1 at the
			// token server and fetch the CSV with it. The server hands the CSV only to at1.
			Assert.Equal("A,B|1,2", Security.Lines(_Site.Get("/drive.csv")));
			// The sheets token has expired, so GetPassword refreshes it with rt0 and gets at2.
			Assert.Equal("at2", Security.Lines(_Site.Get("/secret.txt?Name=sheets")));
			// The new tokens are written back to Passwords.xml, and the used access code is
			// cleared.
			var passwords = File.ReadAllText(Path.Combine(_Site.Root, "Passwords.xml"));
			Assert.Contains("AccessCode=\"\" AccessToken=\"at1\"", passwords);
			Assert.Contains("RefreshToken=\"rt1\"", passwords);
			Assert.Contains("AccessToken=\"at2\"", passwords);
			// The token server's log holds the code grant and then the refresh grant.
			Assert.Equal(new[] { "grant_type=authorization_code&code=code1", "grant_type=refresh_token&refresh_token=rt0" }, _Fixture.Tokens.Grants.ToArray());
		}
	}

	/// <summary>
	/// The engine's own login and shared tickets on the tables of the "Dralenex" schema (a MariaDB database here, which
	/// takes the given SQL Server-style [..] names through MySql.Data's Sql Server Mode), password rules and row filters.
	/// </summary>
	public class SecurityDatabaseTests : IClassFixture<SecurityDatabaseTests.DatabaseSite>
	{
		/// <summary>
		/// Empties the three tables before seeding and again on dispose, so rows from earlier runs
		/// do not change the results.
		/// </summary>
		public class DatabaseSite : IDisposable
		{
			public readonly Site Site;

			public DatabaseSite()
			{
				Empty();
				// Stored values are base64 SHA-256 hashes, with the salt appended to the password
				// before hashing when a salt is given. Against PasswordExpirationDays 90 and a
				// 10-day warning, a one-day-old row is valid, an 85-day-old row warns and a
				// 95-day-old row is refused. The row whose last column names admin rather than the
				// user itself comes back as a temporary password. The row for svc holds a login
				// token's hash.
				Repo.Sql("INSERT INTO Passwords VALUES ('ann', '" + Hash("Ann-pass-1salt") + "', 'salt', 'SHA256', NOW() - INTERVAL 1 DAY, 'ann'), ('bob', '" + Hash("Bob-pass-1") + "', NULL, NULL, NOW() - INTERVAL 1 DAY, 'admin'),"
					+ " ('cyd', '" + Hash("Cyd-pass-1") + "', NULL, NULL, NOW() - INTERVAL 85 DAY, 'cyd'), ('dan', '" + Hash("Dan-pass-1") + "', NULL, NULL, NOW() - INTERVAL 95 DAY, 'dan'),"
					+ " ('svc', '" + Hash("token-1") + "', NULL, NULL, NOW() - INTERVAL 1 DAY, 'svc')", "Dralenex");
				// Only one user gets a Users row: Staff access, an e-mail, and a Region criterion
				// of North that rows.xml filters on.
				Repo.Sql("INSERT INTO Users VALUES ('ann', '<User Access=\"Staff\" Email=\"ann@example.org\"><AccessCriteria Type=\"Region\" Region=\"North\"/></User>')", "Dralenex");
				// Passwords and tickets come from the Dralenex data source through MySql.Data with
				// Sql Server Mode, so bracketed names are accepted. Its password is the masked
				// entry in Passwords.xml. TemporaryPassword and PasswordExpiring exceptions get
				// pages that print only the type, and validate.xml prints seven Y/N checks.
				Site = new Site(
					"Configuration.xml", Security.Configuration(
						"<Setting Name='AuthenticationMethods' Value='Dralenex'/><Setting Name='AuthenticationTokensEnabled' Value='Y'/><Setting Name='PasswordExpirationDays' Value='90'/>"
						+ "<Setting Name='PasswordExpirationWarningDays' Value='10'/><Setting Name='TemporaryPasswordExpirationDays' Value='3'/><Setting Name='PasswordMinimumLength' Value='8'/>"
						+ "<Setting Name='PasswordMinimumStrength' Value='5'/><Setting Name='PasswordReuseDays' Value='365'/>",
						Security.Handler("/logout.sys", "Logout"),
						"<UserExceptionHandler Type='TemporaryPassword' Url='/newpassword.txt'/><UserExceptionHandler Type='PasswordExpiring' Url='/expiring.txt'/>",
						"<DataProviders><DataProvider Name='MySql.Data' Assembly='MySql.Data' ConnectionType='MySql.Data.MySqlClient.MySqlConnection' ConnectionStringBuilderType='MySql.Data.MySqlClient.MySqlConnectionStringBuilder'/></DataProviders>"
						+ "<DataSources><DataSource Name='Dralenex' Type='MySQL' ConnectionString='Server=127.0.0.1;Database=Dralenex;Uid=dralenex;Pwd=database;Sql Server Mode=true'/></DataSources>"),
					"Passwords.xml", "<Passwords xmlns='http://telvato.com/suite/passwords'><MaskedPassword Name='database' Value='ZHJhbGVuZXg='/></Passwords>",
					"whoami.xml", Security.Template("AuthenticatedUsers", "<Print>{User.Id}</Print><Print>{User.Access}</Print><Print>{User.Email}</Print>"),
					"rows.xml", "<Template xmlns='http://telvato.com/suite' Access='AuthenticatedUsers'><Select><Query><Table UserAccessCriteriaType='Region'>"
						+ "<Column Name='Region' Values=\"{{'North', 'South', 'North'}}\"/><Column Name='N' Values='{{1, 2, 3}}' Type='Number'/></Table></Query></Select></Template>",
					"validate.xml", Security.Template("AllUsers", "<Print>{Validate.NewPassword('ann', 'Ann-pass-1', 'Ann-pass-1')}</Print><Print>{Validate.NewPassword('ann', 'New-pass-2', 'New-pass-2')}</Print>"
						+ "<Print>{Validate.NewPassword('bob', 'Bob-pass-1', 'Bob-pass-1')}</Print><Print>{Validate.Password('ann', 'Ann-pass-1')}</Print><Print>{Validate.Password('ann', 'New-pass-2')}</Print>"
						+ "<Print>{Validate.NewPassword('ann', null, null)}</Print><Print>{Validate.NewPassword('ann', 'New-pass-2', 'New-pass-3')}</Print>"),
					"error.xml", Security.Template("AllUsers", "<Print>{Exception.Type}</Print>"),
					"newpassword.xml", Security.Template("AllUsers", "<Print>{Exception.Type}</Print>"),
					"expiring.xml", Security.Template("AllUsers", "<Print>{Exception.Type}</Print>"));
			}

			/// <summary>Empties the tables that .ci/run lays from Dralenex.Application/Dralenex.sql.</summary>
			static void Empty()
			{
				Repo.Sql("DELETE FROM Passwords; DELETE FROM AuthenticationTickets; DELETE FROM Users", "Dralenex");
			}

			public void Dispose()
			{
				Empty();
			}
		}

		readonly Site _Site;

		public SecurityDatabaseTests(DatabaseSite site)
		{
			_Site = site.Site;
		}

		static string Hash(string text)
		{
			// Base64 of the SHA-256 of the UTF-8 text, the form the seeded rows store.
			return Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)));
		}

		[Fact]
		public void PasswordsTableLogsInAndTheUsersTableGivesAccess()
		{
			var login = _Site.Post("/whoami.txt", "__LoginUserId=ann&__LoginPassword=Ann-pass-1");
			// User.Access joins the built-in AllUsers and AuthenticatedUsers with the Staff from
			// the Users row, with no separator.
			Assert.Equal("ann|AllUsersAuthenticatedUsersStaff|ann@example.org", Security.Lines(login));
			// The ticket cookie's value is the Id of the new AuthenticationTickets row, which
			// holds the user id.
			Assert.Equal("ann", Repo.Scalar("SELECT UserId FROM AuthenticationTickets WHERE Id = '" + Security.Ticket(login).Split('=')[1] + "'", "Dralenex"));
			Assert.Equal("LoginFailed", Security.Follow(_Site, _Site.Post("/whoami.txt", "__LoginUserId=ann&__LoginPassword=wrong")));
			// The 95-day-old password is past PasswordExpirationDays, so even the right password
			// fails.
			Assert.Equal("LoginFailed", Security.Follow(_Site, _Site.Post("/whoami.txt", "__LoginUserId=dan&__LoginPassword=Dan-pass-1")));
		}

		[Fact]
		public void TemporaryAndExpiringPasswordsGoToTheirPages()
		{
			var temporary = _Site.Post("/whoami.txt", "__LoginUserId=bob&__LoginPassword=Bob-pass-1");
			// The temporary password still logs in. After the TemporaryPassword page, its ticket
			// opens whoami, and the access has no Staff because that user has no Users row.
			Assert.Equal("TemporaryPassword", Security.Follow(_Site, temporary));
			Assert.Equal("bob|AllUsersAuthenticatedUsers", Security.Lines(_Site.Get("/whoami.txt", Security.Ticket(temporary))));
			Assert.Equal("PasswordExpiring", Security.Follow(_Site, _Site.Post("/whoami.txt", "__LoginUserId=cyd&__LoginPassword=Cyd-pass-1")));
		}

		[Fact]
		public void TokensLogIn()
		{
			// A token in the X-Login-Token header logs in the token's row without a password. An
			// unknown token passed as __LoginToken fails.
			Assert.Equal("svc|AllUsersAuthenticatedUsers", Security.Lines(_Site.Get("/whoami.txt", new string[0], "X-Login-Token: token-1")));
			Assert.Equal("LoginFailed", Security.Follow(_Site, _Site.Get("/whoami.txt?__LoginToken=token-2")));
		}

		[Fact]
		public void SharedTicketsAreRestoredRenewedAndExpire()
		{
			// Three shared tickets for a user with no password row: one renewed an hour ago, one
			// last renewed 25 hours ago, and one with DeletedOn set. The access list inside a
			// ticket is the access the request gets.
			Repo.Sql("INSERT INTO AuthenticationTickets VALUES ('shared-1', 'eve', '<User Access=\"AllUsers,AuthenticatedUsers,Staff\"/>', 'Dralenex', '10.0.0.9', NOW() - INTERVAL 2 HOUR, NOW() - INTERVAL 1 HOUR, NULL),"
				+ " ('shared-2', 'eve', '<User Access=\"AllUsers,AuthenticatedUsers\"/>', 'Dralenex', '10.0.0.9', NOW() - INTERVAL 30 HOUR, NOW() - INTERVAL 25 HOUR, NULL),"
				+ " ('shared-3', 'eve', '<User Access=\"AllUsers,AuthenticatedUsers\"/>', 'Dralenex', '10.0.0.9', NOW() - INTERVAL 2 HOUR, NOW() - INTERVAL 1 HOUR, NOW())", "Dralenex");
			Assert.Equal("eve|AllUsersAuthenticatedUsersStaff", Security.Lines(_Site.Get("/whoami.txt", "Dralenex/AuthenticationTicketId=shared-1")));
			// Using the first ticket renews it, so RenewedOn lands within a minute of now.
			Assert.InRange(Convert.ToDouble(Repo.Scalar("SELECT TIMESTAMPDIFF(SECOND, NOW(), RenewedOn) FROM AuthenticationTickets WHERE Id = 'shared-1'", "Dralenex")), -60, 60);
			// The ticket unrenewed for 25 hours is refused, and so is the deleted one.
			Assert.Equal("Unauthorized", Security.Follow(_Site, _Site.Get("/whoami.txt", "Dralenex/AuthenticationTicketId=shared-2")));
			Assert.Equal("Unauthorized", Security.Follow(_Site, _Site.Get("/whoami.txt", "Dralenex/AuthenticationTicketId=shared-3")));
		}

		[Fact]
		public void LogoutDeletesTheTicket()
		{
			var ticket = Security.Ticket(_Site.Post("/whoami.txt", "__LoginUserId=ann&__LoginPassword=Ann-pass-1"));
			Assert.Equal("/home.html", _Site.Get("/logout.sys", ticket).RedirectUrl);
			// Logout keeps the row but stamps DeletedOn, and the ticket is refused afterwards.
			Assert.IsType<DateTime>(Repo.Scalar("SELECT DeletedOn FROM AuthenticationTickets WHERE Id = '" + ticket.Split('=')[1] + "'", "Dralenex"));
			Assert.Equal("Unauthorized", Security.Follow(_Site, _Site.Get("/whoami.txt", ticket)));
		}

		[Fact]
		public void ValidateFunctionsRefuseReusedPasswordsAndCheckTheTable()
		{
			// The seven results in template order: reusing the current password within
			// PasswordReuseDays gives N, a new strong one Y, another user's current password N,
			// Password with the current one Y, with the unsaved new one N, null N, and a
			// mismatched confirmation N.
			Assert.Equal("N|Y|N|Y|N|N|N", Security.Lines(_Site.Get("/validate.txt")));
		}

		[Fact]
		public void RowsAreFilteredByTheUsersAccessCriteria()
		{
			var ticket = Security.Ticket(_Site.Post("/whoami.txt", "__LoginUserId=ann&__LoginPassword=Ann-pass-1"));
			// The North criterion keeps rows 1 and 3 of the three, after the header line.
			Assert.Equal("Region,N|North,1|North,3", Security.Lines(_Site.Get("/rows.csv", ticket)));
		}
	}

	/// <summary>
	/// Requests from this machine sign in as "(localhost)" with the access attributes of Setting Identity; access
	/// attributes of handlers, templates and elements.
	/// </summary>
	public class SecurityAccessTests : IClassFixture<SecurityAccessTests.LocalSite>
	{
		/// <summary>
		/// With the localhost method every request here is the (localhost) user with the Identity
		/// setting's access. Forbidden exceptions go to /forbidden.txt.
		/// </summary>
		public class LocalSite
		{
			public readonly Site Site = new Site(
				"Configuration.xml", Security.Configuration("<Setting Name='AuthenticationMethods' Value='localhost'/><Setting Name='Identity' Value='Staff,Editors'/>",
					Security.Handler("/hash.sys", "Dralenex.System.HashPassword, Dralenex.System", "Admins"), "<UserExceptionHandler Type='Forbidden' Url='/forbidden.txt'/>"),
				"whoami.xml", Security.Template("Staff", "<Print>{User.Id}</Print><Print>{User.Access}</Print><Print Access='Editors'>editors</Print><Print Access='Admins'>admins</Print>"),
				"admins.xml", Security.Template("Admins", "<Print>admins</Print>"),
				"forbidden.xml", Security.Template("AllUsers", "<Print>{Exception.Type}</Print><Print>{Exception.Message}</Print>"));
		}

		readonly Site _Site;

		public SecurityAccessTests(LocalSite site)
		{
			_Site = site.Site;
		}

		[Fact]
		public void LocalRequestsAreTheLocalhostUser()
		{
			var response = _Site.Get("/whoami.txt");
			// The Editors Print shows and the Admins Print is dropped, because Identity grants
			// only Staff and Editors.
			Assert.Equal("(localhost)|AllUsersAuthenticatedUsersStaffEditors|editors", Security.Lines(response));
			Assert.Contains("Dralenex/UserId=(localhost)", response.Cookies);
		}

		[Fact]
		public void HandlersAndTemplatesOutsideTheUsersAccessAreForbidden()
		{
			Assert.Equal("Forbidden|You are not authorized to access this page.", Security.Follow(_Site, _Site.Get("/admins.txt")).Replace("\r\n", "|"));
			// The hash handler's own Admins access forbids it too. Only the first line, the
			// exception type, is compared.
			Assert.Equal("Forbidden", Security.Follow(_Site, _Site.Get("/hash.sys?Name=a&Password=b")).Split('\r')[0]);
			// A path with no extension answers 403 directly instead of redirecting.
			Assert.Equal(403, _Site.Get("/whoami").Status);
			// The header set to disable skips the exception page, so the UserException text
			// reaches the response's error.
			Assert.Contains("UserException: You are not authorized to access this page.", _Site.Get("/admins.txt", new string[0], "X-User-Exception-Handler: disable").Error);
		}
	}

	/// <summary>
	/// An OAuth2 token server on this machine: trades code1 and rt0 for tokens, and serves drive.csv to the holder of at1.
	/// </summary>
	public sealed class TokenServer : IDisposable
	{
		/// <summary>
		/// The URL is fixed from a free port before the listener starts. HttpListener prefixes must
		/// end with a slash.
		/// </summary>
		public readonly string Url = "http://127.0.0.1:" + Repo.FreePort() + "/";
		/// <summary>
		/// Logs each token request as grant_type with either its code or its refresh token, in
		/// arrival order. The serving thread adds entries under a lock on the list.
		/// </summary>
		public readonly List<string> Grants = new List<string>();
		readonly HttpListener _Listener = new HttpListener();

		public TokenServer()
		{
			_Listener.Prefixes.Add(Url);
			_Listener.Start();
			// A background thread, so a GetContext blocked waiting for a request does not keep the
			// test process alive. Requests are handled one at a time.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		void Serve()
		{
			while (_Listener.IsListening)
			{
				var context = _Listener.GetContext();
				string body;
				if (context.Request.Url.AbsolutePath == "/token")
				{
					// The token request body is a form. The code grant gets at1 with rt1, a
					// refresh with rt0 gets at2 without a new refresh token, and anything else
					// gets null.
					var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
					lock (Grants) Grants.Add("grant_type=" + form["grant_type"] + (form["code"] != null ? "&code=" + form["code"] : "&refresh_token=" + form["refresh_token"]));
					body = form["code"] == "code1" ? "{\"access_token\":\"at1\",\"expires_in\":3600,\"refresh_token\":\"rt1\"}"
						: form["refresh_token"] == "rt0" ? "{\"access_token\":\"at2\",\"expires_in\":3600}" : null;
				}
				else
					body = context.Request.Headers["Authorization"] == "OAuth at1" ? "A,B\r\n1,2\r\n" : null;
				// A null body answers 401 with empty content.
				context.Response.StatusCode = body == null ? 401 : 200;
				var bytes = Encoding.UTF8.GetBytes(body ?? "");
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			_Listener.Close();
		}
	}
}
