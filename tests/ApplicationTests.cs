/*
 * Integration checks of application actions against a live MariaDB database and a temporary
 * folder, all sharing one ApplicationSite fixture that xUnit builds once for the class. Each check
 * drives the site with Get or Post, either directly, through the Run helper's run.txt page, or
 * through the task start and cancel handlers. It then reads the effects back with Repo.Sql and
 * Repo.Scalar, or from files under the fixture's Files folder. Tables and files outlive a single
 * check, so checks on app_rows or the Dralenex task tables empty them first, and Mail relies on
 * each subject being sent once. Waits for work done outside a request are bounded polling loops of
 * 100 ms sleeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Dralenex.Tests
{
	/// <summary>
	/// The application jobs on MariaDB: actions run through ExecuteUrl, Button.Execute and task steps,
	/// SQL statements, backup and restore, e-mail into the pickup folder, tasks with logging, StartTask through ss.exe.
	/// </summary>
	public class ApplicationTests : IClassFixture<ApplicationTests.ApplicationSite>
	{
		/// <summary>
		/// Built once by xUnit and handed to every check through the constructor, so its folder and
		/// site are shared state for the whole class.
		/// </summary>
		public class ApplicationSite
		{
			/// <summary>
			/// A field initializer runs before the constructor body, so Files already names an
			/// existing, GUID-named folder when the constructor splices it into the pickup path and
			/// the steps' ResponsePath values.
			/// </summary>
			public readonly string Files = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"))).FullName;
			public readonly Site Site;

			public ApplicationSite()
			{
				Site = new Site(
					"Configuration.xml", File.ReadAllText(Path.Combine(Repo.Root, "site", "Configuration.xml"))
						.Replace("<Settings>", "<DataProviders><DataProvider Name='MySql.Data' Assembly='MySql.Data' ConnectionType='MySql.Data.MySqlClient.MySqlConnection' ConnectionStringBuilderType='MySql.Data.MySqlClient.MySqlConnectionStringBuilder'/></DataProviders>"
							// the tasks tables are named [Dralenex].[Tasks]...: the provider's SQL Server mode takes the brackets
							+ "<DataSources><DataSource Name='db' Type='MySQL' ConnectionString='" + Repo.Db + "'/><DataSource Name='dralenex' Type='MySQL' ConnectionString='" + Repo.Db + ";Sql Server Mode=true'/></DataSources>"
							+ "<Settings><Setting Name='NotifyPickupPath' Value='" + Directory.CreateDirectory(Path.Combine(Files, "mail")).FullName + "'/>")
						.Replace("<HttpHandlers>", "<HttpHandlers><HttpHandler ID='StartTask' Url='/task/start.sys' ResponseType='Dralenex.Application.StartTask, Dralenex.Application' Access='AllUsers'/>"
							+ "<HttpHandler ID='CancelTask' Url='/task/cancel.sys' ResponseType='Dralenex.Application.CancelTask, Dralenex.Application' Access='AllUsers'/>"),
					"app/insert.xml", Hosting.Template("", "<Application><Geocode/><Sql DataSource='db'><Statements Items='{1, 2}' Identifier='n'><Statement Timeout='5'>INSERT INTO app_rows (id, name) VALUES (:n:, :name:)</Statement></Statements></Sql></Application>"),
					"app/rollback.xml", Hosting.Template("", "<Application><Sql DataSource='db'><Transaction><Statement>INSERT INTO app_rows (id, name) VALUES (9, 'lost')</Statement><Statement>INSERT INTO app_rows (nothing) VALUES (1)</Statement></Transaction></Sql></Application>"),
					"app/timeout.xml", Hosting.Template("", "<Application><Sql DataSource='db'><Statement Timeout='1'>SELECT SLEEP(60)</Statement></Sql></Application>"),
					"app/backup.xml", Hosting.Template("", "<Application><Sql DataSource='db'><Backup Name='app_copy' Drop='true'/><Statement>CREATE TABLE app_copy (id INT, title VARCHAR(20), extra INT DEFAULT 7)</Statement>"
						+ "<Restore Name='app_copy'><Rename From='name' To='title'/><PreStatement>INSERT INTO app_copy (id, title) VALUES (0, 'pre')</PreStatement><PostStatement>UPDATE app_copy SET extra = 8 WHERE id = 2</PostStatement></Restore></Sql></Application>"),
					"app/notify.xml", Hosting.Template("", "<Application><Notify FromAddress='app@example.org' FromName='App' Subject='Sales report'><Recipient Address='boss@example.org' Name='Boss'/><Recipient Address='cc@example.org' Type='cc'/>"
						+ "<Body Html='true'><![CDATA[<p>Sales <img src=\"cid:logo\"></p>]]></Body><LinkedResource Id='logo' Url='/images/logo.png'/><Attachment Url='/report.pdf' Name='report.pdf'/></Notify></Application>"),
					"app/task.xml", Hosting.Template("", "<Application><Task Name='Nightly' Description='Parts' Async='true' AsyncThreads='2' Log='true' RedirectUrl='/done.html'>"
						+ "<Steps Items=\"{'a', 'b'}\" Identifier='x'><Step Name=\"{'part ', x}\" Url=\"{'/part.txt?x=', x}\" ResponsePath='" + Files + "' ResponseFileName=\"{x, '.txt'}\"/></Steps>"
						+ "<Step Name='logo' Url='/images/logo.png' ResponsePath='" + Files + "'/><Step Name='insert' Url='/app/insert.do?name=step'/><Step Name='broken' Url='/nothing.txt'/></Task></Application>"),
					"app/text.xml", Hosting.Template("", "<Application><Notify FromAddress='app@example.org' Subject='Plain'><Recipient Address='boss@example.org'/><Body>Plain words</Body><Attachment Url='/report.pdf' Name='report.pdf'/></Notify></Application>"),
					"app/sleep.xml", Hosting.Template("", "<Application><Sql DataSource='db'><Statement>SELECT SLEEP(3)</Statement></Sql></Application>"),
					"app/slow.xml", Hosting.Template("", "<Application><Task Name='Slow' Log='true'><Step Name='sleep' Url='/app/sleep.do'/>"
						+ "<Step Name='late' Url='/part.txt?x=late' ResponsePath='" + Files + "' ResponseFileName='late.txt'/></Task></Application>"),
					"app/started.xml", Hosting.Template("", "<Application><Task Name='Started'><Step Name='one' Url='/part.txt?x=started' ResponsePath='" + Files + "' ResponseFileName='started.txt'/></Task></Application>"),
					"run.xml", Hosting.Template("", "<Tutorial><Print>{[Run]}</Print></Tutorial>"),
					"form.xml", Hosting.Template("", "<Present><Form Title='Run'><Button.Execute Identifier='Run' Url='/app/insert.do?name=button'/></Form></Present>"),
					"part.xml", Hosting.Template("", "<Tutorial><Print>{'part ', x}</Print></Tutorial>"),
					"report.xml", Hosting.Template("", "<Compose><Document><Layout><Row><Column><Label Text='Sales report'/></Column></Row></Layout></Document></Compose>"),
					"images/logo.png", "PNG");
			}
		}

		readonly ApplicationSite _Fixture;
		readonly Site _Site;

		public ApplicationTests(ApplicationSite site)
		{
			_Fixture = site;
			_Site = site.Site;
		}

		/// <summary>Runs an action URL through a page that executes it with ExecuteUrl ([url] in a script).</summary>
		Response Run(string url)
		{
			// The whole action URL is escaped because its own '?' and '=' would otherwise be read
			// as parameters of run.txt; for example "/app/insert.do?name=page" becomes
			// "/run.txt?Run=%2Fapp%2Finsert.do%3Fname%3Dpage", and run.xml's {[Run]} executes it.
			return _Site.Get("/run.txt?Run=" + Uri.EscapeDataString(url));
		}

		[Fact]
		public void ApplicationRunsThroughExecuteUrlAndExecuteButton()
		{
			// A fresh table makes the row lists below exact, whatever earlier checks inserted.
			Repo.Sql("DROP TABLE IF EXISTS app_rows; CREATE TABLE app_rows (id INT, name VARCHAR(20))");
			// insert.xml runs its statement once per item of {1, 2} with n as the id and name from
			// the query string, giving rows 1|page and 2|page.
			Assert.Equal(200, Run("/app/insert.do?name=page").Status);
			// A plain GET only renders the form; the unchanged rows asserted next show the button
			// did not execute.
			Assert.Equal(200, _Site.Get("/form.html").Status);
			Assert.Equal("1|page,2|page", Repo.Sql("SELECT * FROM app_rows ORDER BY name, id"));
			// Posting the button's Identifier as a field value is what makes Button.Execute run
			// its Url.
			Assert.Equal(200, _Site.Post("/form.html", "_=Run").Status);
			// Ordering by name then id puts the two 'button' rows ahead of the two 'page' rows.
			Assert.Equal("1|button,2|button,1|page,2|page", Repo.Sql("SELECT * FROM app_rows ORDER BY name, id"));
		}

		[Fact]
		public void SqlTransactionRollsBackAFailingStatementAndTimeoutStopsAStatement()
		{
			Repo.Sql("DROP TABLE IF EXISTS app_rows; CREATE TABLE app_rows (id INT, name VARCHAR(20))");
			// The second statement names a column app_rows lacks, so the action fails with 500.
			Assert.Equal(500, Run("/app/rollback.do").Status);
			// An empty result means no rows: the first INSERT of (9, 'lost') was rolled back with
			// the failing one.
			Assert.Equal("", Repo.Sql("SELECT * FROM app_rows"));
			// SLEEP(60) under a one-second Timeout must fail well before a minute; the 40-second
			// bound leaves room for a slow server and still proves the statement was stopped.
			var watch = Stopwatch.StartNew();
			Assert.Equal(500, Run("/app/timeout.do").Status);
			Assert.InRange(watch.Elapsed.TotalSeconds, 0, 40);
		}

		[Fact]
		public void BackupCopiesAndDropsTheTableAndRestoreRenamesColumnsAroundPreAndPostStatements()
		{
			// The leftover app_copy_bak is dropped too, so SHOW TABLES below can only list what
			// backup.xml leaves behind.
			Repo.Sql("DROP TABLE IF EXISTS app_copy, app_copy_bak; CREATE TABLE app_copy (id INT, name VARCHAR(20)); INSERT INTO app_copy VALUES (1, 'one'), (2, 'two')");
			// Backup copies app_copy away and drops it, the Statement recreates it with title and
			// extra (default 7), and Restore copies the rows back with name renamed to title,
			// running PreStatement before the copy and PostStatement after it.
			Assert.Equal(200, Run("/app/backup.do").Status);
			// Traced: the pre row is inserted first as 0|pre|7, rows 1 and 2 come back with the
			// default extra 7, then the post update turns row 2's extra into 8.
			Assert.Equal("0|pre|7,1|one|7,2|two|8", Repo.Sql("SELECT * FROM app_copy ORDER BY id"));
			// Only app_copy itself matches app_copy%, so no backup copy of the table is left
			// behind.
			Assert.Equal("app_copy", Repo.Sql("SHOW TABLES LIKE 'app_copy%'"));
		}

		/// <summary>The message with this subject in the pickup folder.</summary>
		string Mail(string subject)
		{
			// Single throws on zero or several matches; mail files pile up in the fixture's folder
			// across checks, so each subject must be sent only once per fixture. The trailing CRLF
			// keeps "Plain" from matching a longer subject.
			return Directory.GetFiles(Path.Combine(_Fixture.Files, "mail")).Select(File.ReadAllText).Single(text => text.Contains("Subject: " + subject + "\r\n"));
		}

		[Fact]
		public void NotifyWritesTheMessageWithAPdfAttachmentToThePickupFolder()
		{
			Assert.Equal(200, Run("/app/notify.do").Status);
			var mail = Mail("Sales report");
			Assert.Contains("From: \"App\" <app@example.org>", mail);
			Assert.Contains("To: \"Boss\" <boss@example.org>", mail);
			Assert.Contains("Cc: cc@example.org", mail);
			Assert.Contains("Subject: Sales report", mail);
			Assert.Contains("content-type: text/html", mail);
			Assert.Contains("content-ID: <logo>", mail);
			// The HTML body is quoted-printable, where each '=' is written as "=3D".
			Assert.Contains("<p>Sales <img src=3D\"cid:logo\"></p>", mail);
			Assert.Contains("content-disposition: attachment; filename=report.pdf", mail);
			// The attachment's base64 text starts right after "filename=report.pdf" (19
			// characters), and Trim drops the line breaks before it. Cutting at the first '-'
			// stops at the next "--boundary" line, since base64 never uses '-';
			// Convert.FromBase64String skips the line breaks inside it.
			var pdf = mail.Substring(mail.IndexOf("filename=report.pdf") + 19).Trim().Split('-')[0];
			// "%PDF" shows the attachment URL /report.pdf was rendered from report.xml as a PDF
			// rather than copied as text.
			Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String(pdf)));
		}

		[Fact]
		public void NotifyWritesATextBodyBesideItsAttachmentAsMimeParts()
		{
			Assert.Equal(200, Run("/app/text.do").Status);
			var text = Mail("Plain");
			// The boundary may be quoted or not; the group stops at a quote, a semicolon or the
			// line end.
			var boundary = Regex.Match(text, "boundary=\"?([^\";\r\n]+)").Groups[1].Value;
			var parts = text.Split(new[] { "--" + boundary }, StringSplitOptions.None);
			Assert.Equal(4, parts.Length); // before the first part, the body, the attachment, after the last
			Assert.Contains("content-type: text/plain", parts[1]);
			Assert.Contains("Plain words", parts[1]);
			Assert.Contains("filename=report.pdf", parts[2]);
		}

		[Fact]
		public void CancelTaskStopsAStartedLoggedTaskBeforeItsNextStep()
		{
			// Emptying the task tables lets Repo.Scalar, which reads one value, see only the
			// instance this check starts.
			Repo.Sql("DELETE FROM Dralenex.Tasks; DELETE FROM Dralenex.TaskInstances; DELETE FROM Dralenex.TaskInstanceSteps");
			// The handler starts the task and answers at once; the steps run on while the check
			// goes on.
			Assert.Equal(200, _Site.Get("/task/start.sys?Url=/app/slow.xml").Status);
			// Polls for up to 600 × 100 ms = 60 s until the instance is inside its three-second
			// sleep step; "as string" turns a DBNull or no row into null, so the loop keeps
			// waiting. On timeout the loop just ends and the asserts below fail.
			for (var i = 0; i < 600 && Repo.Scalar("SELECT CurrentStepName FROM Dralenex.TaskInstances") as string != "sleep"; i++)
				Thread.Sleep(100);
			// Cancel arrives while "sleep" is still running and answers with a 303 to RedirectUrl.
			Assert.Equal(303, _Site.Get("/task/cancel.sys?TaskId=/app/slow.xml&TaskInstanceId=1&RedirectUrl=/tasks.html").Status);
			Assert.Contains("'TaskInstanceId' is required.", _Site.Get("/task/cancel.sys?TaskId=/app/slow.xml").Error);
			// Waits, again up to 60 s, for EndedAt to stop being DBNull, that is for the instance
			// to finish the running step and stop.
			for (var i = 0; i < 600 && Repo.Scalar("SELECT EndedAt FROM Dralenex.TaskInstances") is DBNull; i++)
				Thread.Sleep(100);
			// Cancel is recorded as Y; of the two steps only "sleep" completed, so the state is
			// Incomplete.
			Assert.Equal("Y|Incomplete|2|1", Repo.Sql("SELECT Cancel, State, StepCount, CompletedStepCount FROM Dralenex.TaskInstances", "Dralenex"));
			Assert.Equal("sleep", Repo.Sql("SELECT StepName FROM Dralenex.TaskInstanceSteps"));
			// No late.txt proves the second step never ran after the cancel.
			Assert.False(File.Exists(Path.Combine(_Fixture.Files, "late.txt")));
		}

		[Fact]
		public void TaskRunsStepsSavesResponsesAndLogsItsStepsAndErrors()
		{
			Repo.Sql("DROP TABLE IF EXISTS app_rows; CREATE TABLE app_rows (id INT, name VARCHAR(20));"
				+ "DELETE FROM Dralenex.Tasks; DELETE FROM Dralenex.TaskInstances; DELETE FROM Dralenex.TaskInstanceSteps");
			// The asserts that follow read the saved responses and logged steps right away, so the
			// task is expected to have finished all its steps before the 303 reply comes back,
			// despite Async='true'.
			var response = _Site.Get("/app/task.xml");
			Assert.Equal(303, response.Status);
			Assert.Equal("/done.html", response.RedirectUrl);
			// The Steps loop over 'a' and 'b' makes step "part a" fetch /part.txt?x=a, which
			// prints "part a", saved as a.txt; Trim removes the trailing line break of the page
			// output.
			Assert.Equal("part a", File.ReadAllText(Path.Combine(_Fixture.Files, "a.txt")).Trim());
			Assert.Equal("part b", File.ReadAllText(Path.Combine(_Fixture.Files, "b.txt")).Trim());
			// The logo step gives no ResponseFileName, and the file is expected under the URL's
			// last segment, logo.png.
			Assert.Equal("PNG", File.ReadAllText(Path.Combine(_Fixture.Files, "logo.png")));
			// The insert step ran insert.do?name=step, so both statement items wrote a row named
			// step.
			Assert.Equal("1|step,2|step", Repo.Sql("SELECT * FROM app_rows ORDER BY id"));
			Assert.Equal("/app/task.xml|Nightly", Repo.Sql("SELECT * FROM Dralenex.Tasks"));
			// StepCount 5 is part a, part b, logo, insert and broken; the four good steps
			// completed and broken raised the one error, which leaves the instance Incomplete.
			Assert.Equal("1|Parts|Incomplete|5|4|1", Repo.Sql("SELECT TaskInstanceId, TaskDescription, State, StepCount, CompletedStepCount, ErrorCount FROM Dralenex.TaskInstances WHERE EndedAt IS NOT NULL"));
			Assert.Equal("broken,insert,logo,part a,part b", Repo.Sql("SELECT StepName FROM Dralenex.TaskInstanceSteps WHERE EndedAt IS NOT NULL ORDER BY StepName"));
			// The broken step's URL has no handler, and its error text is kept on its own step
			// row.
			Assert.Contains("No handler was found for '/nothing.txt'.", Repo.Sql("SELECT ErrorMessage FROM Dralenex.TaskInstanceSteps WHERE ErrorMessage IS NOT NULL AND StepName = 'broken'"));
		}

		[Fact]
		public void StartTaskLaunchesSsOnATaskAndRefusesOtherUrls()
		{
			var response = _Site.Get("/task/start.sys?Url=/app/started.xml&RedirectUrl=/done.html", "A=b");
			Assert.Equal(303, response.Status);
			Assert.Equal("/done.html", response.RedirectUrl);
			// A URL that has a handler but no Task is refused with an error, not started.
			Assert.Contains("Url '/part.txt' does not perform a task.", _Site.Get("/task/start.sys?Url=/part.txt").Error);
			Assert.Contains("No handler was found for url '/nothing.txt'.", _Site.Get("/task/start.sys?Url=/nothing.txt").Error);
			var started = Path.Combine(_Fixture.Files, "started.txt");
			// The task runs outside the request, so this polls up to 60 s for its step to write
			// started.txt.
			for (var i = 0; i < 600 && !File.Exists(started); i++)
				Thread.Sleep(100);
			// The file can exist before its text is fully written; the extra half second keeps the
			// read from seeing a partial file.
			Thread.Sleep(500);
			Assert.Equal("part started", File.ReadAllText(started).Trim());
		}
	}
}
