/*
 * Integration checks of the engine's data queries: each request names a template and an output
 * extension, mostly .csv, whose text Csv compares after turning every CRLF into '|'. The DataSite
 * fixture, built once for the class, writes small data files and one Select template per case into
 * a site, points the engine log at a temporary file and caps the data governor at 1000 cells. Its
 * constructor then seeds MariaDB tables and copies further files in, and its Dispose drops the
 * tables and deletes the log. Failing requests are checked through Error, which returns only what
 * the log gained. Site files, tables and log are shared, and the sync and cache checks change
 * data_sync and watched.csv.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Dralenex.Tests
{
	public class DataTests : IClassFixture<DataTests.DataSite>
	{
		/// <summary>
		/// The Path attribute of a file query: the site's data folder.
		/// </summary>
		const string Data = "Path=\"{String.Join('', {System.RootFilePath(), '/data'})}\"";

		/// <summary>
		/// The engine's log (LogEnabled): a failed request answers 500 and logs its exception here.
		/// </summary>
		static readonly string Log = Path.Combine(Path.GetTempPath(), "dralenex-data-" + Guid.NewGuid().ToString("N") + ".log");

		/// <summary>
		/// IDisposable so xUnit calls Dispose once, after the last check of the class, to drop the
		/// tables and delete the log.
		/// </summary>
		public class DataSite : IDisposable
		{
			/// <summary>
			/// LogConnections names the log file without quotes, so the SmartInspect stub's
			/// patterns take the file name only up to a comma or a closing parenthesis; a temporary
			/// path holding either would cut the name short and nothing would be logged. The cap of
			/// 1000 cells is what governor.xml's 1200 values exceed. Several files are built to
			/// trip a reader: lines.csv has a title line, a comment line and an empty Age,
			/// amounts.csv a quoted "1,200", and coded.txt no final line break.
			/// </summary>
			public readonly Site Site = new Site(
				"Configuration.xml", Hosting.Configuration("<Setting Name='LogEnabled' Value='Y'/><Setting Name='DataGovernorMaximumCellCount' Value='1000'/><Setting Name='LogConnections' Value='text(filename=" + Log + ")'/>", "",
					"<DataProviders><DataProvider Name='MySql.Data' Assembly='MySql.Data' ConnectionType='MySql.Data.MySqlClient.MySqlConnection' ConnectionStringBuilderType='MySql.Data.MySqlClient.MySqlConnectionStringBuilder'/></DataProviders>"
					+ "<DataSources><DataSource Name='db' Type='MySQL' Provider='MySql.Data' ConnectionString='" + Repo.Db + "'/></DataSources>"),
				"data/people.csv", "Name,Age,City\nAnn,30,Oslo\nBob,25,Rome\nCyd,41,Oslo\n",
				"data/people.tab", "Name\tCity\nZoë\tOslo\n",
				"data/lines.csv", "a title line\nName,Age\n#a comment\nAnn,\nBob,25\n",
				"data/fixed.txt", "Ann030\nBob025\n",
				"data/amounts.csv", "Name,Amount\nAnn,\"1,200\"\nBob,30\n",
				"data/people.xml", "<People><Person Name='Ann' Age='30'/><Person Name='Bob' Age='25'/></People>",
				"data/book.xml", "<?xml version='1.0'?><Workbook xmlns='urn:schemas-microsoft-com:office:spreadsheet' xmlns:ss='urn:schemas-microsoft-com:office:spreadsheet'>"
					+ "<Worksheet ss:Name='People'><Table><Row><Cell><Data ss:Type='String'>Ann</Data></Cell><Cell><Data ss:Type='Number'>30</Data></Cell></Row>"
					+ "<Row><Cell><Data ss:Type='String'>Bob</Data></Cell><Cell><Data ss:Type='Number'>25</Data></Cell></Row></Table></Worksheet>"
					+ "<Worksheet ss:Name='Empty'/></Workbook>",
				"data/born.xml", "<?xml version='1.0'?><Workbook xmlns='urn:schemas-microsoft-com:office:spreadsheet' xmlns:ss='urn:schemas-microsoft-com:office:spreadsheet'>"
					+ "<Worksheet ss:Name='Born'><Table><Row><Cell><Data ss:Type='String'>Ann</Data></Cell><Cell><Data ss:Type='DateTime'>1994-05-01T00:00:00.000</Data></Cell></Row></Table></Worksheet></Workbook>",
				"csv.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y'><Column Name='Name'/><Column Name='Age' Type='Number'/><Column Name='City'/></CsvFile>"),
				"lines.xml", Select("<CsvFile " + Data + " FileName='lines.csv' FirstRowContainsFieldNames='Y' StartRowNumber='2' LineFilter=\"{String.Left(Line, 1) != '#'}\">"
					+ "<AutoCorrect><Column Name='Age' Type='Number' MissingValue='0'/></AutoCorrect></CsvFile>"),
				"tab.xml", Select("<TabDelimitedFile " + Data + " FileName='people.tab' FirstRowContainsFieldNames='Y' Encoding='utf-8'/>"),
				"tabascii.xml", Select("<TabDelimitedFile " + Data + " FileName='people.tab' FirstRowContainsFieldNames='Y'/>"),
				"csvview.xml", Select("<CsvView " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y'><Column Name='Name'/><Column Name='City' Sort='Y'/></CsvView>"),
				"tabview.xml", Select("<TabDelimitedView " + Data + " FileName='people.tab' FirstRowContainsFieldNames='Y'/>"),
				"amounts.xml", Select("<CsvView " + Data + " FileName='amounts.csv' FirstRowContainsFieldNames='Y'><Column Name='Name'/><Column Name='Amount' Type='Number'/></CsvView>"),
				"fixed.xml", Select("<FixedWidthFile " + Data + " FileName='fixed.txt'><Column Name='Name' Width='3'/><Column Name='Age' Width='3' Type='Number'/><Column Name='Filler' Width='1'/></FixedWidthFile>"),
				"data/coded.txt", "XAnn030\nXBob025",
				"coded.xml", Select("<FixedWidthFile " + Data + " FileName='coded.txt'><Column Name='Kind' Width='1' Value=\"{'person'}\"/><Column Name='Name' Width='3'/><Column Name='Age' Width='3' Type='Number'/><Column Name='Filler' Width='1'/></FixedWidthFile>"),
				"xls.xml", Select("<XlsFile " + Data + " FileName='people.xls' FirstRowContainsFieldNames='Y'/>"),
				"xlssheets.xml", Select("<XlsFile.Worksheets " + Data + " FileName='people.xls'/>"),
				"xlsx.xml", Select("<XlsxFile " + Data + " FileName='people.xlsx' FirstRowContainsFieldNames='Y' InferDataTypes='Y'/>"),
				"xlsxtext.xml", Select("<XlsxFile " + Data + " FileName='people.xlsx' FirstRowContainsFieldNames='Y'><Column Name='Name'/><Column Name='Born'/></XlsxFile>"),
				"xlsxsheets.xml", Select("<XlsxFile.Worksheets " + Data + " FileName='people.xlsx'/>"),
				"xmlbook.xml", Select("<XmlWorkbook " + Data + " FileName='book.xml'/>"),
				"xmlborn.xml", Select("<XmlWorksheet " + Data + " FileName='born.xml' WorksheetName='Born'><Column Name='Name' Index='1'/><Column Name='Born' Index='2' Type='Date'/></XmlWorksheet>"),
				"xmlempty.xml", Select("<XmlWorksheet " + Data + " FileName='book.xml' WorksheetName='Empty'><Column Name='Name' Index='1'/><Column Name='Age' Index='2' Type='Number'/></XmlWorksheet>"),
				"xmlsheet.xml", Select("<XmlWorksheet " + Data + " FileName='book.xml' WorksheetName='People'><Column Name='Name' Index='1'/><Column Name='Age' Index='2' Type='Number'/></XmlWorksheet>"),
				"xmlfile.xml", Select("<Xml " + Data + " FileName='people.xml' XPath='/People/Person'><Column Name='Name'/><Column Name='Age' Type='Number'/></Xml>"),
				"directory.xml", Select("<Directory " + Data + " DefaultSelect='N'><Column Name='FileName' Select='Y' Filters='people.*' Sort='Y'/></Directory>"),
				"table.xml", Select("<Table><Column Name='A' Values='{{1, 2, 3}}' Type='Number'/><Column Name='B' Values=\"{{'x', 'y', 'z'}}\"/></Table>"),
				"bignumbers.xml", Select("<Table><Column Name='N' Type='Number' Values='{{3000000000, 5}}' Sort='Y'/></Table>"),
				"places.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Query><Table>"
					+ "<Column Name='Place' Values=\"{{'Oslo', 'R&amp;D'}}\"/><Column Name='Lat' Type='Number' Values='{{59.9, 41.9}}' Tags='Map.Latitude'/>"
					+ "<Column Name='Lon' Type='Number' Values='{{10.7, 12.5}}' Tags='Map.Longitude'/></Table></Query>"
					+ "<Schema Title='Places'><Column Name='Place' Title='Where'/><Link Name='Map' Url=\"{'/map.html'}\"/></Schema></Select></Template>",
				"sqltable.xml", Select("<SqlTable DataSource='db' Name='data_people'><Column Name='Name' Sort='Y'/><Column Name='Age'/></SqlTable>"),
				"native.xml", Select("<NativeSql DataSource='db'>SELECT Name, Age FROM data_people WHERE Age &gt; :MinAge: ORDER BY Name</NativeSql>"),
				"nativename.xml", Select("<NativeSql DataSource='db'>SELECT Age FROM data_people WHERE Name = :Who:</NativeSql>"),
				"functions-db.xml", Select("<List Name='Result' Values=\"{{Select.DataSourceExists('db'), Select.TableExists('db', 'dralenex', 'data_people'), Select.TableExists('db', 'dralenex', 'data_none'), "
					+ "Select.ViewExists('db', 'dralenex', 'data_view'), Select.TableColumnExists('db', 'dralenex', 'data_people', 'Age'), String.Join(' ', Select.GetTableNames('db', 'dralenex', 'data_pe%')), "
					+ "String.Join(' ', Select.GetViewNames('db', 'dralenex', 'data_v%')), Select.AggregateValue('db', 'dralenex', 'data_people', 'MAX', 'Age', null, null), "
					+ "String.Join(' ', Select.GetColumnNames('/csv.xml')), String.Join(' ', Select.GetSchemaLinkNames('/places.xml'))}}\"/>"),
				"sync.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Synchronize><Query><Table><Column Name='Id' Type='Number' Values='{{1, 3}}'/><Column Name='Name' Values=\"{{'new', 'add'}}\"/></Table></Query>"
					+ "<Update DataSource='db'><BaseTable Name='data_sync' Action='InsertUpdate'><Column Name='Id' Key='Y'/><Column Name='Name'/></BaseTable></Update></Synchronize></Template>",
				"runsync.xml", Select("<List Name='Result' Values=\"{{['/sync.xml']}}\"/>"),
				"group.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y' Group='Y'><Column Name='City' Sort='Y'/><Column Name='Age' Type='Number' Sum='Y'/></CsvFile>"),
				"rowfilter.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y' RowFilter='{Age &gt; 26}'><Column Name='Name'/><Column Name='Age' Type='Number'/></CsvFile>"),
				"agefilter.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y'><Column Name='Name'/><Column Name='Age' Type='Number' Filters='3*'/></CsvFile>"),
				"filters.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y'><Column Name='Name' Filters=\"{{'A*', '!*n', 'Bob'}}\"/><Column Name='Age' Type='Number' Filters='..30'/></CsvFile>"),
				"transpose.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y' TransposeColumns='Y' RowLimit='3'><Column Name='Name'/>"
					+ "<Column Name='Field' TransposeName='Y' Filters=\"{{'Age', 'City'}}\"/><Column Name='Value' TransposeValue='Y'/></CsvFile>"),
				"sample.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y' SampleOnly='Y' SampleSize='2'/>"),
				"auto.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y' AutoSelect='Y' AutoSort='Y' AutoFilter='Y'><Column Name='Name'/><Column Name='Age' Type='Number'/><Column Name='City'/></CsvFile>"),
				"access.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y' UserAccessCriteriaType='Region'/>"),
				"cached.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y' Cacheable='Y' AutoFilter='Y'><Column Name='Name'/><Column Name='City'/></CsvFile>"),
				"data/watched.csv", "A\n1\n",
				"watched.xml", Select("<CsvView " + Data + " FileName='watched.csv' FirstRowContainsFieldNames='Y'/>"),
				"governor.xml", Select("<List Name='N' Values='{1..1200}'/>"),
				"missing.xml", Select("<CsvFile " + Data + " FileName='missing.csv'/>"),
				"badfilter.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y'><Column Name='Age' Type='Number' Filters='old'/></CsvFile>"),
				"nosource.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Synchronize><Query><List Name='Id' Values='{{1}}'/></Query>"
					+ "<Update DataSource='nope'><BaseTable Name='data_sync'><Column Name='Id' Key='Y'/></BaseTable></Update></Synchronize></Template>",
				"runnosource.xml", Select("<List Name='Result' Values=\"{{['/nosource.xml']}}\"/>"),
				"merged.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Query><List Name='X' Values=\"{{'a', 'b'}}\"/></Query><Query><List Name='X' Values=\"{{'c'}}\"/></Query></Select></Template>",
				"mergedcolumns.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Query><Table><Column Name='X' Values=\"{{'a', 'b'}}\"/><Column Name='Y' Values=\"{{'1', '2'}}\"/></Table></Query>"
					+ "<Query><List Name='X' Values=\"{{'c'}}\"/></Query></Select></Template>",
				"nested.xml", Select("<Table><Column Name='Town' Values=\"{{'Rome', 'Oslo'}}\"/></Table><Query><CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y'><Column Name='Name'/><Column Name='City' Filters='{{Town}}'/></CsvFile></Query>"),
				"list.xml", Select("<List Name='Fruit' Values=\"{{'pear', 'apple'}}\" Sort='Y'/>"),
				"handlers.xml", Select("<HttpHandlers DefaultSelect='N'><Column Name='ID' Select='Y' Filters='Logout'/><Column Name='Url' Select='Y'/></HttpHandlers>"),
				"settings.xml", Select("<Configuration.Settings><Column Name='Name' Filters='DefaultPage'/><Column Name='Value'/></Configuration.Settings>"),
				"Passwords.xml", "<Passwords xmlns='http://telvato.com/suite/passwords'><Password Name='mail' Value='secret'/><MaskedPassword Name='db' Value='x'/></Passwords>",
				"passwordlist.xml", Select("<Configuration.Passwords><Column Name='Name' Sort='Y'/><Column Name='Type'/></Configuration.Passwords>"),
				"datasources.xml", Select("<Configuration.DataSources DefaultSelect='N'><Column Name='Name' Select='Y'/><Column Name='Type' Select='Y'/></Configuration.DataSources>"),
				"functions.xml", Select("<ScriptFunctions DefaultSelect='N'><Column Name='Namespace' Select='Y' Filters='Tutorial'/><Column Name='Name' Select='Y'/></ScriptFunctions>"),
				"reuse.xml", Select("<Select Url='/csv.xml'><Column Name='Name'/><Column Name='Age' Filters='28..'/></Select>"),
				"first.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Script.Select Url='/csv.xml'/><Query><List Name='First' Values='{{Name, Age}}'/></Query></Select></Template>");

			/// <summary>
			/// Wraps one query element in a Select template with Access='AllUsers', so each case's
			/// file holds only the query being checked.
			/// </summary>
			public static string Select(string query)
			{
				return "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Query>" + query + "</Query></Select></Template>";
			}

			public DataSite()
			{
				// The ids put the rows in the order Cyd, Ann, Bob, so any output sorted by name
				// proves a sort took place; data_sync starts with rows 1 'old' and 2 'gone' for
				// the synchronize check.
				Repo.Sql("DROP TABLE IF EXISTS data_people; CREATE TABLE data_people (Id INT PRIMARY KEY, Name VARCHAR(20), Age INT);"
					+ "INSERT INTO data_people VALUES (1, 'Cyd', 41), (2, 'Ann', 30), (3, 'Bob', 25);"
					+ "CREATE OR REPLACE VIEW data_view AS SELECT Name FROM data_people;"
					+ "DROP TABLE IF EXISTS data_sync; CREATE TABLE data_sync (Id INT PRIMARY KEY, Name VARCHAR(20)); INSERT INTO data_sync VALUES (1, 'old'), (2, 'gone')");
				// Site.Root/data already exists because the site was built with data/ files; the
				// copied files include the people.xls and people.xlsx that the spreadsheet and
				// directory checks read.
				foreach (var file in Directory.GetFiles(Path.Combine(Repo.Root, "tests", "data", "data")))
					File.Copy(file, Path.Combine(Site.Root, "data", Path.GetFileName(file)));
			}

			public void Dispose()
			{
				// The view is dropped before the table it selects from.
				Repo.Sql("DROP VIEW data_view; DROP TABLE data_people; DROP TABLE data_sync");
				File.Delete(Log);
			}
		}

		readonly Site _Site;

		public DataTests(DataSite site)
		{
			_Site = site.Site;
		}

		static string Ok(Response response)
		{
			// The failure message carries status, error and body, so a failed request shows why.
			Assert.True(response.Status == 200, response.Status + " " + response.Error + response.Text);
			return response.Text;
		}

		/// <summary>
		/// Requests a URL that fails and returns what the engine logged of it.
		/// </summary>
		string Error(string url)
		{
			// The log's size before the request marks where this request's entries begin; with no
			// log file yet it is 0. The stub appends each entry with File.AppendAllText during the
			// call and holds nothing open, so the entries are in the file when the response
			// returns.
			var length = File.Exists(Log) ? new FileInfo(Log).Length : 0;
			Assert.Equal(500, _Site.Get(url).Status);
			return File.ReadAllText(Log).Substring((int)length);
		}

		string Csv(string url)
		{
			// Each row, the last included, ends in '|': "Name,Age|Ann,30|".
			return Ok(_Site.Get(url)).Replace("\r\n", "|");
		}

		[Fact]
		public void CsvFile()
		{
			Assert.Equal("Name,Age,City|Ann,30,Oslo|Bob,25,Rome|Cyd,41,Oslo|", Csv("/csv.csv"));
		}

		[Fact]
		public void CsvFileStartsAtARowFiltersLinesAndCorrectsMissingValues()
		{
			// Traced: StartRowNumber 2 skips the title line so row 2 gives the field names,
			// LineFilter drops "#a comment", AutoCorrect turns Ann's empty Age into 0, and Bob
			// keeps 25.
			Assert.Equal("Name,Age|Ann,0|Bob,25|", Csv("/lines.csv"));
		}

		[Fact]
		public void TabDelimitedFileReadsItsEncoding()
		{
			Assert.Equal("Name,City|Zoë,Oslo|", Csv("/tab.csv"));
			// Without Encoding the file is not read as UTF-8, and each of the two bytes of ë
			// becomes '?'.
			Assert.Equal("Name,City|Zo??,Oslo|", Csv("/tabascii.csv"));
		}

		[Fact]
		public void CsvViewAndTabDelimitedView()
		{
			// Sorting on City puts both Oslo rows before Rome, and Ann stays ahead of Cyd as in
			// the file.
			Assert.Equal("Name,City|Ann,Oslo|Cyd,Oslo|Bob,Rome|", Csv("/csvview.csv"));
			Assert.Equal("Name,City|Zoë,Oslo|", Csv("/tabview.csv"));
		}

		[Fact]
		public void CsvViewReadsANumberWithAThousandsSeparator()
		{
			// The quoted "1,200" stays one field, and the Number column reads its comma as a
			// thousands separator, giving 1200.
			Assert.Equal("Name,Amount|Ann,1200|Bob,30|", Csv("/amounts.csv"));
		}

		[Fact]
		public void FixedWidthFile()
		{
			// Widths 3 and 3 split "Ann030" into Name Ann and Age 030, which as a Number prints
			// 30.
			Assert.Equal("Name,Age|Ann,30|Bob,25|", Csv("/fixed.csv"));
		}

		[Fact]
		public void FixedWidthFileSkipsTheWidthOfAValueColumnAndKeepsALastRecordWithoutItsLineBreak()
		{
			// In "XAnn030" the 'X' is taken by Kind's width while Kind shows its Value 'person';
			// the last line, "XBob025" with no line break, is still read.
			Assert.Equal("Kind,Name,Age|person,Ann,30|person,Bob,25|", Csv("/coded.csv"));
		}

		[Fact]
		public void XlsFileAndItsWorksheets()
		{
			Assert.Equal("Name,Age,Born|Ann,30,05/01/1994|Bob,25,12/31/1999|", Csv("/xls.csv"));
			Assert.Equal("Worksheet|People|Notes|", Csv("/xlssheets.csv"));
		}

		[Fact]
		public void XlsxFileAndItsWorksheets()
		{
			Assert.Equal("Name,Age,Born|Ann,30,05/01/1994|Bob,25,12/31/1999|", Csv("/xlsx.csv"));
			// Without type inference a cell is text, in its number format where oleaut32.dll formats it (Windows).
			Assert.Matches("^Name,Born\\|Ann,(34455|1994-05-01)\\|", Csv("/xlsxtext.csv"));
			Assert.Equal("Worksheet|People|Notes|", Csv("/xlsxsheets.csv"));
		}

		[Fact]
		public void XmlWorkbookAndWorksheet()
		{
			// The two-row People sheet and the Empty sheet, which has no Table at all, are each
			// summed up in one row.
			Assert.Equal("WorksheetName,RowCount,ColumnCount|People,2,0|Empty,0,0|", Csv("/xmlbook.csv"));
			Assert.Equal("Name,Age|Ann,30|Bob,25|", Csv("/xmlsheet.csv"));
		}

		[Fact]
		public void XmlWorksheetReadsSpreadsheetDatesAndAnEmptySheet()
		{
			Assert.Equal("Name,Born|Ann,05/01/1994|", Csv("/xmlborn.csv"));
			// An empty sheet still yields the declared columns, so only the header line is
			// written.
			Assert.Equal("Name,Age|", Csv("/xmlempty.csv"));
		}

		[Fact]
		public void XmlFile()
		{
			// XPath picks each Person element, and the columns read its attributes of the same
			// name.
			Assert.Equal("Name,Age|Ann,30|Bob,25|", Csv("/xmlfile.csv"));
		}

		[Fact]
		public void DirectoryListsItsFiles()
		{
			// people.* matches the three files written by the site plus the two copied in by the
			// fixture constructor; DefaultSelect='N' leaves FileName as the only column, sorted.
			Assert.Equal("FileName|people.csv|people.tab|people.xls|people.xlsx|people.xml|", Csv("/directory.csv"));
		}

		[Fact]
		public void SqlTableOnMariaDb()
		{
			// Sort on Name reorders the seeded Cyd, Ann, Bob.
			Assert.Equal("Name,Age|Ann,30|Bob,25|Cyd,41|", Csv("/sqltable.csv"));
		}

		[Fact]
		public void NativeSqlBindsItsParameter()
		{
			// MinAge=28 keeps Ann (30) and Cyd (41) and drops Bob (25).
			Assert.Equal("Name,Age|Ann,30|Cyd,41|", Csv("/native.csv?MinAge=28"));
			// The value is bound, not spliced into the text: a quote in it matches nothing.
			Assert.Equal("Age|", Csv("/nativename.csv?Who=" + Uri.EscapeDataString("Ann' OR 'x'='x")));
			Assert.Equal("Age|30|", Csv("/nativename.csv?Who=Ann"));
		}

		[Fact]
		public void SynchronizeWritesTheRowsIntoATable()
		{
			// runsync.xml runs sync.xml through a script call. InsertUpdate keyed on Id updates
			// row 1 to 'new' and inserts row 3 'add', while row 2, absent from the source, stays
			// as 'gone'.
			Ok(_Site.Get("/runsync.csv"));
			Assert.Equal("1|new,2|gone,3|add", Repo.Sql("SELECT Id, Name FROM data_sync ORDER BY Id"));
		}

		[Fact]
		public void SelectFunctionsReadTablesViewsColumnsAndLinks()
		{
			// Traced in order: db exists, data_people exists, data_none does not, data_view
			// exists, Age is a column, data_pe% matches data_people, data_v% matches data_view,
			// MAX(Age) is 41, csv.xml's columns are Name Age City, and places.xml's only schema
			// link is Map.
			Assert.Equal("Result|Y|Y|N|Y|Y|data_people|data_view|41|Name Age City|Map|", Csv("/functions-db.csv"));
		}

		[Fact]
		public void GroupAndSum()
		{
			// Grouped on City with Age summed: Oslo is 30 + 41 = 71, Rome is 25.
			Assert.Equal("City,Age|Oslo,71|Rome,25|", Csv("/group.csv"));
		}

		[Fact]
		public void RowFilterAndFilters()
		{
			Assert.Equal("Name,Age|Ann,30|Cyd,41|", Csv("/rowfilter.csv"));
			// Name: A* or Bob but not ending in n; Age: up to 30.
			Assert.Equal("Name,Age|Bob,25|", Csv("/filters.csv"));
		}

		[Fact]
		public void AWildcardFilterOnANumberColumn()
		{
			// '3*' matches the text of 30 only, not 25 or 41.
			Assert.Equal("Name,Age|Ann,30|", Csv("/agefilter.csv"));
		}

		[Fact]
		public void TransposeSampleAndAutoQueryString()
		{
			// Each person's Age and City become rows of Field and Value; RowLimit 3 counts these
			// output rows, so Bob's City is cut off.
			Assert.Equal("Name,Field,Value|Ann,Age,30|Ann,City,Oslo|Bob,Age,25|", Csv("/transpose.csv"));
			// SampleSize 2 keeps the first two rows of the file.
			Assert.Equal("Name,Age,City|Ann,30,Oslo|Bob,25,Rome|", Csv("/sample.csv"));
			// The query string filters City to Oslo, selects only Name and Age, and sorts Age
			// descending, so Cyd (41) comes before Ann (30).
			Assert.Equal("Name,Age|Cyd,41|Ann,30|", Csv("/auto.csv?City=Oslo&Select=" + Uri.EscapeDataString("{'Name', 'Age'}") + "&Sort=Age&SortDescending=Age"));
		}

		[Fact]
		public void UserAccessCriteriaOfAnotherTypeGrantNoRows()
		{
			// The query still writes its header, but no rows.
			Assert.Equal("Name,Age,City|", Csv("/access.csv"));
		}

		[Fact]
		public void CacheableQueriesAndAViewInvalidatedWhenItsFileChanges()
		{
			Assert.Equal("Name,City|Ann,Oslo|Cyd,Oslo|", Csv("/cached.csv?City=Oslo"));
			// The same cached query with a different filter must give its own rows, not the Oslo
			// rows cached just before.
			Assert.Equal("Name,City|Bob,Rome|", Csv("/cached.csv?City=Rome"));
			Assert.Equal("A|1|", Csv("/watched.csv"));
			// Rewriting the file must invalidate the view; the change is noticed asynchronously,
			// so the loop polls up to 50 × 100 ms = 5 s.
			File.WriteAllText(Path.Combine(_Site.Root, "data", "watched.csv"), "A\n2\n");
			var text = "";
			for (var i = 0; i < 50 && text != "A|2|"; i++)
			{
				global::System.Threading.Thread.Sleep(100);
				text = Csv("/watched.csv");
			}
			Assert.Equal("A|2|", text);
		}

		[Fact]
		public void DataGovernorStopsARequestOverItsCellCount()
		{
			// The list's 1200 single-column rows are 1200 cells, over the configured 1000.
			Assert.Contains("DataGovernorException", Error("/governor.csv"));
		}

		[Fact]
		public void ErrorsOfAMissingFileABadFilterAndAnUnknownDataSource()
		{
			Assert.Contains("FileNotFoundException: Could not find file", Error("/missing.csv"));
			Assert.Contains("'old' is not a valid Number value.", Error("/badfilter.csv"));
			Assert.Contains("Data source 'nope' is not defined.", Error("/runnosource.csv"));
		}

		[Fact]
		public void QueriesMergeAndNestPerRow()
		{
			// The second query's rows follow the first's: a, b, then c.
			Assert.Equal("X|a|b|c|", Csv("/merged.csv"));
			// The inner CsvFile runs once per Town row with Town as its City filter: Rome first
			// gives Bob, then Oslo gives Ann and Cyd; Town itself is not output.
			Assert.Equal("Name,City|Bob,Rome|Ann,Oslo|Cyd,Oslo|", Csv("/nested.csv"));
		}

		[Fact]
		public void QueriesMergeIntoTheFirstQuerysColumns()
		{
			// The merged row c has no Y, so its Y is empty.
			Assert.Equal("X,Y|a,1|b,2|c,|", Csv("/mergedcolumns.csv"));
		}

		[Fact]
		public void TableAndList()
		{
			Assert.Equal("A,B|1,x|2,y|3,z|", Csv("/table.csv"));
			// Sort='Y' puts apple before pear.
			Assert.Equal("Fruit|apple|pear|", Csv("/list.csv"));
		}

		[Fact]
		public void SortsANumberAboveTheIntRange()
		{
			// 3000000000 is above int.MaxValue (2147483647); a numeric sort puts 5 first, while a
			// text sort would put "3000000000" first.
			Assert.Equal("N|5|3000000000|", Csv("/bignumbers.csv"));
		}

		[Fact]
		public void OutputsAsHtmlCsvXmlXlsJsonAndText()
		{
			var html = _Site.Get("/places.html");
			Assert.StartsWith("text/html", html.ContentType);
			// The HTML table escapes R&D as R&amp;D.
			Assert.Contains("<table class=\"select\"><tr><td>Place<td>Lat<td>Lon<tr><td>Oslo<td>59.9<td>10.7<tr><td>R&amp;D<td>41.9<td>12.5</table>", Ok(html));
			// Bare LF line breaks, which Csv leaves alone, are turned into '|' too.
			Assert.Contains("<Dataset>|  <Row>|    <Place>Oslo</Place>|    <Lat>59.9</Lat>", Csv("/places.csv~xml").Replace("\n", "|"));
			var xls = Csv("/places.xls").Replace("\n", "|");
			Assert.Contains("<Worksheet ss:Name=\"Sheet1\">", xls);
			// The SpreadsheetML output types R&D as a ticked String cell and 41.9 as a Number
			// cell.
			Assert.Contains("<Data ss:Type=\"String\" x:Ticked=\"1\">R&amp;D</Data>|        </Cell>|        <Cell>|          <Data ss:Type=\"Number\">41.9</Data>", xls);
			var json = _Site.Get("/places.json");
			Assert.Equal("text/javascript", json.ContentType.Split(';')[0]);
			// JSON writes numbers unquoted and R&D without escaping.
			Assert.Equal("{\"columns\": [\"Place\", \"Lat\", \"Lon\"], \"rows\": [[\"Oslo\", 59.9, 10.7], [\"R&D\", 41.9, 12.5]]}", Ok(json).Trim());
			Assert.Equal(Ok(json), Ok(_Site.Get("/places.js")));
			// Plain text joins each row's values with no separator.
			Assert.Equal("Oslo59.910.7|R&D41.912.5|", Csv("/places.txt"));
			// .nul writes no rows, only their count.
			Assert.Equal("2 rows selected", Ok(_Site.Get("/places.nul")).Trim());
		}

		[Fact]
		public void OutputsAsKmlAndSchema()
		{
			var kml = Ok(_Site.Get("/places.kml"));
			// KML coordinates run longitude, latitude, altitude, taken from the columns tagged
			// Map.Longitude and Map.Latitude.
			Assert.Contains("<coordinates>10.7,59.9,0</coordinates>", kml);
			Assert.Contains("<SimpleData name=\"Place\">R&amp;D</SimpleData>", kml);
			Assert.Contains("[[10.7,59.9,0]]", Ok(_Site.Get("/places.kml~json")));
			var kmz = _Site.Get("/places.kmz");
			Assert.Equal("application/vnd.google-earth.kmz", kmz.ContentType);
			// A KMZ reply is a zip with one doc.kml entry, byte for byte the .kml output.
			using (var zip = Ionic.Zip.ZipFile.Read(new MemoryStream(kmz.Bytes)))
			{
				var doc = new MemoryStream();
				Assert.Single(zip.Entries);
				zip["doc.kml"].Extract(doc);
				Assert.Equal(kml, Encoding.UTF8.GetString(doc.ToArray()));
			}
			var schema = Ok(_Site.Get("/places.schema"));
			Assert.Contains("<Schema Access=\"AllUsers\" Title=\"Places\">", schema);
			// The Title comes from the Schema element, and Type follows from the query column.
			Assert.Contains("<Column Name=\"Place\" Type=\"String\" Title=\"Where\" Assist=\"Y\" />", schema);
			Assert.Contains("<Column Name=\"Lat\" Type=\"Number\" Tags=\"Map.Latitude\" />", schema);
			// A nested .xml Select hands its rows to the caller (see SelectReusesAnotherSelect); asked for itself it writes CSV text.
			var xml = _Site.Get("/places.xml");
			Assert.Equal("text/plain", xml.ContentType.Split(';')[0]);
			Assert.Equal(Ok(_Site.Get("/places.csv")), Ok(xml));
		}

		[Fact]
		public void EngineMetadata()
		{
			// Only the Logout handler passes the ID filter, with its Url.
			Assert.Equal("ID,Url|Logout,/logout.sys|", Csv("/handlers.csv"));
			Assert.Equal("Name,Value|DefaultPage,/home.html|", Csv("/settings.csv"));
			Assert.Equal("Name,Type|db,MySQL|", Csv("/datasources.csv"));
			// Listed by name with their type only; the password values are not output.
			Assert.Equal("Name,Type|db,Masked|mail,Plain|", Csv("/passwordlist.csv"));
			Assert.Equal("Namespace,Name|Tutorial,Tutorial.Hello|", Csv("/functions.csv"));
		}

		[Fact]
		public void SelectReusesAnotherSelect()
		{
			// csv.xml's rows pass through the reusing Select's Age filter 28..: Ann (30) and Cyd
			// (41).
			Assert.Equal("Name,Age|Ann,30|Cyd,41|", Csv("/reuse.csv"));
		}

		[Fact]
		public void ScriptSelectBindsTheFirstRow()
		{
			// Script.Select binds the first row of csv.xml, so Name and Age in the list evaluate
			// to Ann and 30.
			Assert.Equal("First|Ann|30|", Csv("/first.csv"));
		}
	}
}
