/*
 * Holds the template settings of one report group: its name, title, paging, order, indent and
 * repeat flags, the group-by columns, and the header, footer and detail sections. The interpreter
 * fills these children and sets Groups to a list containing only this group. That lets
 * ReportProperties gather groups from any GroupElementProperties in the same way.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using Dralenex;
using Dralenex.Compose.Report.Group;
using Dralenex.System;

namespace Dralenex.Compose.Report
{
    [Template("Compose.Document.Report/Group")]
    [TemplateChildren(new Type[] { typeof(Compose.Report.Group.ColumnProperties), typeof(HeaderProperties), typeof(FooterProperties), typeof(DetailProperties) })]
    public class GroupProperties : GroupElementProperties
    {
        [RequiredTemplateAttribute]
        public string Name;
        [OptionalTemplateAttribute]
        public string Title;
        [OptionalTemplateAttribute]
        public bool PageBreak;
        [OptionalTemplateAttribute]
        public ScriptClosure PageTitle;
        [OptionalTemplateAttribute]
        public int Order;
        [OptionalTemplateAttribute]
        public bool? Indent;
        [OptionalTemplateAttribute]
        public bool? Repeat;

        public List<Compose.Report.Group.ColumnProperties> Columns;
        public HeaderProperties Header;
        public FooterProperties Footer;
        public DetailProperties Detail;

        public sealed class Interpreter : TemplateInterpreter<GroupProperties>
        {
            public override GroupProperties Execute(Template template, GroupProperties group, ITemplateContext context)
            {
                // Group-by columns keep their template order, and each one carries a name and an
                // optional descending flag.
                group.Columns = new List<Compose.Report.Group.ColumnProperties>(ExecuteChildren<Compose.Report.Group.ColumnProperties>(template, context));
                group.Header = ExecuteChild<HeaderProperties>(template, context);
                group.Footer = ExecuteChild<FooterProperties>(template, context);
                group.Detail = ExecuteChild<DetailProperties>(template, context);
                // The self-reference gives a single group the same Groups shape as other group
                // elements.
                group.Groups = new List<GroupProperties>(new GroupProperties[] { group });

                return group;
            }
        }
    }
}
