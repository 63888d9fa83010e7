/*
 * Renders the page frame for the "Custom" and "Dralenex" frame styles: a header, a menu toolbar
 * and a content area around the page. Every other style is handed to the base writer. Each
 * override first resolves the style from the query string, then the Frame object, then the request
 * items, then configuration, so a query value wins. FrameBegin writes the header and menu and
 * leaves the content containers open; the page content is written next, and FrameEnd must close
 * exactly those containers. Version 2 of YuiVersion uses a table layout with a built-in header,
 * while other versions use dock divs and fetch the header from an .shtml resource.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.IO;
using Dralenex.System;
using Dralenex.Xml;

using HttpUtility = Dralenex.System.HttpUtility;

namespace Dralenex.Application
{
	[Dynamic("HttpHtmlFrameWriter")]
	public class Frame : HttpHtmlFrameWriter
	{
		public Frame(HttpContext httpContext) : base(httpContext) {}

		public override void FrameBegin()
		{
			// The first non-null source wins, and at least one source must supply a value because
			// Equals is called on the result. FrameEnd, Header and Initialize repeat this chain,
			// so all of them agree on the style for one request.
			string frameStyle = Context.Request.QueryString["Frame.Style"] ?? Frame.Style ?? (string) Context.Items["FrameStyle"] ?? Configuration.Settings["FrameStyle"];

			// Styles other than Custom and Dralenex fall back to the base frame, and FrameEnd does
			// the same, so begin and end stay paired.
			if (!frameStyle.Equals("Custom", StringComparison.OrdinalIgnoreCase) && !frameStyle.Equals("Dralenex", StringComparison.OrdinalIgnoreCase))
			{
				base.FrameBegin();
				return;
			}

			// In the version 2 layout, the frame div, a table row and a content cell holding
			// div#content are left open here. FrameEnd then writes </div>, </table>, </div> to
			// close the content, the table and the frame in that order, and the row and cells
			// close implicitly.
			if (YuiVersion == 2)
			{
				Write(@"<div id=""frame"">", true);
				if (Configuration.Settings["FrameVersion"] != null)
				{					
					Write(@"<div class=""frame-version"">", true);
					// The configured version text is repeated 100 times, each copy padded by
					// non-breaking spaces; e.g. "beta" becomes "&nbsp;beta&nbsp;" written 100
					// times.
					for (int i = 0; i < 100; i++) Write("&nbsp;" + Configuration.Settings["FrameVersion"] + "&nbsp;");
					Write(@"</div>", false);
				}
				Write(@"<div id=""header"" class=""frame-header"">", true);
				Header();
				Write(@"</div>", true);
				Write(@"<table width=""100%"">", true);
				Write(@"<tr>", true);
				// Request items override the Frame object's Menu flag, and the menu shows when
				// neither is set.
				if ((bool?) Context.Items["FrameMenu"] ?? Frame.Menu ?? true)
				{
					Write(@"<td class=""frame-menu"">", true);
					Write(@"<div id=""menu"" class=""frame-menu"">", true);
					Menu();
					Write(@"</div>", true);
				}
				else
				{
					// An empty cell and a div with the same id keep the layout and the menu id in
					// place when the menu is hidden.
					Write(@"<td class=""frame-menu-empty"">", true);
					Write(@"<div id=""menu"" class=""frame-menu-empty""></div>", true);
				}
				Write(@"<td class=""frame-content"">", true);
				Write(@"<div id=""content"" class=""frame-content"">", true);
				return;
			}

			// In the dock layout, the top dock holding the banner and header is closed here. The
			// fill dock and the content div stay open for FrameEnd's two closing tags.
			Write(@"<div id=""-frame-1"" class=""dock-top"">", true);
			if (Configuration.Settings["FrameVersion"] != null)
			{					
				Write(@"<div class=""frame-version"">", true);
				for (int i = 0; i < 100; i++) Write("&nbsp;" + Configuration.Settings["FrameVersion"] + "&nbsp;");
				Write(@"</div>", false);
			}
			Write(@"<div class=""frame-header"">", true);
			Header();
			Write(@"</div>", true);
			Write(@"</div>", true);
			// The id written here is whatever NodeIndex.Add returns for "-frame-2" with kind
			// "dock"; the content div below gets its id the same way.
			Write(@"<div id=""" + NodeIndex.Add("-frame-2", "dock") + @""" class=""dock dock-fill"">", true);
			if ((bool?) Context.Items["FrameMenu"] ?? Frame.Menu ?? true)
			{
				Write(@"<div id=""-frame-menu"" class=""frame-menu dock-left tab"" tabindex=""0"">", true);
				Menu();
				Write(@"</div>", true);
			}
			else
			{
				Write(@"<div id=""-frame-menu"" class=""frame-menu-empty dock-left""></div>", true);
			}
			Write(@"<div id=""" + NodeIndex.Add("-frame-content", "dock") + @""" class=""frame-content dock dock-fill"">", true);
		}

		public override void FrameEnd()
		{
			string frameStyle = Context.Request.QueryString["Frame.Style"] ?? Frame.Style ?? (string) Context.Items["FrameStyle"] ?? Configuration.Settings["FrameStyle"];

			if (!frameStyle.Equals("Custom", StringComparison.OrdinalIgnoreCase) && !frameStyle.Equals("Dralenex", StringComparison.OrdinalIgnoreCase))
			{
				base.FrameEnd();
				return;
			}

			if (YuiVersion == 2)
			{
				Write(@"</div>", true);
				Write(@"</table>", true);
				Write(@"</div>", true);
				return;
			}

			// These close the content div and the fill dock opened in FrameBegin; the top dock was
			// already closed there.
			Write(@"</div>", true);
			Write(@"</div>", true);
		}

		public override void Head()
		{
			base.Head();

			// Only the version 2 layout reads the Scroll attribute. A value of "N", in any case,
			// adds a style that hides vertical scrolling of the content div; any other value, or
			// none, leaves the default.
			if (YuiVersion == 2 && Frame["Scroll"] != null && ((string) Frame["Scroll"]).Equals("N", StringComparison.OrdinalIgnoreCase))
			{
				Write(@"<style type=""text/css"">div.frame-content {overflow-y: hidden}</style>", true);
			}
		}

		public virtual void Header()
		{
			// Here the style only chooses which .shtml header resource the non-version-2 layouts
			// use.
			string frameStyle = Context.Request.QueryString["Frame.Style"] ?? Frame.Style ?? (string) Context.Items["FrameStyle"] ?? Configuration.Settings["FrameStyle"];
			string searchPhrase;

			if (YuiVersion == 2)
			{
				Write(@"<table class=""frame-header"">", true);
				Write(@"<tr>", true);

				Write(@"  <td style=""background-color: #46AA48""><a href=""http://www.portal.example""><img src=""" + Root.AppendPath("/images/dralenexgov.gif") + @""" height=""50"" width=""96"" style=""padding-left: 52px; padding-right: 4px""></a>", true);

				// The search box appears only when FrameSearchEnabled is "Y" in any case; any
				// other value, or a missing setting, leaves an empty spacer cell instead.
				if (Configuration.Settings["FrameSearchEnabled"] != null &&
					Configuration.Settings["FrameSearchEnabled"].Equals("Y", StringComparison.OrdinalIgnoreCase))
				{
					// The box is prefilled with a phrase already submitted under the configured
					// field name, taken from the query string before the form, and otherwise with
					// the hint text. The onfocus handler clears the field only while it still
					// holds the hint.
					searchPhrase = Context.Request.QueryString[Configuration.Settings["FrameSearchIdentifier"]] ??
						Context.Request.Form[Configuration.Settings["FrameSearchIdentifier"]] ??
						Configuration.Settings["FrameSearchHint"];

					Write(@"  <td valign=""top"" style=""background-color: #46AA48; width: 100%"">", true);
					Write(@"    <table>", true);
					Write(@"    <tr height=""50"">", true);
					Write(@"      <td><img src=""" + Root.AppendPath("/images/frame-searchbox_left.gif") + @""" height=""50"" width=""23"">", true);
					Write(@"      <td valign=""bottom"" style=""background-image: url('" + Root.AppendPath("/images/frame-searchbox_middle.gif") + @"')"">", true);
					Write(@"        <form action=""" + Root.AppendPath(Configuration.Settings["FrameSearchAction"]) + @""" method=""GET"">", true);
					Write(@"          <input id=""" + Configuration.Settings["FrameSearchIdentifier"] + @""" name=""" + Configuration.Settings["FrameSearchIdentifier"] + @""" type=""text"" onfocus=""if (this.value == '" + Configuration.Settings["FrameSearchHint"] + @"') this.value = '';"" style=""width: 28em; margin-left: 0px; margin-right: 0px; margin-bottom: 17px; border: none; color: #555"" value=""" + HttpUtility.HtmlAttributeEncode(searchPhrase) + @""">", true);
					Write(@"        </form>", true);
					Write(@"      <td><img src=""" + Root.AppendPath("/images/frame-searchbox_right.gif") + @""" height=""50"" width=""23"">", true);
					Write(@"    </table>", true);
				}
				else
				{
					Write(@"  <td valign=""top"" style=""background-color: #46AA48; width: 100%"">", true);
				}

				Write(@"  <td><a href=""http://www.vendor.example""><img src=""" + Root.AppendPath("/images/telvato.gif") + @""" height=""50"" width=""176"" style=""padding-left: 0; padding-right: 0""></a>", true);

				Write(@"<tr>", true);
				Write(@"  <td colspan=""3"" class=""frame-header-border"">", true);
				Write(@"    <table style=""width: 100%"">", true);
				Write(@"    <tr>", true);
				Write(@"      <td style=""padding-left: 0.5em"">", true);
				Write(@"          <span style=""white-space: nowrap"">", true);
				Write("</span>");
				Write(@"      <td style=""width: 100%; padding-right: 1em"" align=""right"">", true);
				
				// Anonymous users get a Sign In link only when a LoginPage setting exists, and its
				// Action parameter carries the current root-relative path and query, encoded for a
				// query string. Signed-in users instead see their encoded id, linking to the user
				// page, and a Sign Out link.
				if (!Configuration.AccessControl.IsAuthorized(Configuration, new string[] { "AuthenticatedUsers" }, User))
				{
					if (Configuration.Settings["LoginPage"] != null)
					{
						Write(@"          <a href=""" + Root.AppendPath(Configuration.Settings["LoginPage"]) + @"?Action=" + HttpUtility.QueryStringEncode(Root.GetRelativePath(Context.Request.Url.PathAndQuery)) + @""" style=""white-space: nowrap"">Sign In</a>", true);
					}
				}
				else
				{
					Write(@"          <span style=""white-space: nowrap""><a href=""" + Root.AppendPath("/user.sys") + @""">" + HttpUtility.HtmlEncode(User.Id) + @"</a><span>&nbsp;&nbsp;|&nbsp;&nbsp;</span><a href=""" + Root.AppendPath("/logout.sys") + @""">Sign Out</a></span>", true);
				}
				Write(@"    </table>", true);

				Write(@"</table>", true);

				// All five header images are registered even when the search box is off and its
				// three images are not written.
				AddRelatedResource(Root.AppendPath("/images/dralenexgov.gif"));
				AddRelatedResource(Root.AppendPath("/images/telvato.gif"));
				AddRelatedResource(Root.AppendPath("/images/frame-searchbox_left.gif"));
				AddRelatedResource(Root.AppendPath("/images/frame-searchbox_middle.gif"));
				AddRelatedResource(Root.AppendPath("/images/frame-searchbox_right.gif"));
				return;
			}

			// Other layouts render the header from a frame template: custom-frame.shtml for Custom
			// and dralenex-frame.shtml otherwise. Each Frame attribute is passed in the query
			// string as a quoted script value.
			Url url = new Url((frameStyle.Equals("Custom", StringComparison.OrdinalIgnoreCase) ? "/custom-frame.shtml" : "/dralenex-frame.shtml"));

			foreach (KeyValuePair<string, object> attribute in Frame.Attributes)
			{
				url.QueryString[attribute.Key] = new ScriptValue(attribute.Value).Quote();
			}

			HttpHandler handler = Configuration.HttpHandlers[url.ResourcePathAndName];

			// If no handler is configured for that path, no header markup is written, but the
			// breadcrumb bar below still follows.
			if (handler != null)
			{
				// The handler is invoked in process with an empty form collection, and its output
				// writer is copied into this page.
				IHttpResponse response = handler.CreateResponse(Configuration, Context, url.ResourcePathAndName, url.QueryString, new NameValueCollection(), User);
				Dralenex.System.HttpWriter writer = response.ProcessRequest();
				Write(writer);
			}

			Write(@"<div class=""frame-context tab"">", true);

			// The breadcrumb runs Home, then each Frame link in order, then the page title linked
			// to the current path with its extension changed to .html. For example, links A and B
			// with title T give Home > A > B > T. Link descriptions and the title are written as
			// given.
			if ((bool?) Context.Items["FrameMenu"] ?? Frame.Menu ?? true)
			{
				Write(@"<div class=""anchor-left"" style=""padding-left: 1em; white-space: nowrap"">", false);
				Write(@"<a href=""" + Root.AppendPath("/home.html") + @""">Home</a>", false);

				foreach (HttpHtmlFrameProperties.Link link in Frame.Links)
				{
					Write(@"&nbsp;&nbsp;>&nbsp;", false);
					Write(@"<a href=""" + Root.AppendPath(link.Url) + @""">" + link.Description + @"</a>", false);
				}
				
				if (Frame.Title != null)
				{
					Write(@"&nbsp;&nbsp;>&nbsp;", false);
					Write(@"<a href=""" + Path.ChangeExtension(Context.Request.Url.AbsolutePath, ".html") + @""">" + Frame.Title + @"</a>", false);
				}

				Write(@"</div>", false);
			}

			Write(@"</div>", true);
		}

		public override void Initialize()
		{
			string frameStyle = Context.Request.QueryString["Frame.Style"] ?? Frame.Style ?? (string) Context.Items["FrameStyle"] ?? Configuration.Settings["FrameStyle"];

			if (!frameStyle.Equals("Custom", StringComparison.OrdinalIgnoreCase) && !frameStyle.Equals("Dralenex", StringComparison.OrdinalIgnoreCase))
			{
				// Other styles use the base initialization only, so the frame stylesheet, the
				// script and the icon below are all skipped.
				base.Initialize();
				return;
			}

			if (YuiVersion == 2)
			{
				// The shared frame stylesheet and script are added first and the Custom ones after
				// them.
				AddLink("/dralenex-frame.css", "stylesheet", "text/css");
				if (frameStyle.Equals("Custom", StringComparison.OrdinalIgnoreCase))
				{
					AddLink("/custom-frame.css", "stylesheet", "text/css");
				}

				AddScript("/dralenex-frame.js");
				if (frameStyle.Equals("Custom", StringComparison.OrdinalIgnoreCase))
				{
					AddScript("/custom-frame.js");
				}
			}

			// The icon name is the lowercased Initializer.Version with slashes removed; e.g. a
			// version of "Abc/Def" gives "/abcdef.ico". Layouts other than version 2 still get
			// this icon.
			AddLink("/" + Initializer.Version.ToLower().Replace("/", "") + ".ico", "shortcut icon", "image/vnd.microsoft.icon", false);
		}

		public virtual void Menu()
		{
			// Version 2 menus add a leading Home item and a separator. Both layouts then add the
			// same search, navigation, view and download groups.
			if (YuiVersion == 2)
			{
				MenuItem("Home", "Home", "/home.html");
				MenuSeparator();
			}

			// The handler for the current path decides below whether the download and source items
			// are enabled.
			string resource = Root.GetRelativePath(Context.Request.Url.AbsolutePath);
			HttpHandler handler = Configuration.HttpHandlers[resource];

			// Each optional Frame URL enables its item, and a missing URL renders the item
			// disabled. Search, Table, Chart and Map carry the current request's query parameters
			// into their target. Search also adds _Extension set to the current extension, e.g.
			// ".html".
			if (Frame["SearchUrl"] != null)
			{
				Url url = new Url((string) Frame["SearchUrl"], HttpUtility.ParseQueryString(Context.Request.Url.Query));
				url.QueryString["_Extension"] = Path.GetExtension(Context.Request.Url.AbsolutePath);

				MenuItem("Search", "Search", url.ResourcePathAndName, url.ToString(false, false, true));
			}
			else
			{
				MenuItem("Search", "Search", (string) null);
			}
			MenuSeparator();

			if (Frame["ShortcutUrl"] != null)
			{
				Url url = new Url((string) Frame["ShortcutUrl"]);
				MenuItem("Shortcut", "Shortcut", url.ResourcePathAndName, url.ToString(false, false, true));
			}
			else
			{
				MenuItem("Shortcut", "Shortcut", (string) null);
			}
			if (Frame["DiscussUrl"] != null)
			{
				Url url = new Url((string) Frame["DiscussUrl"]);
				// Discuss passes the whole URL string as the resource, with no separate query
				// string.
				MenuItem("Discuss", "Discuss", (string) url);
			}
			else
			{
				MenuItem("Discuss", "Discuss", (string) null);
			}
			MenuSeparator();

			if (Frame["TableUrl"] != null)
			{
				Url url = new Url((string) Frame["TableUrl"], HttpUtility.ParseQueryString(Context.Request.Url.Query));
				MenuItem("Table", "Browse in table", url.ResourcePathAndName, url.ToString(false, false, true));
			}
			else
			{
				MenuItem("Table", "Browse in table", (string) null);
			}
			if (Frame["ChartUrl"] != null)
			{
				Url url = new Url((string) Frame["ChartUrl"], HttpUtility.ParseQueryString(Context.Request.Url.Query));
				MenuItem("Chart", "Visualize as chart", url.ResourcePathAndName, url.ToString(false, false, true));
			}
			else
			{
				MenuItem("Chart", "Visualize as chart", (string) null);
			}
			if (Frame["MapUrl"] != null)
			{
				Url url = new Url((string) Frame["MapUrl"], HttpUtility.ParseQueryString(Context.Request.Url.Query));
				MenuItem("Map", "Plot on map", url.ResourcePathAndName, url.ToString(false, false, true));
			}
			else
			{
				MenuItem("Map", "Plot on map", (string) null);
			}
			MenuSeparator();

			string pdf = null;
			string xls = null;
			string csv = null;

			// Downloads are offered only for template handlers. Frame.Extensions, if set, replaces
			// the template's own list, and a "*" entry enables all three formats; matching is
			// case-insensitive except for "*".
			if (handler is TemplateHttpHandler)
			{
				List<string> types = Frame.Extensions ?? new List<string>(((TemplateHttpHandler) handler).Template.GetExtensions());

				if (types.FindIndex(s => (s.Equals("pdf", StringComparison.OrdinalIgnoreCase) || s == "*")) != -1)
				{
					// This is the same resource with its extension swapped, e.g.
					// "/reports/sales.html" becomes "/reports/sales.pdf".
					pdf = Path.ChangeExtension(resource, ".pdf");
				}

				if (types.FindIndex(s => (s.Equals("xls", StringComparison.OrdinalIgnoreCase) || s == "*")) != -1)
				{
					xls = Path.ChangeExtension(resource, ".xls");
				}

				if (types.FindIndex(s => (s.Equals("csv", StringComparison.OrdinalIgnoreCase) || s == "*")) != -1)
				{
					csv = Path.ChangeExtension(resource, ".csv");
				}
			}

			// A null path renders the disabled icon. Enabled downloads keep the current query
			// string and open in a new window.
			MenuItem("pdf", "Download pdf", pdf, Context.Request.Url.Query, "_blank");
			MenuItem("xls", "Download xls", xls, Context.Request.Url.Query, "_blank");
			MenuItem("csv", "Download csv", csv, Context.Request.Url.Query, "_blank");
			MenuSeparator();

			if (YuiVersion == 2)
			{
				if (ShowMenuItem("Setup"))
				{
					MenuItem("Setup", "Setup", "/setup.html");
				}
			}

			// ShowMenuItem can hide Source, and in version 2 also Setup and About; by default all
			// of them show.
			if (ShowMenuItem("Source"))
			{
				if (handler is TemplateHttpHandler)
				{
					TemplateHttpHandler templateHandler = (TemplateHttpHandler) handler;

					// Templates with a DynamicInterpreter also pass the current root-relative URL
					// as DynamicUrl, alongside the handler id.
					if (templateHandler.Template.Interpreter is DynamicInterpreter)
					{
						MenuItem("Source", "View template source code", "/source.html", "?Template=" + HttpUtility.QueryStringEncode(handler.ID) + "&DynamicUrl=" + HttpUtility.QueryStringEncode(Root.GetRelativePath(Context.Request.Url.PathAndQuery)));
					}
					else
					{
						MenuItem("Source", "View template source code", "/source.html", "?Template=" + HttpUtility.QueryStringEncode(handler.ID));
					}
				}
				else
				{
					MenuItem("Source", "View template source code", (string) null);
				}
			}

			if (YuiVersion == 2)
			{
				if (ShowMenuItem("About"))
				{
					MenuItem("About", "About dralenex/gov", "/about.html");
				}
				MenuSeparator();
				MenuItem("Logout", "Logout", "/logout.sys");
			}
		}

		/// <summary>
		/// The shorter overloads default the query string to null, newLine to true and the target
		/// to null, which writes an empty target attribute.
		/// </summary>
		public void MenuItem(string name, string description, string resourcePathAndName)
		{
			MenuItem(name, description, resourcePathAndName, null);
		}

		public void MenuItem(string name, string description, string resourcePathAndName, string queryString)
		{
			MenuItem(name, description, resourcePathAndName, queryString, true);
		}

		public void MenuItem(string name, string description, string resourcePathAndName, string queryString, string target)
		{
			MenuItem(name, description, resourcePathAndName, queryString, target, true);
		}

		public virtual void MenuItem(string name, string description, string resourcePathAndName, string queryString, bool newLine)
		{
			MenuItem(name, description, resourcePathAndName, queryString, null, newLine);
		}

		public virtual void MenuItem(string name, string description, string resourcePathAndName, string queryString, string target, bool newLine)
		{
			string relativePath;

			// An item becomes a link only for a non-empty path that the user is authorized for, or
			// that is an absolute http or https address, which skips the access check. Otherwise a
			// disabled icon is drawn.
			if (!String.IsNullOrEmpty(resourcePathAndName) && (resourcePathAndName.StartsWith("http://") || resourcePathAndName.StartsWith("https://") || Configuration.AccessControl.IsAuthorized(Configuration, resourcePathAndName, User)))
			{
				// The icon path comes from the lowercased name, e.g. "Search" gives
				// "/images/toolbar_medium/search_enabled.gif". It is passed through
				// HttpHandler.Version before the root is prefixed.
				relativePath = HttpHandler.Version(Configuration, Context, User, "/images/toolbar_medium/" + name.ToLower() + "_enabled.gif");
				// The query string is appended to the rooted path before attribute encoding, so it
				// must already include its leading "?".
				Write(@"<a class=""frame-menu-item"" href=""" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(resourcePathAndName) + queryString) + @""" title=""" + HttpUtility.HtmlAttributeEncode(description) + @""" target=""" + target + @""">", newLine);
				Write(@"<img class=""frame-menu-item"" src=""" + Root.AppendPath(relativePath) + @""" alt=""" + HttpUtility.HtmlAttributeEncode(description) + @""">", false);
				Write(@"</a>", false);

			}
			else
			{
				relativePath = HttpHandler.Version(Configuration, Context, User, "/images/toolbar_medium/" + name.ToLower() + "_disabled.gif");
				Write(@"<p class=""frame-menu-item-disabled"">", newLine);
				Write(@"<img class=""frame-menu-item-disabled"" src=""" + Root.AppendPath(relativePath) + @""">", false);
				Write(@"</p>", false);
			}

			// The chosen icon, enabled or disabled, is registered as a related resource of the
			// page.
			AddRelatedResource(relativePath);
		}

		public void MenuSeparator()
		{
			MenuSeparator(true);
		}

		/// <summary>
		/// This uses the same versioned icon path and related-resource registration as MenuItem,
		/// with a fixed separator image.
		/// </summary>
		public virtual void MenuSeparator(bool newLine)
		{
			string relativePath = HttpHandler.Version(Configuration, Context, User, "/images/toolbar_medium/separator.gif");
			Write(@"<p class=""frame-menu-separator"">", newLine);
			Write(@"<img class=""frame-menu-separator"" src=""" + Root.AppendPath(relativePath) + @""">", false);
			Write(@"</p>", false);

			AddRelatedResource(relativePath);
		}

		public virtual string MenuTarget(string name)
		{
			return null;
		}

		/// <summary>
		/// By default every optional item shows; overrides return false to hide Setup, Source or
		/// About by name.
		/// </summary>
		public virtual bool ShowMenuItem(string name)
		{
			return true;
		}

		public override string WindowTitle
		{
			get
			{
				// With a Title of "Sales" and an ApplicationTitle of "Portal" this gives "Sales -
				// Portal", and without a title it gives only "Portal". Without ApplicationTitle,
				// Initializer.Version is used in its place. A non-null Frame.WindowTitle replaces
				// the whole result.
				StringBuilder windowTitle = new StringBuilder();

				if (Frame.Title != null)
				{
					windowTitle.Append(Frame.Title);
				}

				if (windowTitle.Length > 0)
				{
					windowTitle.Append(" - ");
				}

				windowTitle.Append(Configuration.Settings["ApplicationTitle"] ?? Initializer.Version);

				return Frame.WindowTitle ?? windowTitle.ToString();
			}
		}
	}
}
