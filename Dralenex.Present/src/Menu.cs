/*
 * Builds and renders a multi-column HTML menu from a template of groups and links. The interpreter
 * first runs the group children. It then fetches optional dynamic-link result sets, one for the
 * whole menu and one for each group that names a source, and expands each dynamic-link placeholder
 * in a group into concrete links evaluated row by row. When ShowAuthorizedLinksOnly is set, it
 * strips manage URLs, alternate links and links the current user may not open. It then drops
 * groups left with nothing to show and writes the title, the description and a table whose content
 * cells list the groups assigned to each column.
 */
using System;
using System.Web;
using Dralenex.System;
using Dralenex.Present.Util;
using System.Collections.Generic;
using Dralenex.Select;
using Dralenex.Xml;

namespace Dralenex.Present
{
  /// <summary>
  /// Template properties for a menu. Groups and DynamicLinks are filled by the interpreter, not
  /// read from template attributes.
  /// </summary>
  [Template("Present/Menu")]
  [TemplateChildren(typeof(Present.Menu.GroupProperties))]
  public class MenuProperties : PresentElementProperties
  {
    public List<Present.Menu.GroupProperties> Groups;
    [OptionalTemplateAttribute]
    public string Title;
    [OptionalTemplateAttribute]
    public string Description;
    /// <summary>
    /// Number of content columns. Groups are placed by their 1-based Column, so a group whose
    /// Column lies outside 1..Columns is never written.
    /// </summary>
    [RequiredTemplateAttribute]
    public int Columns;
    [OptionalTemplateAttribute]
    public bool ShowAuthorizedLinksOnly;
    /// <summary>
    /// Select URL whose rows feed the dynamic-link placeholders of every group, on top of any
    /// group-level source.
    /// </summary>
    [OptionalTemplateAttribute]
    public string DynamicLinksUrl;
    [OptionalTemplateAttribute]
    public ScriptClosure GroupDescription;
    /// <summary>
    /// Cursor over the rows fetched from DynamicLinksUrl. It stays null when no URL is given, which
    /// turns off menu-level expansion.
    /// </summary>
    public DataCursor DynamicLinks;

    public class Interpreter : TemplateInterpreter<MenuProperties>
    {
      /// <summary>
      /// Replaces the placeholder at index in links with one LinkProperties for each cursor row
      /// that passes Include, and returns how many were inserted; a result of zero means the
      /// placeholder was simply removed. Each row's description, URL, tooltip, target and alternate
      /// URLs come from the placeholder's scripts run against the current row, while alternate-link
      /// descriptions are copied unchanged.
      /// </summary>
      private int _AddDynamicLinks(Present.Menu.Group.DynamicLinksProperties dynamicLink, DataCursor dynamicLinks, List<Present.Menu.Group.LinkElementProperties> links, int index)
      {
        var addedLinks = new List<Present.Menu.Group.LinkElementProperties>();

        // Every script is prepared against the cursor's column names and types, and this must
        // happen before any row is executed against it.
        var columnNames = new List<string>();
        var columnTypes = new List<ScriptType>();
        foreach (var column in dynamicLinks.Columns)
        {
          columnNames.Add(column.Name);
          columnTypes.Add(column.Type);
        }
        if (dynamicLink.Include != null)
        {
          dynamicLink.Include.Prepare(columnNames, columnTypes);
        }
        dynamicLink.Description.Prepare(columnNames, columnTypes);
        dynamicLink.Url.Prepare(columnNames, columnTypes);
        if (dynamicLink.Tooltip != null)
        {
          dynamicLink.Tooltip.Prepare(columnNames, columnTypes);
        }
        if (dynamicLink.Target != null)
        {
          dynamicLink.Target.Prepare(columnNames, columnTypes);
        }
        foreach (var alternateLink in dynamicLink.AlternateLinks)
        {
          alternateLink.Url.Prepare(columnNames, columnTypes);
        }
        // Reset rewinds the cursor so the same result set can be read again for another
        // placeholder or group.
        dynamicLinks.Reset();
        while (dynamicLinks.MoveNext())
        {
          // With no Include script, every row becomes a link.
          var include = true;
          if (dynamicLink.Include != null)
          {
            include = dynamicLink.Include._Execute<bool>(dynamicLinks);
          }
          if (include)
          {
            var description = dynamicLink.Description._Execute<string>(dynamicLinks);
            var url = dynamicLink.Url._Execute<string>(dynamicLinks);
            // Tooltip and Target stay null when the placeholder has no script for them.
            string tooltip = null;
            if (dynamicLink.Tooltip != null)
            {
              tooltip = dynamicLink.Tooltip._Execute<string>(dynamicLinks);
            }
            string target = null;
            if (dynamicLink.Target != null)
            {
              target = dynamicLink.Target._Execute<string>(dynamicLinks);
            }
            var link = new Present.Menu.Group.LinkProperties
            {
              Description = description,
              Url = url,
              Tooltip = tooltip,
              Target = target,
              AlternateLinks = new List<Menu.Group.Link.AlternateLinkProperties>()
            };
            // Each alternate link keeps its fixed description, but its URL is recomputed for the
            // current row.
            foreach (var alternateLink in dynamicLink.AlternateLinks)
            {
              url = alternateLink.Url._Execute<string>(dynamicLinks);
              link.AlternateLinks.Add(new Menu.Group.Link.AlternateLinkProperties() { Description = alternateLink.Description, Url = url });
            }
            addedLinks.Add(link);
          }
        }

        // Removing and then inserting at the same index puts the generated links where the
        // placeholder stood, so the surrounding links keep their order.
        links.RemoveAt(index);
        links.InsertRange(index, addedLinks);

        return addedLinks.Count;
      }

      /// <summary>
      /// Runs the steps in a fixed order: group children, dynamic sources, placeholder expansion,
      /// authorization filtering, empty-group removal, then HTML output. Filtering has to come
      /// after expansion so that generated links are checked too.
      /// </summary>
      public override MenuProperties Execute(Template template, MenuProperties menu, ITemplateContext context)
      {
        var httpHtmlWriter = (HttpHtmlWriter)context["$HttpHtmlWriter"];
        var htmlWriter = (HtmlWriter)context["$HtmlWriter"];

        menu.Groups = new List<Present.Menu.GroupProperties>(ExecuteChildren<Present.Menu.GroupProperties>(template, context));

        if (menu.DynamicLinksUrl != null)
        {
          // Each dynamic source is run as a select through ExecuteUrl, and its Results and
          // ResultsIndex are wrapped in a DataCursor.
          var select = TemplateInterpreter.ExecuteUrl<SelectProperties>(menu.DynamicLinksUrl, context);
          menu.DynamicLinks = new DataCursor(select.Results, select.ResultsIndex);
        }
        foreach (var group in menu.Groups)
        {
          if (group.DynamicLinksUrl != null)
          {
            var select = TemplateInterpreter.ExecuteUrl<SelectProperties>(group.DynamicLinksUrl, context);
            group.DynamicLinks = new DataCursor(select.Results, select.ResultsIndex);
          }
        }
        // Placeholders are expanded in place from whichever of the menu and group cursors exist.
        foreach (var group in menu.Groups)
        {
          for (var h = 0; h < group.Links.Count; h++)
          {
            if (group.Links[h] is Present.Menu.Group.DynamicLinksProperties)
            {
              var dynamicLink = (Present.Menu.Group.DynamicLinksProperties)group.Links[h];
              if (menu.DynamicLinks != null)
              {
                h += _AddDynamicLinks(dynamicLink, menu.DynamicLinks, group.Links, h);
              }
              if (group.DynamicLinks != null)
              {
                h += _AddDynamicLinks(dynamicLink, group.DynamicLinks, group.Links, h);
              }
            }
          }
          // Any placeholder still in the list is removed, for example one in a group where neither
          // the menu nor the group has a dynamic source. This way the later loops, which cast each
          // entry to LinkProperties, meet no placeholder.
          group.Links.RemoveAll(link => link is Present.Menu.Group.DynamicLinksProperties);
        }

        // Authorization is checked per URL through the configured access control for the current
        // user.
        if (menu.ShowAuthorizedLinksOnly)
        {
          var accessControl = context.Configuration.AccessControl;
          foreach (var group in menu.Groups)
          {
            // An unauthorized manage URL is cleared rather than removing the group, so the group
            // survives if it still has links.
            if (group.ManageUrl != null && !accessControl.IsAuthorized(context.Configuration, group.ManageUrl, context.User))
            {
              group.ManageUrl = null;
            }
            foreach (Present.Menu.Group.LinkProperties link in group.Links)
            {
              if (link.AlternateLinks != null)
              {
                // Alternate links are filtered separately from their parent link, so a permitted
                // link can lose some or all of its alternates.
                link.AlternateLinks.RemoveAll(alternateLink => !accessControl.IsAuthorized(context.Configuration, alternateLink.Url, context.User));
              }
            }
            group.Links.RemoveAll(link => !accessControl.IsAuthorized(context.Configuration, ((Menu.Group.LinkProperties)link).Url, context.User));
          }
        }
        // Remove empty groups
        menu.Groups.RemoveAll((Present.Menu.GroupProperties group) => group.ManageUrl == null && group.Links.Count == 0);
        // A group counts as empty only when it has neither links nor a manage URL. When every
        // group is empty, nothing at all is written, not even the title.
        if (menu.Groups.Count == 0)
        {
          return menu;
        }

        // Write menu
        if (menu.Title != null)
        {
          htmlWriter.DivBeg("class=menu-title");
          htmlWriter.DivBeg("");
          htmlWriter.Span(menu.Title);
          htmlWriter.DivEnd();
          htmlWriter.DivEnd();
        }
        if (menu.Description != null)
        {
          htmlWriter.DivBeg("class=menu-description");
          htmlWriter.SpanHtml(menu.Description);
          htmlWriter.DivEnd();
        }
        // The table is declared with two cells per menu column, one for content and one for a
        // margin. For Columns = 3, the loop below writes six cells: content, margin, content,
        // margin, content, margin.
        htmlWriter.TableBeg("cols=?; class=menu", menu.Columns * 2);
        for (var j = 1; j <= menu.Columns; j++)
        {
          htmlWriter.TableCellBeg("td.class=menu-column");
          htmlWriter.DivBeg("class=menu-column");
          // Within a column, groups are written in their list order, which follows the template
          // order.
          foreach (var group in menu.Groups)
          {
            if (group.Column == j)
            {
              htmlWriter.DivBeg("class=menu-group tab");
              htmlWriter.DivBeg("class=menu-group-header");
              htmlWriter.Span(group.Description, "class=menu-group-header; title=?", group.Tooltip);
              // The header shows at most one extra link. Manage takes priority over the group's
              // own URL, and that URL appears only when UrlDescription is also set.
              if (group.ManageUrl != null)
              {
                htmlWriter.Span(" ( ", "class=menu-item-alternatelinks");
                htmlWriter.Anchor("Manage", "class=menu-item-alternatelinks; href=?", Root.AppendPath(group.ManageUrl));
                htmlWriter.Span(" )", "class=menu-item-alternatelinks");
              }
              else if (group.Url != null && group.UrlDescription != null)
              {
                htmlWriter.Span(" ( ", "class=menu-item-alternatelinks");
                htmlWriter.Anchor(group.UrlDescription, "class=menu-item-alternatelinks; href=?", Root.AppendPath(group.Url));
                htmlWriter.Span(" )", "class=menu-item-alternatelinks");
              }
              htmlWriter.DivEnd();
              foreach (Present.Menu.Group.LinkProperties link in group.Links)
              {
                htmlWriter.DivBeg("class=menu-item");
                htmlWriter.Anchor(link.Description, "class=menu-item; href=?; title=?; target=?", Root.AppendPath(link.Url), link.Tooltip, link.Target);
                // Alternate links follow the main anchor as " ( A | B )". The first gets the
                // opening parenthesis, each later one a bar, and a single closing parenthesis ends
                // the list.
                if (link.AlternateLinks != null && link.AlternateLinks.Count > 0)
                {
                  var alternateLinkIndex = 0;
                  foreach (var alternateLink in link.AlternateLinks)
                  {
                    htmlWriter.Span(alternateLinkIndex == 0 ? " ( " : " | ", "class=menu-item-alternatelinks");
                    htmlWriter.Anchor(alternateLink.Description, "class=menu-item-alternatelinks; href=?", Root.AppendPath(alternateLink.Url));
                    alternateLinkIndex++;
                  }
                  htmlWriter.Span(" )", "class=menu-item-alternatelinks");
                }
                htmlWriter.DivEnd();
              }
              htmlWriter.DivEnd();
            }
          }
          htmlWriter.DivEnd();
          htmlWriter.TableCellEnd();
          htmlWriter.TableCellBeg("td.class=menu-column-margin");
          htmlWriter.DivBeg("class=menu-column-margin");
          htmlWriter.DivEnd();
          htmlWriter.TableCellEnd();
        }
        // A second pass writes another 2 × Columns cells, holding min-width and margin spacers
        // with one pair per column, which match the content cells above.
        for (var j = 1; j <= menu.Columns; j++)
        {
          htmlWriter.TableCellBeg("td.class=menu-column-min-width");
          htmlWriter.DivBeg("class=menu-column-min-width");
          htmlWriter.DivEnd();
          htmlWriter.TableCellEnd();
          htmlWriter.TableCellBeg("td.class=menu-column-margin");
          htmlWriter.DivBeg("class=menu-column-margin");
          htmlWriter.DivEnd();
          htmlWriter.TableCellEnd();
        }
        htmlWriter.TableEnd();
        return menu;
      }
    }
  }
}

namespace Dralenex.Present.Menu
{
  /// <summary>
  /// One menu group. Column selects the table column that shows it, and ManageUrl or Url with
  /// UrlDescription supply the header link. DynamicLinksUrl names a per-group select whose cursor
  /// the menu interpreter stores in DynamicLinks.
  /// </summary>
  [Template("Present.Menu/Group", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateChildren(typeof(Present.Menu.Group.LinkElementProperties))]
  public class GroupProperties : TemplateProperties
  {
    public List<Present.Menu.Group.LinkElementProperties> Links;
    [RequiredTemplateAttribute]
    public string Description;
    [RequiredTemplateAttribute]
    public int Column;
    [OptionalTemplateAttribute]
    public string ManageUrl;
    [OptionalTemplateAttribute]
    public string UrlDescription;
    [OptionalTemplateAttribute]
    public string Url;
    [OptionalTemplateAttribute]
    public string DynamicLinksUrl;
    [OptionalTemplateAttribute]
    public string HelpLink;
    [OptionalTemplateAttribute]
    public string Tooltip;
    public DataCursor DynamicLinks;
  }
}

namespace Dralenex.Present.Menu.Group
{
  /// <summary>
  /// Common base for a group's children. It lets Links hold both literal links and dynamic-link
  /// placeholders until the menu interpreter expands and removes the placeholders.
  /// </summary>
  public class LinkElementProperties : TemplateProperties
  {
  }

  /// <summary>
  /// A single menu entry. AlternateLinks holds the extra anchors shown in parentheses after it, and
  /// the menu code tolerates it being null.
  /// </summary>
  [Template("Present.Menu.Group/Link", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateChildren(typeof(Present.Menu.Group.Link.AlternateLinkProperties))]
  public class LinkProperties : LinkElementProperties
  {
    public List<Present.Menu.Group.Link.AlternateLinkProperties> AlternateLinks;
    [RequiredTemplateAttribute]
    public string Description;
    [RequiredTemplateAttribute]
    public string Url;
    [OptionalTemplateAttribute]
    public string Tooltip;
    [OptionalTemplateAttribute]
    public string Target;
  }
}
