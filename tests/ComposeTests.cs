/*
 * Runs end-to-end requests against a site built once per test class. ComposeSite writes small CSV
 * files to a temporary folder, registers Select templates that read them and Compose templates
 * that report on them. Each test then asks for a template under some extension (html, xml, css,
 * csv, xls, pdf, chart, map) and checks the answer. Get checks the status and content type,
 * PdfText turns PDF bytes into text, Page fetches a separately served report page, and Flat
 * collapses whitespace. Most expected numbers follow from the sales rows: East is 100+50+200=350
 * and West is 70+30=100.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Dralenex.Tests
{
	/// <summary>
	/// Compose templates (Document, Table, List, Map) requested through the site, on CSV data read by Select templates.
	/// </summary>
	public class ComposeTests : IClassFixture<ComposeTests.ComposeSite>
	{
		/// <summary>
		/// xUnit builds this once and shares it with every test in the class, so the tests only
		/// read the files and templates it creates.
		/// </summary>
		public class ComposeSite
		{
			public readonly Site Site;

			public ComposeSite()
			{
				// A fresh folder name per run keeps concurrent or leftover runs from reading each
				// other's CSV files.
				var data = Path.Combine(Path.GetTempPath(), "compose-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(data);
				File.WriteAllText(Path.Combine(data, "sales.csv"), "Region,City,Day,Amount\nEast,Boston,2024-01-15,100\nEast,Boston,2024-02-15,50\nEast,Albany,2024-01-20,200\nWest,Denver,2024-01-10,70\nWest,Seattle,2024-03-05,30\n");
				File.WriteAllText(Path.Combine(data, "returns.csv"), "Region,City,Day,Amount\nEast,Boston,2024-03-01,20\n");
				File.WriteAllText(Path.Combine(data, "budget.csv"), "Region,City,Day,Amount\nEast,Boston,2024-01-01,1000\nWest,Denver,2024-01-01,1000\n");
				File.WriteAllText(Path.Combine(data, "geo.csv"), "City,Latitude,Longitude\nBoston,42.36,-71.06\nAlbany,42.65,-73.75\nDenver,39.74,-104.99\nSeattle,47.61,-122.33\n");
				// The columns argument must start with the '>' that closes the CsvFile tag, or
				// with further attributes before it, as the geo RowFilter does.
				Func<string, string, string> select = (file, columns) => Hosting.Template("", "<Select><Query><CsvFile Path='" + data + "' FileName='" + file + "' FirstRowContainsFieldNames='true'" + columns + "</CsvFile></Query></Select>");
				var sales = "><Column Name='Region'/><Column Name='City'/><Column Name='Day' Type='Date'/><Column Name='Amount' Type='Number'/>";
				var geo = "><Column Name='City'/><Column Name='Latitude' Type='Number' Tags='Map.Latitude'/><Column Name='Longitude' Type='Number' Tags='Map.Longitude'/>";
				// Shared table body: rows grouped by Region with a header and a 'Total <Region>'
				// footer, and a total on Amount.
				var table = "<DataSet Url='/data/sales.xml'/><Group Name='Region'><Column Name='Region'/><Header Text='{Region}'/><Footer Text=\"{'Total ', Region}\"/></Group><Column Name='City'/><Column Name='Amount'><Total/></Column>";
				// The same table, but each Region group starts a new page, which
				// GroupPageBreakStartsANewPage counts.
				var paged = table.Replace("<Group Name='Region'>", "<Group Name='Region' PageBreak='true'>");
				var regions = new StringBuilder("Region,City,Day,Amount\n");
				// Writes 260 regions, R001 to R260, one row each with an amount equal to its
				// number. A page break per group then yields 260 pages, and the last total is 260.
				for (var i = 1; i <= 260; i++)
					regions.Append("R" + i.ToString("000") + ",Boston,2024-01-01," + i + "\n");
				File.WriteAllText(Path.Combine(data, "regions.csv"), regions.ToString());
				// Site takes pairs of path and content. The repository's configuration is reused
				// with a PdfMergeEnabled setting added, and data/geo.xml keeps only the row whose
				// City equals the Where query value, which map.xml asks for per sales row.
				Site = new Site(
					"Configuration.xml", File.ReadAllText(Path.Combine(Repo.Root, "site", "Configuration.xml")).Replace("<Settings>", "<Settings><Setting Name='PdfMergeEnabled' Value='Y'/>"),
					"data/sales.xml", select("sales.csv", sales),
					"data/returns.xml", select("returns.csv", sales),
					"data/budget.xml", select("budget.csv", sales),
					"data/regions.xml", select("regions.csv", sales),
					"data/geo.xml", select("geo.csv", " RowFilter='{City = Where}'" + geo),
					"data/cities.xml", select("geo.csv", geo),
					"document.xml", Hosting.Template("", "<Compose><Document><Style Name='big' Value='font-size: 2em'/><Layout><Row><Column><Label Text='Sales report' Style=\"{'big'}\"/></Column><Column><Image Url=\"{'/images/logo.png'}\" Height='{20}' Width='{40}'/></Column></Row>"
						+ "<Row><Column ColumnSpan='{2}'><Report><DataSet Url=\"{'/data/sales.xml'}\"><Column Name='City'><Title Text=\"{'Town'}\"/></Column><Column Name='Month' Type='Date' Value='{String.Trim(Day)}' Format=\"{'MMM'}\"/><Column Name='Amount'><Title Text=\"{'Sum'}\"/><Total/></Column></DataSet>"
						+ "<Group Name='Region'><Column Name='Region'/><Header Text='{Region}'/><Footer Text=\"{'Total ', Region}\"/></Group></Report></Column></Row></Layout></Document></Compose>"),
					"pages.xml", Hosting.Template("", "<Compose><Document><Layout><Row><Column><Label Text='First page'/></Column></Row><Row><Column><PageBreak/></Column></Row><Row><Column><Label Text='Second page'/></Column></Row></Layout></Document></Compose>"),
					"days.xml", Hosting.Template("", "<Compose><Table Title='Days'><DataSet Url='/data/returns.xml'/><Column Name='City'/><Column Name='Day'/></Table></Compose>"),
					"parent.xml", Hosting.Template("", "<Compose><Document><Layout><Row><Column Url=\"{'/pages.html'}\"/></Row><Row><Column><Label Text=\"{String.Join('/', ['/cities.xml'])}\"/></Column></Row></Layout></Document></Compose>"),
					"table.xml", Hosting.Template("", "<Compose><Table Title='Sales'>" + table + "<Column Name='Balance' Value='{Amount}' RunningBalance='true'/><Criteria><Parameter Name='Year' Label='Sales year'/></Criteria></Table></Compose>"),
					"criteria.xml", Hosting.Template("", "<Compose><Table Title='Sales'>" + table + "<Criteria CsvInclude='true'><Parameter Name='Year' Label='Sales year'/></Criteria></Table></Compose>"),
					"combined.xml", Hosting.Template("", "<Compose><Table Title='Combined'>" + table + "<DataSet Url='/data/returns.xml' CombineTotalAsNegative='true'/><DataSet Url='/data/budget.xml' ExcludeFromTotal='true'/></Table></Compose>"),
					"sorted.xml", Hosting.Template("", "<Compose><Table Title='Sorted'>" + table.Replace("<Column Name='City'/>", "<Column Name='City' Value='{City}' Sort='true'/>") + "<DataSet Url='/data/returns.xml' CombineTotalAsNegative='true'/></Table></Compose>"),
					"paged.xml", Hosting.Template("", "<Compose><Table Title='Paged'>" + paged + "</Table></Compose>"),
					"long.xml", Hosting.Template("", "<Compose><Table Title='Long'>" + paged.Replace("/data/sales.xml", "/data/regions.xml") + "</Table></Compose>"),
					"aggregate.xml", Hosting.Template("", "<Compose><Table Title='By city' Aggregate='true'><DataSet Url='/data/sales.xml'/><Group Name='City'><Column Name='City'/><Detail><Column Name='Town' Value='{City}'/></Detail></Group><Column Name='Amount'><Total/></Column></Table></Compose>"),
					"cities.xml", Hosting.Template("", "<Compose><Table Title='Cities'><DataSet Url='/data/cities.xml'/><Column Name='City'/></Table></Compose>"),
					"onerow.xml", Hosting.Template("", "<Compose><Table Title='One row'><DataSet Url='/data/returns.xml'/><Column Name='Region' Chart='X'/><Column Name='City' Chart='X'/><Column Name='Amount' Chart='Y'/></Table></Compose>"),
					"sections.xml", Hosting.Template("", "<Compose><List><DataSet Url='/data/sales.xml'><Section Identifier=\"{'s', City}\" Description='{City}'><Item Name='Region'/><Item Name='City'/><Item Name='Day'/><Item Name='Amount'/></Section></DataSet></List></Compose>"),
					"headings.xml", Hosting.Template("", "<Compose><List><DataSet Url='/data/regions.xml'><Section Identifier=\"{'s', Region}\" Description='{Region}'/></DataSet></List></Compose>"),
					"list.xml", Hosting.Template("", "<Compose><List Title='Sales list'><DataSet Url='/data/sales.xml'><Section Identifier=\"{'s', City}\" Description='{City}'><Item Name='Amount'/></Section></DataSet><Item Name='Note' Value=\"{'end of list'}\"/></List></Compose>"),
					"map.xml", Hosting.Template("", "<Compose><Map Title='Sales map'><DataSet Name='Sales' Url='/data/sales.xml' Value='{Amount}' ValueLabel='Amount'><Geocode Name='City' Url=\"{'/data/geo.xml?Where=', City}\"/></DataSet></Map></Compose>"));
				// The document template shows /images/logo.png, so a 4 by 4 PNG is written under
				// the site root for that request to find.
				Directory.CreateDirectory(Path.Combine(Site.Root, "images"));
				using (var bitmap = new global::System.Drawing.Bitmap(4, 4))
					bitmap.Save(Path.Combine(Site.Root, "images", "logo.png"), global::System.Drawing.Imaging.ImageFormat.Png);
			}
		}

		readonly Site _Site;

		public ComposeTests(ComposeSite site)
		{
			_Site = site.Site;
		}

		/// <summary>
		/// Puts the url, status and error text in the failure message so a broken template shows
		/// its cause. The content type is matched as a prefix so a charset suffix passes.
		/// </summary>
		Response Get(string url, string contentType)
		{
			var response = _Site.Get(url);
			Assert.True(200 == response.Status, url + ": " + response.Status + " " + response.Error);
			Assert.StartsWith(contentType, response.ContentType);
			return response;
		}

		/// <summary>
		/// The text of a PDF as pdftotext (poppler-utils) reads it back, pages parted by form feeds.
		/// </summary>
		static string PdfText(Response response)
		{
			Assert.StartsWith("%PDF-", response.Text);
			// pdftotext reads a file, so the bytes go to a temporary file first. The -layout
			// option keeps columns side by side, and '-' sends the text to standard output.
			var file = Path.GetTempFileName();
			File.WriteAllBytes(file, response.Bytes);
			using (var process = Process.Start(new ProcessStartInfo("pdftotext", "-layout " + file + " -") { UseShellExecute = false, RedirectStandardOutput = true }))
				return process.StandardOutput.ReadToEnd();
		}

		/// <summary>
		/// A page of a Table report as the browser asks for it apart, asked again while it answers 399 (not ready yet).
		/// </summary>
		Response Page(string html, int number)
		{
			// The page carries a content url ending in a '####' placeholder; the captured part
			// before it plus the page number gives that page's url.
			var url = Regex.Match(html, "data-content-url=\"(/compose/html.sys;Page\\?[^\"]*Page=)####\"").Groups[1].Value + number;
			var response = _Site.Get(url);
			// Retries at most 100 times, so a page that never becomes ready returns its 399
			// response rather than looping forever.
			for (var i = 0; response.Status == 399 && i < 100; i++)
				response = _Site.Get(url);
			return response;
		}

		static string Flat(string text)
		{
			return Regex.Replace(text, "\\s+", " ");
		}

		[Fact]
		public void DocumentAsHtmlWithItsStyleSheet()
		{
			var html = Get("/document.html", "text/html").Text;
			Assert.Contains("<div class=\"big\">Sales report</div>", html);
			Assert.Contains("<img src=\"/images/logo.png\" height=\"20\" width=\"40\">", html);
			Assert.Contains("<td colspan=\"4\">East<tr class=\"d\">", html);
			Assert.Contains("<td>Boston<td>Jan<td>100", html);
			// East's footer total is 100+50+200 from the three East sales rows.
			Assert.Contains(">Total East<td><div class=\"report-total-2\">350</div>", html);
			Assert.Contains("<style type=\"text/css\">.big {font-size: 2em}", html);
			// The same styles are also served on their own as document.css, the named style first
			// and the generated table rules after it.
			Assert.StartsWith(".big {font-size: 2em}table.document-r1-c0-r tr.d", Get("/document.css", "text/css").Text);
		}

		[Fact]
		public void DocumentAsLayoutXml()
		{
			var xml = new XmlDocument();
			// The response may begin with a byte-order mark, which LoadXml rejects as text before
			// the root element, so it is trimmed first.
			xml.LoadXml(Get("/document.xml", "text/xml").Text.TrimStart('\uFEFF'));
			Assert.Equal("font-size: 2em", xml.SelectSingleNode("/Compose/Style[@Name='big']/@Value").Value);
			Assert.Equal("/images/logo.png", xml.SelectSingleNode("//Image/@Url").Value);
			// Albany's Day, 2024-01-20, formatted with 'MMM', gives Jan, and the label keeps
			// DateTime as its type.
			Assert.Equal("Jan", xml.SelectSingleNode("//Label[@Text='Albany']/../following-sibling::Column[2]/Label/@Text").Value);
			Assert.Equal("DateTime", xml.SelectSingleNode("//Label[@Text='Albany']/../following-sibling::Column[2]/Label/@Type").Value);
			Assert.Equal("350", xml.SelectSingleNode("//Row[Column/Label/@Text='Total East']/Column[@Style='T2']/Label/@Value").Value);
		}

		[Fact]
		public void DocumentAsSpreadsheetCsvAndPdf()
		{
			var xls = new XmlDocument();
			xls.LoadXml(Get("/document.xls", "application/vnd.ms-excel").Text);
			var ss = new XmlNamespaceManager(xls.NameTable);
			ss.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
			Assert.Equal("Sales report", xls.SelectSingleNode("//ss:Row[1]/ss:Cell/ss:Data", ss).InnerText);
			// The group total is written as a numeric cell, not as text.
			Assert.Equal("Number", xls.SelectSingleNode("//ss:Row[ss:Cell/ss:Data='Total East']/ss:Cell[2]/ss:Data/@ss:Type", ss).Value);
			Assert.Equal("350", xls.SelectSingleNode("//ss:Row[ss:Cell/ss:Data='Total East']/ss:Cell[2]/ss:Data", ss).InnerText);
			// The ',+' lets empty fields sit between the month and the amount.
			Assert.Matches("\"Albany\",\"Jan\",+\"200\"", Get("/document.csv", "application/vnd.ms-excel").Text);
			// Flat joins the pdftotext columns so that a row reads as one spaced line.
			var pdf = Flat(PdfText(Get("/document.pdf", "application/pdf")));
			Assert.Contains("Sales report", pdf);
			Assert.Contains("Boston Jan 100", pdf);
			Assert.Contains("Total East 350", pdf);
		}

		[Fact]
		public void DocumentTakesLayoutXmlAndTableValuesFromOtherTemplates()
		{
			var xml = Get("/parent.xml", "text/xml").Text;
			Assert.Contains("<Label Text=\"First page\"", xml);
			Assert.Contains("<PageBreak />", xml);
			// The label's value comes from the cities table template, its City values joined by
			// '/' in the file's row order.
			Assert.Contains("<Label Text=\"Boston/Albany/Denver/Seattle\"", xml);
		}

		[Fact]
		public void TableAsHtmlWithItsPagesRequestedApart()
		{
			var html = Get("/table.html?Year=2024", "text/html").Text;
			Assert.Contains("<div class=\"compose-table-title\">Sales</div>", html);
			Assert.Contains("Criteria: Sales year = 2024", html);
			// Tags become spaces and whitespace is collapsed. The page lists its text column by
			// column: group labels, cities, amounts with totals 350 and 100, then running
			// balances.
			var columns = Flat(Regex.Replace(Page(html, 1).Text.Replace("<s>)</s>", ""), "<[^>]*>", " "));
			Assert.Contains("East Total East West Total West Boston Boston Albany Denver Seattle 100 50 200 350 70 30 100 100 150 350 70 100", columns);
		}

		[Fact]
		public void TableAsCsvXmlAndSpreadsheet()
		{
			// Balance runs within each Region group: 100, 150 and 350 for East, then restarting at
			// 70 and 100 for West.
			Assert.Equal("Region,City,Amount,Balance\r\nEast,Boston,100,100\r\nEast,Boston,50,150\r\nEast,Albany,200,350\r\nWest,Denver,70,70\r\nWest,Seattle,30,100\r\n", Get("/table.csv", "text/csv").Text);
			// CsvInclude puts the criteria on a '#' line above the header row.
			Assert.StartsWith("#Criteria: Sales year = 2024\r\nRegion,City,Amount\r\n", Get("/criteria.csv?Year=2024", "text/csv").Text);
			var xml = new XmlDocument();
			// The csv~xml address serves the same rows as Dataset/Row elements.
			xml.LoadXml(Get("/table.csv~xml", "text/xml").Text);
			Assert.Equal("350", xml.SelectSingleNode("/Dataset/Row[City='Albany']/Balance").InnerText);
			var xls = new XmlDocument();
			xls.LoadXml(Get("/table.xls", "application/vnd.ms-excel").Text);
			var ss = new XmlNamespaceManager(xls.NameTable);
			ss.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
			Assert.Equal("Sales", xls.SelectSingleNode("//ss:Row[1]/ss:Cell/ss:Data", ss).InnerText);
			var total = xls.SelectSingleNode("//ss:Row[ss:Cell/ss:Data='Total East']/ss:Cell[@ss:Formula]", ss);
			// SUBTOTAL with function 9 sums the three East rows directly above, given as relative
			// row references; the cell's value is 350.
			Assert.Equal("=SUBTOTAL(9, R[-3]C:R[-1]C)", total.Attributes["ss:Formula"].Value);
			Assert.Equal("350", total.InnerText);
		}

		[Fact]
		public void TableAsSpreadsheetWritesDatesAsSpreadsheetDateTimes()
		{
			var xls = new XmlDocument();
			xls.LoadXml(Get("/days.xls", "application/vnd.ms-excel").Text);
			var ss = new XmlNamespaceManager(xls.NameTable);
			ss.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
			// The one Day in returns.csv, 2024-03-01, becomes a spreadsheet DateTime with time and
			// milliseconds.
			Assert.Equal("2024-03-01T00:00:00.000", xls.SelectSingleNode("//ss:Data[@ss:Type='DateTime']", ss).InnerText);
		}

		[Fact]
		public void TableAsPdfPutsEachRowOnItsOwnLine()
		{
			var pdf = PdfText(Get("/table.pdf?Year=2024", "application/pdf"));
			Assert.Contains("Page 1 of 1", pdf);
			// The group header East stands alone on its line.
			Assert.Matches("\n *East *\n", pdf);
			Assert.Matches("Boston +100 +100 *\n", pdf);
			Assert.Matches("Total East +350 *\n", pdf);
			Assert.Contains("Criteria: Sales year = 2024", pdf);
		}

		[Fact]
		public void TableAsChartPageAndSeries()
		{
			// The chart page embeds the series from table.cht in a frame.
			Assert.Contains("<iframe class=\"compose-chart-line-chart\" src=\"/table.cht\"", Get("/table.chart", "text/html").Text);
			var cht = Get("/table.cht", "text/html").Text;
			// Categories are the Region groups, and each point is that group's Amount total.
			Assert.Contains("categories: ['East', 'West']", cht);
			Assert.Contains("{name: 'Amount', data: [['East', 350], ['West', 100]]}", cht);
		}

		[Fact]
		public void ChartOfOneRowWithTwoXColumnsUsesTheFirst()
		{
			// With Region and City both marked X, only Region becomes the category, and the single
			// returns row gives East 20.
			var cht = Get("/onerow.cht", "text/html").Text;
			Assert.Contains("categories: ['East']", cht);
			Assert.Contains("{name: 'Amount', data: [['East', 20]]}", cht);
		}

		[Fact]
		public void TableAsMap()
		{
			var map = Get("/cities.map", "text/html").Text;
			// Albany's coordinates come from the columns of cities.xml tagged Map.Latitude and
			// Map.Longitude.
			Assert.Contains("<li data-latitude=\"42.65\" data-longitude=\"-73.75\" data-icon=\"/images/government.png\">Albany<li", map);
		}

		[Fact]
		public void TableErrorPaths()
		{
			// The sales columns carry no Map tags, so mapping this table fails with a user
			// exception.
			var error = _Site.Get("/table.map");
			Assert.Equal("an unhandled user exception", error.Reason);
			Assert.Contains("The data you requested to map does not contain latitude/longitude columns.", error.Error);
			// An unknown report handle answers with an error div instead of a page.
			Assert.Contains("<div class=\"-error\">Pages are no longer available for this report.", Get("/compose/html.sys;Page?__Report=_gone&Page=1", "text/plain").Text);
			// The sales table fits on one page, so page 9 is out of range.
			Assert.Contains("<div class=\"-error\">Page 9 does not exist.</div>", Page(Get("/table.html", "text/html").Text, 9).Text);
		}

		[Fact]
		public void GroupTotalsAddPositiveSubtractNegativeAndLeaveOutExcludedDataSets()
		{
			// Budget rows still appear in the CSV even though they don't count toward totals.
			var csv = Get("/combined.csv", "text/csv").Text;
			Assert.Contains("East,Boston,1000\r\n", csv);
			var rows = Flat(PdfText(Get("/combined.pdf", "application/pdf")));
			// East is 350 minus Boston's return of 20, which is 330, and budget's 1000 is left
			// out. West has no returns, so it stays at 100.
			Assert.Contains("Total East 330", rows);
			Assert.Contains("Total West 100", rows);
		}

		[Fact]
		public void RowsSortedAcrossDataSetsKeepTheirDataSetsTotals()
		{
			var rows = Flat(PdfText(Get("/sorted.pdf", "application/pdf")));
			// Sorting by City mixes the returns row among the sales rows, and its amount still
			// subtracts: 200+100+50-20=330.
			Assert.Contains("Albany 200 Boston 20 Boston 100 Boston 50 Total East 330", rows);
			Assert.Contains("Total West 100", rows);
		}

		[Fact]
		public void AggregateRollsTheRowsUpByTheLastGroup()
		{
			// Rows are rolled up per City: Boston gives 100+50=150, and each other city has one
			// row.
			Assert.Equal("Town,Amount\r\nAlbany,200\r\nBoston,150\r\nDenver,70\r\nSeattle,30\r\n", Get("/aggregate.csv", "text/csv").Text);
		}

		[Fact]
		public void GroupPageBreakStartsANewPage()
		{
			// The East group fits on page one and West starts page two.
			var pages = PdfText(Get("/paged.pdf", "application/pdf")).Split('\f');
			Assert.Contains("Page 1 of 2", pages[0]);
			Assert.Contains("Total East", pages[0]);
			Assert.DoesNotContain("West", pages[0]);
			Assert.Contains("Total West", pages[1]);
			pages = PdfText(Get("/long.pdf", "application/pdf")).Split('\f');
			// Each of the 260 regions gets its own page, and index 259 is the last of them.
			Assert.Contains("Page 1 of 260", pages[0]);
			Assert.Matches("Total R260 +260", pages[259]);
			// An explicit PageBreak element splits the document's two labels across two pages.
			pages = PdfText(Get("/pages.pdf", "application/pdf")).Split('\f');
			Assert.Contains("First page", pages[0]);
			Assert.Contains("Second page", pages[1]);
		}

		[Fact]
		public void ListAsHtmlCssAndPdf()
		{
			var html = Get("/list.html", "text/html").Text;
			Assert.Contains("Sales list", html);
			Assert.Contains("Albany", html);
			Assert.Contains("200.00", html);
			Assert.Contains("end of list", html);
			// A null XmlResolver keeps the loader from fetching any external DTD, so loading only
			// checks that the XHTML is well-formed.
			new XmlDocument { XmlResolver = null }.LoadXml(Get("/list.xhtml", "application/xhtml+xml").Text);
			Assert.Contains("tr.i td.n {width: 5em;text-align: left;}", Get("/list.css", "text/css").Text);
			var pdf = PdfText(Get("/list.pdf", "application/pdf"));
			Assert.Matches("Albany", pdf);
			// A list item shows its name, a colon and the amount with two decimals.
			Assert.Matches("Amount: +200.00", pdf);
			foreach (var url in new[] { "/sections.pdf", "/headings.pdf" })
			{
				var pages = PdfText(Get(url, "application/pdf")).Split('\f');
				// pdftotext ends every page with a form feed, so the split yields one empty piece
				// after the last page.
				Assert.Contains("Page 1 of " + (pages.Length - 1), pages[0]);
			}
		}

		[Fact]
		public void MapAsHtmlAndMapWithGeocodedTiles()
		{
			var html = Get("/map.html", "text/html").Text;
			Assert.Contains("<div class=\"compose-map-title\">Sales map</div>", html);
			// Bounds are west, south, east and north from the geocoded cities: Seattle's -122.33,
			// Denver's 39.74, Boston's -71.06 and Seattle's 47.61.
			Assert.Contains("data-bounds=\"-122.33,39.74,-71.06,47.61\"", html);
			Assert.Contains("maps.google.com/maps/api/js", html);
			Assert.Contains("data-bounds=\"-122.33,39.74,-71.06,47.61\"", Get("/map.map", "text/html").Text);
			// The map page's handle names the map that tile requests then address, here at zoom 0.
			var handle = Regex.Match(html, "data-handle=\"([^\"]*)\"").Groups[1].Value;
			var tile = Get("/compose/map/html.sys;Tile?__Map=" + handle + "&x=0&y=0&z=0&l=0", "text/plain").Text;
			// At zoom 0, Boston's two rows and Albany's one share a marker totalling 350 over 3
			// rows, while Denver's 70 stands alone.
			Assert.Contains("title=\"Total Amount: 350, Count: 3\"", tile);
			Assert.Contains("title=\"Amount: 70, Count: 1\"", tile);
		}
	}
}
