/*
 * Runs the Present template engine end to end against one generated site and checks the HTML,
 * redirects, errors, files and database rows it produces. A single class fixture builds the site
 * from a base configuration plus inline templates and data files, and every test drives it through
 * Get, Post or the multipart Upload helper. The tests share that site, its files and the database
 * behind it, so anything a test writes, such as data.xml, orders.xml, Configuration.xml or
 * sub/part.xml, is still there for the tests that run after it. Tests that need a table create it
 * at the start and drop it at the end.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Dralenex.Tests
{
	/// <summary>
	/// Through IClassFixture, xUnit creates one PresentSite for this class and passes it to every
	/// test's constructor, so the site is built once rather than once per test.
	/// </summary>
	public class PresentTests : IClassFixture<PresentTests.PresentSite>
	{
		/// <summary>
		/// Holds the site that every test in the class shares. Its field initializer runs once,
		/// when xUnit creates the fixture.
		/// </summary>
		public class PresentSite
		{
			public readonly Site Site = new Site(
				"Configuration.xml", File.ReadAllText(Path.Combine(Repo.Root, "site", "Configuration.xml"))
					.Replace("<Settings>", "<Settings><Setting Name='Motto' Value='Be brief'/><Setting Name='HelpFolder' Value='/help'/>")
					.Replace("<HttpHandlers>", "<HttpHandlers><HttpHandler ID='Help' Url='/help/[^?]*.htm' ResponseType='Dralenex.System.Html, Dralenex.System' Access='AllUsers'/>")
					.Replace("</Configuration>", "<DataProviders><DataProvider Name='MySql.Data' Assembly='MySql.Data' ConnectionType='MySql.Data.MySqlClient.MySqlConnection' ConnectionStringBuilderType='MySql.Data.MySqlClient.MySqlConnectionStringBuilder'/></DataProviders>"
						+ "<DataSources><DataSource Name='Db' Type='MySQL' ConnectionString='" + Repo.Db + "'/></DataSources></Configuration>"),
				"page.xml", Present("<Redirect Url='/home.html' When=\"{Old = 'Y'}\"/><Html><![CDATA[<p id='inline'>Hi</p>]]></Html><Text>a &lt; b</Text>", "FrameStyle='Dralenex'"),
				"include.xml", Present("<Html Url='/part.shtml'/><Text Url='/part.shtml'/>"),
				"part.xml", Present("<Html><![CDATA[<b>part</b>]]></Html>"),
				"sub/part.xml", Present("<Html>sub</Html>", "FrameMenu='N'"),
				"rows.csv", "Url,Description,Name\n/a.html,Alpha,Ann\n/b.html,Beta,Bob\n",
				"rows.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Query><CsvFile Path='{System.RootFilePath()}' FileName='rows.csv' FirstRowContainsFieldNames='true'/></Query></Select></Template>",
				"controls.xml", Present(@"<Form Title='Order' Help='Fill in' Disclaimer='No warranty'>
					<Text>Some &lt;b&gt; text</Text>
					<Separator Label='Part one'/>
					<Section Identifier='Part' Description='More'>
						<TextBox Identifier='Notes' Description='Notes' Lines='3'><Help>Write notes</Help></TextBox>
						<CheckBox Identifier='Urgent' Description='Urgent'/>
					</Section>
					<TextBox Identifier='Name' Description='Name'/>
					<TextBox Identifier='Age' Description='Age'/>
					<Options.DropDownList Identifier='Color' Description='Color' Nullable='true'>
						<Option Value='r' Label='Red'/>
						<Options Items=""{'g','b'}"" Identifier='c'><Option Value='{c}' Label='{String.UpperCase(c)}'/></Options>
					</Options.DropDownList>
					<Options.List Identifier='Size' Description='Size' Options=""{'S','M','L'}""/>
					<Options.List Identifier='Sizes' Description='Sizes' Multiple='true' Options=""{'S','M','L'}""/>
					<Options.RadioButton Identifier='Ship' Description='Ship' Options=""{'air','sea'}"" OptionLabels=""{'By air','By sea'}""/>
					<Options.CheckBox Identifier='Extras' Description='Extras' Options=""{'x','y'}""/>
					<Context Identifier='Step' InitialValue='1'/>
					<Validate Identifier='Name' Required='true'/>
					<Validate Identifier='Age' Type='Number' Description='The age'/>
					<Button Identifier='Save'/>
				</Form>"),
				"help/find.htm", "Finding", "help/Name.htm", "Names",
				"initial.xml", Present(@"<Form Title='Find' AutoHelp='true' AutoHelpPrefix='find' InitialValuesUrl='/rows.html' NavigateUrl=""{Url.Build('/found.html', 'Name', Name)}"">
					<TextBox Identifier='Name' Description='Name'/>
					<TextBox Identifier='Description' Description='Description'/>
				</Form>"),
				"builders.xml", Present(@"<Form>
					<TextBox Identifier='Day' Description='Day'><Builder.Calendar FirstYear='2020' LastYear='2021'/></TextBox>
					<TextBox Identifier='Period' Description='Period'><Builder.Period DefaultValue='Yesterday'/></TextBox>
					<TextBox Identifier='Range' Description='Range'><Builder.FromTo><Builder.Calendar/></Builder.FromTo></TextBox>
					<TextBox Identifier='Region' Description='Region'><Builder.List Options=""{'N','S'}"" OptionLabels=""{'North','South'}""/></TextBox>
					<TextBox Identifier='Customer' Description='Customer'><Builder.Lookup Url=""{Url.Build('/rows.html', 'Kind', Kind)}"" SearchParameterName='Name'/></TextBox>
					<TextBox Identifier='By' Description='By'><Builder.Group><Label Name='Region' Text='The region'/><Category Name='Place'><Group Columns='Region,City'/></Category></Builder.Group></TextBox>
				</Form>"),
				"buttons.xml", Present(@"<Form>
					<TextBox Identifier='Note' Description='Note'/>
					<Button.Execute Identifier='Run' Url=""{Url.Build('/log.html', 'Note', Note)}""/>
					<Button.Navigate Identifier='Away' Url='/away.html'/>
				</Form>"),
				"log.xml", "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Application><Sql DataSource='Db'><Statement>INSERT INTO present_log (note) VALUES (:Note:)</Statement></Sql></Application></Template>",
				"upload.xml", Present(@"<Form Title='Files'>
					<Upload Identifier='Doc' Description='Document' Path='{System.RootFilePath()}' FileName='doc.txt'/>
					<Upload2 Identifier='Data' Description='Data' Path='{System.RootFilePath()}' FileName='upload.txt' Uncompress='true'><Help>Pick a file</Help></Upload2>
				</Form>"),
				"person.xml", Present(@"<Form.Synchronize Description='Person' DataSource='Db' Name='present_people'>
					<Key><Column Name='id'/></Key>
					<TextBox Identifier='id' Description='Id'/>
					<TextBox Identifier='name' Description='Name'/>
					<SynchronizeButton.Insert/><SynchronizeButton.Update/><SynchronizeButton.Delete/>
				</Form.Synchronize>"),
				"pages.xml", Present(@"<MultiPageForm Identifier='Orders' Path='{System.RootFilePath()}' FileName='orders.xml'>
					<Page Identifier='Order' Title='Order' Action='Insert'>
						<TextBox Identifier='Item' Description='Item'/>
						<Button.Jump Identifier='ToEnd' Label='To end' PageID='End'/>
					</Page>
					<Page Identifier='Note' Title='Note'><Text>Nothing to add</Text></Page>
					<Page Identifier='End' Title='End'><Button.Save Identifier='Save' Label='Save'/></Page>
				</MultiPageForm>"),
				"quantity.xml", Present(@"<MultiPageForm Identifier='Orders' Path='{System.RootFilePath()}' FileName='orders.xml'>
					<Page Identifier='Order' Title='Quantity' Action='Update'><Key><Attribute Name='Order.Item' Value='pen'/></Key><TextBox Identifier='Qty' Description='Qty'/></Page>
				</MultiPageForm>"),
				"xml.xml", Present(@"<Form.Xml Title='Data'>
					<Document Path='{System.RootFilePath()}' FileName='data.xml' Name='Data'>
						<Attribute Name='owner' Identifier='Owner'/>
						<Element Name='Setting'><Key Name='name' Value='color'/><Attribute Name='value' Identifier='Color'/></Element>
					</Document>
					<TextBox Identifier='Owner' Description='Owner'/>
					<TextBox Identifier='Color' Description='Color'/>
					<Button.Save Identifier='Save'/>
				</Form.Xml>"),
				"data.xml", "<Data owner='Ann'><Setting name='color' value='red'/></Data>",
				"presets.xml", Present(@"<Form.Xml Title='Configuration'>
					<Document.Configuration><Element Name='Settings'><Element Name='Setting'><Key Name='Name' Value='Motto'/><Attribute Name='Value' Identifier='Motto'/></Element></Element></Document.Configuration>
					<TextBox Identifier='Motto' Description='Motto'/>
					<Button.Save Identifier='Save'/>
				</Form.Xml>
				<Form.Xml Title='Passwords'>
					<Document.Passwords><Element Name='Password'><Key Name='Name' Value='Mail'/><Attribute Name='Value' Identifier='MailPassword'/></Element></Document.Passwords>
					<TextBox Identifier='MailPassword' Description='Mail password'/>
					<Button.Save Identifier='Save'/>
				</Form.Xml>
				<Form.Xml Title='Template'>
					<Document.Template Template='/sub/part.html'><Element Name='Present'><Attribute Name='FrameMenu' Identifier='FrameMenu'/></Element></Document.Template>
					<TextBox Identifier='FrameMenu' Description='Frame menu'/>
					<Button.Save Identifier='Save'/>
				</Form.Xml>"),
				"dialog.xml", Present(@"<Dialog Title='Join' ExitUrl='/bye.html' FinishStep='Done'>
					<Step Name='Who'><Form><TextBox Identifier='Name' Description='Name'/><Validate Identifier='Name' Required='true'/></Form></Step>
					<Step Name='Plan'><NextStep Identifier='Basic' Label='Basic' Step='Done'/><NextStep Identifier='Full' Label='Full'/><Form><TextBox Identifier='Plan' Description='Plan'/></Form></Step>
					<Step Name='Extras'><Form><CheckBox Identifier='Mail' Description='Mail'/></Form></Step>
					<Step Name='Done'><Form><Text>Thanks</Text></Form></Step>
				</Dialog>"),
				"leak.xml", Present(@"<Dialog Title='Leak'>
					<Step Name='One'><Form><TextBox Identifier='Note' Description='Note'/></Form></Step>
					<Step Name='Two'><Script>Note {'from two'}</Script><Form><Text>{Note}</Text></Form></Step>
				</Dialog>"),
				"menu.xml", Present(@"<Menu Title='Places' Columns='2' DynamicLinksUrl='/rows.html'>
					<Group Description='Fixed' Column='1'><Link Description='Home' Url='/home.html'><AlternateLink Description='Print' Url='/home.pdf'/></Link></Group>
					<Group Description='Listed' Column='2'><DynamicLinks Description='{Description}' Url='{Url}' Include=""{Name != 'Bob'}""/></Group>
				</Menu>"),
				"layout.xml", Present(@"<Layout Width='40em'>
					<Row Height='3em' TextContent='Top' TextBold='true'/>
					<Row><Column Width='10em' ContentType='side'/><Column ImageContent='/images/a.png'/></Row>
					<Html ContentType='side'><![CDATA[<i>side</i>]]></Html>
				</Layout>"),
				"login.xml", Present(@"<Form>
					<TextBox.LoginUserID Description='User'/>
					<TextBox.LoginPassword Description='Password'/>
					<TextBox.LoginToken Description='Token'/>
					<TextBox Identifier='Pin' Description='Pin' Password='true'/>
					<Button.LoginRedirect Identifier='Continue'/>
				</Form>"),
				"ink.xml", Present(@"<MultiPageForm Identifier='Inks' Path='{System.RootFilePath()}' FileName='inks.xml'>
					<Page Identifier='Ink' Title='Ink' Action='Update'><Key><Attribute Name='Ink.Color' Value='blue'/></Key><TextBox Identifier='Qty' Description='Qty'/></Page>
				</MultiPageForm>"),
				"entry.xml", Present(@"<MultiPageForm Identifier='Entries' Path='{System.RootFilePath()}' FileName='entries.xml'>
					<Page Identifier='Entry' Title='Entry' Action='Insert'><TextBox Identifier='Item' Description='Item'/><Button.Save Identifier='Save' Label='Save'/></Page>
				</MultiPageForm>"),
				"condition.xml", Present(@"<Form><TextBox Identifier='Qty' Description='Qty'/><Validate Identifier='Qty' Condition=""{Qty = 'many'}""/></Form>"),
				"shortcuts.xml", Present("<Form><Shortcuts Description='Go to' OptionsUrl='/rows.html' Width='20'/></Form>"),
				"stay.xml", Present("<Form><TextBox Identifier='Note' Description='Note'/><Button.Navigate Identifier='Stay'/></Form>"),
				"loose.xml", Present("<Layout><Row TextContent='Top'/><Html><![CDATA[<i>loose</i>]]></Html></Layout>"));

			/// <summary>
			/// Wraps a template body in the Template and Present elements that every page here
			/// uses, with AllUsers access. For example, Present("&lt;Html&gt;sub&lt;/Html&gt;",
			/// "FrameMenu='N'") gives a Present element carrying FrameMenu='N' around that Html.
			/// With the default empty attributes the tag reads "&lt;Present &gt;", which is still
			/// valid XML.
			/// </summary>
			static string Present(string body, string attributes = "")
			{
				return "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Present " + attributes + ">" + body + "</Present></Template>";
			}
		}

		/// <summary>
		/// The shared site taken from the fixture; every request and file read goes through it.
		/// </summary>
		readonly Site _Site;

		public PresentTests(PresentSite site)
		{
			_Site = site.Site;
		}

		/// <summary>
		/// Reads a file from the site's root folder, where templates save their output. The tests
		/// use it to check what a post wrote to disk.
		/// </summary>
		string Read(string file)
		{
			return File.ReadAllText(Path.Combine(_Site.Root, file));
		}

		/// <summary>
		/// Posts a multipart body with one file and the given "name, value" fields.
		/// </summary>
		Response Upload(string url, string name, string fileName, byte[] content, params string[] fields)
		{
			// Builds the whole request body in memory. The boundary "B" used in every delimiter
			// must match the boundary declared in the content type below.
			var body = new MemoryStream();
			// Text parts are encoded as UTF-8 and appended to the same stream that later receives
			// the raw file bytes.
			Action<string> write = text => { var bytes = Encoding.UTF8.GetBytes(text); body.Write(bytes, 0, bytes.Length); };
			// Fields come in name, value pairs. An odd count would make fields[i + 1] throw.
			for (var i = 0; i < fields.Length; i += 2)
				write("--B\r\nContent-Disposition: form-data; name=\"" + fields[i] + "\"\r\n\r\n" + fields[i + 1] + "\r\n");
			// The file part follows all the plain fields. Its name is the form control identifier,
			// for example "Doc.Source" or "Data", and filename carries the extension that Upload2
			// uses to pick gzip or zip.
			write("--B\r\nContent-Disposition: form-data; name=\"" + name + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
			// The content is written as raw bytes, not through write, so binary gzip and zip data
			// reach the server unchanged.
			body.Write(content, 0, content.Length);
			// "--B--" closes the multipart body. The CRLF before it ends the file content.
			write("\r\n--B--\r\n");
			// Returns the site's response so a test can inspect Error. Most calls ignore it and
			// check the saved file instead.
			return _Site.Post(url, body.ToArray(), "multipart/form-data; boundary=B");
		}

		/// <summary>
		/// Builds an in-memory zip archive with one entry per name. Each entry's text is "zip "
		/// plus its name, so Zip("one.txt") holds "zip one.txt", which is what the upload test
		/// expects after unzipping.
		/// </summary>
		static byte[] Zip(params string[] entries)
		{
			var stream = new MemoryStream();
			using (var zip = new Ionic.Zip.ZipFile())
			{
				foreach (var entry in entries)
					zip.AddEntry(entry, "zip " + entry);
				// The archive is saved while the ZipFile is still open, before the using block
				// disposes it.
				zip.Save(stream);
			}
			// MemoryStream.ToArray returns the written bytes whatever the stream position is after
			// saving.
			return stream.ToArray();
		}

		[Fact]
		public void PageAnswersInTheApplicationFrameAsHtmlAndAsAFragmentAsShtml()
		{
			// A .html request is wrapped in the application frame, so the frame's context div
			// appears around the content.
			var html = _Site.Get("/page.html").Text;
			Assert.Contains("<div class=\"frame-context tab\">", html);
			// The CDATA Html is emitted as markup, and the Text content "a &lt; b" stays escaped
			// right after it.
			Assert.Contains("<p id='inline'>Hi</p>a &lt; b", html);
			// The .shtml form of the same template returns only the fragment without the frame.
			// Trim removes the surrounding whitespace so StartsWith can match.
			Assert.StartsWith("<p id='inline'>Hi</p>a &lt; b", _Site.Get("/page.shtml").Text.Trim());
			// The Redirect's When condition {Old = 'Y'} holds only when Old is Y. The query string
			// is carried to the target, giving /home.html?Old=Y.
			Assert.Equal("/home.html?Old=Y", _Site.Get("/page.html?Old=Y").RedirectUrl);
		}

		[Fact]
		public void HtmlAndTextIncludeAnotherUrlAsMarkupAndAsText()
		{
			// Both elements load /part.shtml, which renders "<b>part</b>". Html inserts it as
			// markup, and Text escapes it to &lt;b&gt;part&lt;/b&gt;.
			Assert.Contains("<b>part</b>&lt;b&gt;part&lt;/b&gt;", _Site.Get("/include.shtml").Text);
		}

		[Fact]
		public void FormShowsItsControlsWithTheirValues()
		{
			// Query string values preset the controls. For example, Color=b selects the option
			// generated from the Options items, whose label String.UpperCase turns into "B".
			var html = _Site.Get("/controls.shtml?Notes=hello&Urgent=Y&Color=b&Size=M&Ship=sea&Extras=y").Text;
			Assert.Contains("<span class=\"-title\">Order</span></div></div><div class=\"present-form-help\"><span>Fill in</span>", html);
			Assert.Contains("<span>Some &lt;b&gt; text</span>", html);
			Assert.Contains("<span class=\"present-separator\">Part one</span>", html);
			Assert.Contains("<label>More</label>", html);
			Assert.Contains("name=\"Notes\" rows=\"3\">hello</textarea></div><div class=\"-help\"><span class=\"-help\">Write notes</span>", html);
			Assert.Contains("checked=\"checked\" name=\"Urgent\"", html);
			// Nullable adds an empty first option. The fixed option r comes next, followed by the
			// options generated from the items {'g','b'}.
			Assert.Contains("<option value=\"\"><option value=\"r\">Red<option value=\"g\">G<option selected=\"selected\" value=\"b\">B</select>", html);
			Assert.Contains("<option value=\"S\">S<option selected=\"selected\" value=\"M\">M", html);
			Assert.Contains("checked=\"checked\" name=\"Ship\" type=\"radio\" value=\"sea\"><label for=\"present-control-", html);
			Assert.Contains("checked=\"checked\" name=\"Extras\" type=\"checkbox\" value=\"y\"", html);
			// A Context control renders as a hidden input whose value is its InitialValue when
			// nothing is posted.
			Assert.Contains("<input name=\"Step\" type=\"hidden\" value=\"1\">", html);
			Assert.Contains("<span class=\"present-form-disclaimer\">No warranty</span>", html);
		}

		[Fact]
		public void FormPostKeepsEveryValueOfAMultipleList()
		{
			// In every post the "_" field carries the identifier of the pressed button. A multiple
			// list posts one Sizes pair per selection, and both S and L must come back selected.
			var html = _Site.Post("/controls.shtml", "Name=&Sizes=S&Sizes=L&_=Save").Text;
			Assert.Contains("<option selected=\"selected\" value=\"S\">S<option value=\"M\">M<option selected=\"selected\" value=\"L\">L", html);
		}

		[Fact]
		public void FormPostChecksEveryPostedCheckBoxOption()
		{
			// Each checked option posts its own Extras pair, and every one of them is rendered as
			// checked.
			var html = _Site.Post("/controls.shtml", "Name=&Extras=x&Extras=y&_=Save").Text;
			Assert.Contains("checked=\"checked\" name=\"Extras\" type=\"checkbox\" value=\"x\"", html);
			Assert.Contains("checked=\"checked\" name=\"Extras\" type=\"checkbox\" value=\"y\"", html);
		}

		[Fact]
		public void FormPostFailsAValidateConditionThatIsFalse()
		{
			// "few" makes {Qty = 'many'} false, so the condition fails with the generic "is not
			// valid" message. "many" satisfies it and no error block appears.
			Assert.Contains("<div class=\"present-form-errors\"><span>Qty is not valid.</span></div>", _Site.Post("/condition.shtml", "Qty=few").Text);
			Assert.DoesNotContain("present-form-errors", _Site.Post("/condition.shtml", "Qty=many").Text);
		}

		[Fact]
		public void ShortcutsListsTheCurrentPageAndItsShortcuts()
		{
			// The first option is the current page with an empty label. After it comes one option
			// per row of rows.csv, taking Url as the value and Description as the label. Width 20
			// becomes 20em.
			Assert.Contains("class=\"-shortcuts tab\" name=\"ShortcutUrl\" style=\"width: 20em\"><option value=\"/shortcuts.shtml\"><option value=\"/a.html\">Alpha<option value=\"/b.html\">Beta</select>", _Site.Get("/shortcuts.shtml").Text);
		}

		[Fact]
		public void FormPostShowsTheFirstFailedValidationOnly()
		{
			// Name is empty and Age is "x", so both validations fail, but only the first one
			// listed, Name's Required rule, is reported.
			Assert.Contains("<div class=\"present-form-errors\"><span>Name is required.</span></div>", _Site.Post("/controls.shtml", "Name=&Age=x&_=Save").Text);
			// With Name filled in, the Age type check is reported next, using its Validate
			// Description "The age". The posted values, including Step=2 over the context's
			// InitialValue of 1, are rendered back.
			var wrongType = _Site.Post("/controls.shtml", "Name=Al&Age=x&Step=2&_=Save").Text;
			Assert.Contains("<div class=\"present-form-errors\"><span>The age is not a valid number.</span></div>", wrongType);
			Assert.Contains("name=\"Name\" type=\"text\" value=\"Al\"", wrongType);
			Assert.Contains("<input name=\"Step\" type=\"hidden\" value=\"2\">", wrongType);
			// With both values valid, no error block is rendered.
			Assert.DoesNotContain("present-form-errors", _Site.Post("/controls.shtml", "Name=Al&Age=42&_=Save").Text);
		}

		[Fact]
		public void FormTakesItsInitialValuesFromASelectUrlAndGoesToItsNavigateUrl()
		{
			// /rows.html selects the rows of rows.csv. The first row, Ann and Alpha, fills the
			// matching Name and Description text boxes.
			var html = _Site.Get("/initial.shtml").Text;
			Assert.Contains("name=\"Name\" type=\"text\" value=\"Ann\"", html);
			Assert.Contains("name=\"Description\" type=\"text\" value=\"Alpha\"", html);
			// AutoHelp joins the HelpFolder setting with the prefix for the title link,
			// /help/find.htm, and with each control identifier for the label links, such as
			// /help/Name.htm.
			Assert.Contains("<a class=\"-title\" href=\"/help/find.htm\" target=\"_blank\">Find</a>", html);
			Assert.Contains("<a href=\"/help/Name.htm\" target=\"_blank\">Name:</a>", html);
			// A value passed in the query string takes precedence over the initial row.
			Assert.Contains("name=\"Name\" type=\"text\" value=\"Bob\"", _Site.Get("/initial.shtml?Name=Bob").Text);
			// After a post, NavigateUrl is evaluated with the posted Name, and Url.Build turns it
			// into /found.html?Name=Bob.
			Assert.Equal("/found.html?Name=Bob", _Site.Post("/initial.shtml", "Name=Bob&_=Go").RedirectUrl);
		}

		[Fact]
		public void BuildersCarryTheirSettingsToThePage()
		{
			// Kind=A is passed so the Lookup builder's Url.Build has a parameter to list under
			// parameterNames.
			var html = _Site.Get("/builders.shtml?Kind=A").Text;
			// FirstYear 2020 and LastYear 2021 give a year list running from the last year down to
			// the first.
			Assert.Contains("<select class=\"-year -dropdownlist\" style=\"width: 4.2em\"><option value=\"2021\">2021<option value=\"2020\">2020</select>", html);
			// The Period DefaultValue Yesterday is selected, and its option value is the
			// expression Date.Yesterday().
			Assert.Contains("<option selected=\"selected\" value=\"Date.Yesterday()\">Yesterday", html);
			Assert.Contains("<!--{\"required\": true, \"prefix\": \"to\"}-->", html);
			Assert.Contains("-from-build\" type=\"button\" style=\"padding: 0px 2px; margin-left: 2px; margin-right: 0px\">...</button></div>", html);
			// The List builder's options and labels are serialized as JSON inside an HTML
			// attribute, hence the &quot; escapes.
			Assert.Contains("{&quot;values&quot;: [&quot;N&quot;, &quot;S&quot;], &quot;labels&quot;: [&quot;North&quot;, &quot;South&quot;]", html);
			Assert.Contains("\"parameterNames\": [\"Kind\"]", html);
			// The Group builder's Label and Category elements become the labels map and the
			// categories array in an HTML comment.
			Assert.Contains("<!--{\"defaultReportGroup\": false, \"labels\": {\"Region\": \"The region\"}, \"categories\": [[\"Place\", [[\"Region\", \"City\"]], null]]}-->", html);
		}

		[Fact]
		public void ExecuteButtonRunsAnApplicationUrlAndNavigateButtonRedirects()
		{
			// The table is recreated so that the counts below start from zero regardless of
			// earlier runs.
			Repo.Sql("DROP TABLE IF EXISTS present_log; CREATE TABLE present_log (note VARCHAR(40))");
			Assert.Contains("data-identifier=\"Run\"", _Site.Get("/buttons.shtml").Text);
			// Rendering the page with GET must not run the Execute button's URL. MySQL's COUNT
			// comes back as a long, hence 0L.
			Assert.Equal(0L, Repo.Scalar("SELECT COUNT(*) FROM present_log"));
			// Pressing Run runs /log.html with the posted Note bound to :Note:, and the page
			// itself answers 200 rather than redirecting.
			Assert.Equal(200, _Site.Post("/buttons.shtml", "Note=hi&_=Run").Status);
			Assert.Equal("hi", Repo.Scalar("SELECT note FROM present_log"));
			// Away is a Navigate button, so the post answers with a redirect to its Url.
			Assert.Equal("/away.html", _Site.Post("/buttons.shtml", "Note=hi&_=Away").RedirectUrl);
			Repo.Sql("DROP TABLE present_log");
		}

		[Fact]
		public void UploadSavesThePostedFileAndUpload2UncompressesGzipAndZip()
		{
			// The Upload control renders a hidden input that carries its target FileName.
			Assert.Contains("<input name=\"Doc\" type=\"hidden\" value=\"doc.txt\">", _Site.Get("/upload.shtml").Text);
			// The file part is named Doc.Source, and the Doc field carries doc.txt. The posted
			// content then lands in doc.txt under the site root.
			Upload("/upload.shtml", "Doc.Source", "a.txt", Encoding.UTF8.GetBytes("plain text"), "Doc", "doc.txt");
			Assert.Equal("plain text", Read("doc.txt"));
			var gzip = new MemoryStream();
			// The GZipStream must be disposed before gzip.ToArray so that the compressed footer is
			// flushed. 9 is the byte length of "gzip text".
			using (var stream = new GZipStream(gzip, CompressionMode.Compress))
				stream.Write(Encoding.UTF8.GetBytes("gzip text"), 0, 9);
			// Uncompress is true, so the .gz upload is decompressed into upload.txt.
			Upload("/upload.shtml", "Data", "data.gz", gzip.ToArray());
			Assert.Equal("gzip text", Read("upload.txt"));
			Upload("/upload.shtml", "Data", "data.zip", Zip("one.txt"));
			Assert.Equal("zip one.txt", Read("upload.txt"));
			// The single zip entry is extracted into upload.txt, and no upload.txt.zip copy is
			// left behind.
			Assert.False(File.Exists(Path.Combine(_Site.Root, "upload.txt.zip")));
			// A zip holding two entries is rejected with an error instead of being extracted.
			Assert.Contains("Zipped uploads cannot contain more than one file.", Upload("/upload.shtml", "Data", "data.zip", Zip("one.txt", "two.txt")).Error);
		}

		[Fact]
		public void SynchronizeFormAddsAndChangesOneRowAndKeepsItsKeyConstraints()
		{
			// A fresh table with id as its primary key, so the duplicate insert below fails on the
			// key.
			Repo.Sql("DROP TABLE IF EXISTS present_people; CREATE TABLE present_people (id INT PRIMARY KEY, name VARCHAR(40))");
			// No row with id 1 exists yet, so the form titles itself "New" plus its Description.
			Assert.Contains("<span class=\"-title\">New Person</span>", _Site.Get("/person.shtml?id=1").Text);
			// Posts that change the row send both $id and id, and the Insert button adds the row.
			_Site.Post("/person.shtml", "$id=1&id=1&name=Ann&_=Insert");
			Assert.Equal("Ann", Repo.Scalar("SELECT name FROM present_people WHERE id = 1"));
			// Once the row exists, the title switches to "Edit" and the Update and Delete buttons
			// appear.
			var edit = _Site.Get("/person.shtml?id=1").Text;
			Assert.Contains("<span class=\"-title\">Edit Person</span>", edit);
			Assert.Contains("data-identifier=\"Update\"", edit);
			Assert.Contains("data-identifier=\"Delete\"", edit);
			_Site.Post("/person.shtml", "$id=1&id=1&name=Bo&_=Update");
			Assert.Equal("Bo", Repo.Scalar("SELECT name FROM present_people WHERE id = 1"));
			// Without $id, inserting id 1 again is refused by the key constraint with a named
			// message. Leaving id out fails as required.
			Assert.Contains("Id '1' already exists.", _Site.Post("/person.shtml", "id=1&name=Cy&_=Insert").Error);
			Assert.Contains("Id is required.", _Site.Post("/person.shtml", "name=Cy&_=Insert").Error);
			Repo.Sql("DROP TABLE present_people");
		}

		[Fact]
		public void MultiPageFormInsertsAndUpdatesByKeyOnItsActivePageJumpsAndSaves()
		{
			// The index lists all three pages. The third, End, carries data-page-num 3, and the
			// form starts on active page 1.
			var html = _Site.Get("/pages.shtml").Text;
			Assert.Contains("<div class=\"-index-page\" data-page-num=\"3\"><span class=\"-caret\">•</span><span>End</span>", html);
			Assert.Contains("<input class=\"-active-page\" name=\"_ActivePage\" type=\"hidden\" value=\"1\">", html);
			// _Next moves from page 1 to page 2. Controls post under their page identifier as a
			// prefix, as in Order.Item.
			Assert.Contains("name=\"_ActivePage\" type=\"hidden\" value=\"2\">", _Site.Post("/pages.shtml", "Order.Item=pen&_ActivePage=1&_=_Next").Text);
			// Button.Jump skips straight to the page named by PageID, here End, the third page.
			Assert.Contains("name=\"_ActivePage\" type=\"hidden\" value=\"3\">", _Site.Post("/pages.shtml", "_ActivePage=1&_=ToEnd").Text);
			// Until Save is pressed, changes are kept in orders.xml.tmp and orders.xml is not
			// created.
			Assert.Contains("<Order Order.Item=\"pen\" />", Read("orders.xml.tmp"));
			Assert.False(File.Exists(Path.Combine(_Site.Root, "orders.xml")));
			// Save on the last page writes the record to orders.xml.
			_Site.Post("/pages.shtml", "_ActivePage=3&_=Save");
			Assert.Contains("<Order Order.Item=\"pen\" />", Read("orders.xml"));
			// quantity.xml shares the same orders file. Its Update page turns the Key into an
			// XPath-style predicate, carried in a hidden field, that selects the pen order.
			Assert.Contains("<input name=\"Order.Orders._Predicate\" type=\"hidden\" value=\"@Order.Item=&#39;pen&#39;\">", _Site.Get("/quantity.shtml").Text);
			// Posting Qty with that predicate adds the attribute to the existing pen node rather
			// than inserting a new one.
			_Site.Post("/quantity.shtml", "Order.Qty=3&Order.Orders._Predicate=@Order.Item='pen'&_ActivePage=1&_=_Next");
			Assert.Contains("<Order Order.Item=\"pen\" Order.Qty=\"3\" />", Read("orders.xml.tmp"));
			Assert.Contains("name=\"Ink.Qty\" type=\"text\"", _Site.Get("/ink.shtml").Text);
			// No Ink node with Color blue has been written, so the Update key selects nothing and
			// the post fails.
			Assert.Contains("Update key returned no node.", _Site.Post("/ink.shtml", "Ink.Qty=3&_ActivePage=1&_=_Next").Error);
		}

		[Fact]
		public void MultiPageFormGetWritesNoRecordBeforeItsPageIsPosted()
		{
			// A GET alone must leave entries.xml untouched, so after the single Save the file
			// holds exactly one Entry.
			_Site.Get("/entry.shtml");
			_Site.Post("/entry.shtml", "Entry.Item=pen&_ActivePage=1&_=Save");
			// Removing "\r" makes the comparison independent of the platform's line endings.
			Assert.EndsWith("<Entries>\n  <Entry Entry.Item=\"pen\" />\n</Entries>", Read("entries.xml").Replace("\r", ""));
		}

		[Fact]
		public void XmlFormShowsItsDocumentAndSavesIt()
		{
			// The owner attribute and the value of the Setting whose name is color fill the Owner
			// and Color boxes.
			var html = _Site.Get("/xml.shtml").Text;
			Assert.Contains("name=\"Owner\" type=\"text\" value=\"Ann\"", html);
			Assert.Contains("name=\"Color\" type=\"text\" value=\"red\"", html);
			_Site.Post("/xml.shtml", "Owner=Bo&Color=blue&_=Save");
			// Saving rewrites the document with the posted values, indented by two spaces.
			Assert.Equal("<Data owner=\"Bo\">\n  <Setting name=\"color\" value=\"blue\" />\n</Data>", Read("data.xml").Replace("\r", ""));
		}

		[Fact]
		public void XmlFormPresetsEditTheConfigurationPasswordsAndATemplate()
		{
			// Motto comes from the setting the fixture added to Configuration.xml. FrameMenu comes
			// from the Present element of sub/part.xml, reached through its /sub/part.html
			// template.
			var html = _Site.Get("/presets.shtml").Text;
			Assert.Contains("name=\"Motto\" type=\"text\" value=\"Be brief\"", html);
			Assert.Contains("name=\"FrameMenu\" type=\"text\" value=\"N\"", html);
			// A single post carries the fields of all three forms, and each form saves its own
			// file.
			_Site.Post("/presets.shtml", "Motto=Be kind&MailPassword=secret&FrameMenu=Y&_=Save");
			Assert.Contains("<Setting Name=\"Motto\" Value=\"Be kind\" />", Read("Configuration.xml"));
			Assert.Contains("<Password Name=\"Mail\" Value=\"secret\" />", Read("Passwords.xml"));
			Assert.Contains("<Present FrameMenu=\"Y\">", Read("sub/part.xml"));
			// A fresh GET reads the saved configuration back.
			Assert.Contains("name=\"Motto\" type=\"text\" value=\"Be kind\"", _Site.Get("/presets.shtml").Text);
		}

		[Fact]
		public void DialogWalksItsStepsByTheirNextStepRulesToTheFinishAndTheExitUrl()
		{
			// Posting the Who step without a Name fails its Required validation, so the same step
			// is shown again with the error and the Y plug-in call for the errors block.
			var first = _Site.Post("/dialog.shtml", "__Step=Who&_=__Next");
			Assert.Contains("Finish</button></div><input name=\"Plan\"", first.Text);
			Assert.Contains("Y.Dralenex.plug('div.present-form-errors', 'PresentFormErrors');", first.Text);
			Assert.Contains("<span>Name is required.</span>", first.Text);
			Assert.Contains("<input name=\"__Step\" type=\"hidden\" value=\"Who\">", first.Text);
			// A valid step answers with a redirect. Following it shows the Plan step, with Name
			// carried forward as a hidden field and Who recorded in __PreviousSteps.
			var plan = _Site.Get(_Site.Post("/dialog.shtml", "Name=Al&__Step=Who&_=__Next").RedirectUrl).Text;
			Assert.Contains("data-identifier=\"Basic\"", plan);
			Assert.Contains("<input name=\"Name\" type=\"hidden\" value=\"Al\">", plan);
			Assert.Contains("<input name=\"__PreviousSteps\" type=\"hidden\" value=\"Who\">", plan);
			// The Basic NextStep names Step='Done', so the Extras step is skipped.
			var done = _Site.Get(_Site.Post("/dialog.shtml", "Plan=x&__Step=Plan&__PreviousSteps=Who&_=Basic").RedirectUrl).Text;
			Assert.Contains("<span>Thanks</span>", done);
			// Done is the FinishStep, so it offers a __Continue button.
			Assert.Contains("data-identifier=\"__Continue\"", done);
			// Continuing from the finish step leads to a completion page that names the dialog's
			// Title.
			var complete = _Site.Get(_Site.Post("/dialog.shtml", "__Step=Done&_=__Continue").RedirectUrl).Text;
			Assert.Contains("You have completed the Join dialog.", complete);
			// Continuing from __Complete redirects to the posted __ExitUrl.
			Assert.Equal("/bye.html", _Site.Post("/dialog.shtml", "__Step=__Complete&__ExitUrl=/bye.html&_=__Continue").RedirectUrl);
			// __Exit leaves from any step straight to ExitUrl.
			Assert.Equal("/bye.html", _Site.Post("/dialog.shtml", "__Step=Plan&_=__Exit").RedirectUrl);
			// The first step's Note box renders without a value, so step Two's Script assignment
			// does not reach step One.
			Assert.Contains("name=\"Note\" type=\"text\" style=\"\">", _Site.Get("/leak.shtml").Text);
		}

		[Fact]
		public void MenuListsItsGroupsWithLinksFromASelectUrl()
		{
			var html = _Site.Get("/menu.shtml").Text;
			// The Fixed group shows its link followed by the alternate link in parentheses.
			Assert.Contains("<span class=\"menu-group-header\">Fixed</span></div><div class=\"menu-item\"><a class=\"menu-item\" href=\"/home.html\">Home</a><span class=\"menu-item-alternatelinks\"> ( </span><a class=\"menu-item-alternatelinks\" href=\"/home.pdf\">Print</a>", html);
			// DynamicLinks makes one link per row of /rows.html. Include {Name != 'Bob'} drops
			// Bob's row, so only Alpha appears and Beta is absent.
			Assert.Contains("<span class=\"menu-group-header\">Listed</span></div><div class=\"menu-item\"><a class=\"menu-item\" href=\"/a.html\">Alpha</a></div></div>", html);
			Assert.DoesNotContain("Beta", html);
		}

		[Fact]
		public void NavigateButtonWithoutAUrlKeepsTheFormOnItsPage()
		{
			// A Navigate button without a Url gives no redirect, and the form is rendered again
			// with the posted Note.
			var stay = _Site.Post("/stay.shtml", "Note=hi&_=Stay");
			Assert.Null(stay.RedirectUrl);
			Assert.Contains("name=\"Note\" type=\"text\" value=\"hi\"", stay.Text);
		}

		[Fact]
		public void LayoutLeavesOutAChildWithoutAContentType()
		{
			// The Html child has no ContentType, so no column places it and its "loose" text never
			// appears. With no Width set, the layout div gets no style.
			Assert.Equal("<div class=\"present-layout\"><div><div style=\"\"><span style=\"\">Top</span></div></div></div>", _Site.Get("/loose.shtml").Text.Trim());
		}

		[Fact]
		public void LayoutPlacesTextImagesAndContentInRowsAndColumns()
		{
			// Width and Height become CSS sizes. The column with ContentType 'side' receives the
			// Html of the same ContentType, and ImageContent becomes an img.
			Assert.Equal("<div class=\"present-layout\" style=\"width: 40em\"><div style=\"height: 3em\"><div style=\"\"><span style=\"font-weight: bold\">Top</span></div></div>"
				+ "<div><table style=\"\"><tr><td valign=\"top\"><div style=\"width: 10em\"><i>side</i></div><td valign=\"top\"><div><img src=\"/images/a.png\"></div></table></div></div>", _Site.Get("/layout.shtml").Text.Trim());
		}

		[Fact]
		public void LoginControlsPostTheLoginFieldsAndTheButtonRedirects()
		{
			// The password arrives in the query string, but its box still renders an empty value.
			var html = _Site.Get("/login.shtml?__LoginPassword=secret").Text;
			Assert.Contains("name=\"__LoginUserId\" type=\"text\"", html);
			Assert.Contains("name=\"__LoginPassword\" type=\"password\" value=\"\"", html);
			Assert.Contains("name=\"__LoginToken\" type=\"text\"", html);
			// When the request supplies Dralenex/LoginRedirectUrl, LoginRedirect goes to that URL.
			// Without it, the second call is redirected to /home.html.
			Assert.Equal("/back.html", _Site.Post("/login.shtml", "_=Continue", new[] { "Dralenex/LoginRedirectUrl=/back.html" }).RedirectUrl);
			Assert.Equal("/home.html", _Site.Post("/login.shtml", "_=Continue").RedirectUrl);
		}

		[Fact]
		public void PostedPasswordsAreNeverEchoed()
		{
			// Neither the login password nor a TextBox marked Password='true' may write the posted
			// value back into the page.
			Assert.DoesNotContain("secret", _Site.Post("/login.shtml", "__LoginPassword=secret&Pin=secret").Text);
		}
	}
}
