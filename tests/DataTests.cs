using System;
using System.IO;
using Xunit;

namespace Dralenex.Tests
{
	public class DataTests : IClassFixture<DataTests.DataSite>
	{
		/// <summary>
		/// The Path attribute of a file query: the site's data folder.
		/// </summary>
		const string Data = "Path=\"{String.Join('', {System.RootFilePath(), '/data'})}\"";

		public class DataSite
		{
			public readonly Site Site = new Site(
				"Configuration.xml", Configuration("<Setting Name='LogEnabled' Value='Y'/><Setting Name='LogConnections' Value='text(filename=/tmp/data10.log)'/>", ""),
				"data/people.csv", "Name,Age,City\nAnn,30,Oslo\nBob,25,Rome\nCyd,41,Oslo\n",
				"csv.xml", Select("<CsvFile " + Data + " FileName='people.csv' FirstRowContainsFieldNames='Y'><Column Name='Name'/><Column Name='Age' Type='Number'/><Column Name='City'/></CsvFile>"),
				"table.xml", Select("<Table><Column Name='A' Values='{{1, 2, 3}}' Type='Number'/><Column Name='B' Values=\"{{'x', 'y', 'z'}}\"/></Table>"));

			/// <summary>
			/// The shipped site/Configuration.xml with the given settings and data sources added.
			/// </summary>
			public static string Configuration(string settings, string dataSources)
			{
				var text = File.ReadAllText(Path.Combine(Repo.Root, "site", "Configuration.xml"));
				text = text.Replace("<Settings>", "<Settings>" + settings);
				return dataSources == "" ? text : text.Replace("</Configuration>", dataSources + "</Configuration>");
			}

			public static string Select(string query)
			{
				return "<Template xmlns='http://telvato.com/suite' Access='AllUsers'><Select><Query>" + query + "</Query></Select></Template>";
			}
		}

		readonly Site _Site;

		public DataTests(DataSite site)
		{
			_Site = site.Site;
		}

		static string Ok(Response response)
		{
			Assert.True(response.Status == 200, response.Status + " " + response.Error + response.Text);
			return response.Text;
		}

		[Fact]
		public void CsvFile()
		{
			Assert.Equal("Name,Age,City\r\nAnn,30,Oslo\r\nBob,25,Rome\r\nCyd,41,Oslo\r\n", Ok(_Site.Get("/csv.csv")));
		}

		[Fact]
		public void Table()
		{
			Assert.Equal("A,B\r\n1,x\r\n2,y\r\n3,z\r\n", Ok(_Site.Get("/table.csv")));
		}
	}
}
