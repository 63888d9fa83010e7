/*
 * Defines the Group and DataSet templates of a table. The group interpreter first runs its column,
 * header, detail and footer child templates and defaults Label to Name. Where the matching Auto
 * flag is set and no child supplied the part, it then builds the page title, header, footer and
 * two fixed detail columns from generated script text. Next it pushes the group Link down to parts
 * that lack one. Last, it inserts a DataSetSort column before a grouping column named DataSet. The
 * data set interpreter registers itself in DataSets and runs its column children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dralenex.Compose.RS.Report;
using Dralenex.System;

namespace Dralenex.Compose.RS.Report
{
	[Template("Compose.Table/Group")]
	[TemplateChildren(typeof(Group.ColumnProperties), typeof(Group.HeaderProperties), typeof(Group.DetailProperties), typeof(Group.FooterProperties))]
	public class GroupProperties : GroupElementProperties
	{
		[RequiredTemplateAttribute]
		public string Name;
		[OptionalTemplateAttribute]
		public bool? Group;
		[OptionalTemplateAttribute]
		public bool? PageBreak;
		[OptionalTemplateAttribute]
		public ScriptClosure PageTitle;
		[OptionalTemplateAttribute]
		public int? Order;
		[OptionalTemplateAttribute]
		public string Label;
		[OptionalTemplateAttribute]
		public ScriptClosure Link;
		[OptionalTemplateAttribute]
		public bool AutoHeader;
		[OptionalTemplateAttribute]
		public bool AutoDetail;
		[OptionalTemplateAttribute]
		public bool AutoFooter;
		[OptionalTemplateAttribute]
		public bool AutoPageTitle;

		public List<Group.ColumnProperties> Columns;
		public Group.HeaderProperties Header;
		public Group.DetailProperties Detail;
		public Group.FooterProperties Footer;

		public ReportGroupCursor Cursor;

		sealed public class Interpreter : TemplateInterpreter<GroupProperties>
		{
			public override GroupProperties Execute(Template template, GroupProperties group, ITemplateContext context)
			{
				// Seeds the inherited Groups list with this group alone.
				group.Groups = new List<GroupProperties> { group };

				// Copied into a List because the loop at the end of Execute inserts into it.
				group.Columns = new List<Group.ColumnProperties>(ExecuteChildren<Group.ColumnProperties>(template, context));
				group.Header = ExecuteChild<Group.HeaderProperties>(template, context);
				group.Detail = ExecuteChild<Group.DetailProperties>(template, context);
				group.Footer = ExecuteChild<Group.FooterProperties>(template, context);

				// Label is filled before any generated script text, because every Auto part embeds
				// it.
				if (group.Label == null)
					group.Label = group.Name;

				List<string> groupColumnNames = new List<string>();

				foreach (Group.ColumnProperties column in group.Columns)
					groupColumnNames.Add(column.Name);

				// The generated text shows the label and the group value, or '(None)' when the
				// value is null.
				if (group.PageTitle == null && group.AutoPageTitle)
					group.PageTitle = new ScriptClosure("{'" + group.Label + " ', " + group.Name + " when " + group.Name + " != null, '(None)' when " + group.Name + " = null}", context);

				// The header also calls Select.<Name>Title with every group column name as an
				// argument; for a group Region with columns Region and Country this is
				// Select.RegionTitle(Region, Country).
				if (group.Header == null && group.AutoHeader)
					group.Header = new Group.HeaderProperties
					{
						Text = new ScriptClosure("{'" + group.Label + " ', {" + group.Name + ", ' - ', Select." + group.Name + "Title(" + string.Join(", ", groupColumnNames.ToArray()) + ")} when " + group.Name + " != null, '(None)' when " + group.Name + " = null}", context)
					};
				
				if (group.Footer == null && group.AutoFooter)
					group.Footer = new Group.FooterProperties
					{
						Text = new ScriptClosure("{'Total " + group.Label + " ', " + group.Name + " when " + group.Name + " != null, '(None)' when " + group.Name + " = null}", context)
					};

				// Adds a fixed code column named <Name>$GroupCode with Order -2 and width 8, then
				// a fixed title column named <Name>$GroupTitle with Order -1 and width 25. The
				// title column uses the same Select.<Name>Title call as the header.
				if (group.Detail == null && group.AutoDetail)
				{
					group.Detail = new Group.DetailProperties();
					group.Detail.Columns = new List<Group.Detail.ColumnProperties>();

					Group.Detail.ColumnProperties column;

					column = new Group.Detail.ColumnProperties();
					column.Name = group.Name + "$GroupCode";
					column.Fixed = true;
					column.Order = -2;
					column.Title = new Column.TitleProperties { Text = group.Label, Alignment = "center" };
					column.Value = new ScriptClosure("{" + group.Name + " when " + group.Name + " != null, '(None)' when " + group.Name + " = null}", context);
					column.Width = 8;
					group.Detail.Columns.Add(column);

					column = new Group.Detail.ColumnProperties();
					column.Name = group.Name + "$GroupTitle";
					column.Fixed = true;
					column.Order = -1;
					column.Title = new Column.TitleProperties { Text = "Title" };
					column.Value = new ScriptClosure("{Select." + group.Name + "Title(" + string.Join(", ", groupColumnNames.ToArray()) + ") when " + group.Name + " != null, '(None)' when " + group.Name + " = null}", context);
					column.Width = 25;
					group.Detail.Columns.Add(column);
				}

				// Runs after the Auto steps so generated header, footer and detail columns also
				// get the link; parts that set their own Link keep it.
				if (group.Link != null)
				{
					if (group.Header != null && group.Header.Link == null)
						group.Header.Link = group.Link;

					if (group.Footer != null && group.Footer.Link == null)
						group.Footer.Link = group.Link;

					if (group.Detail != null)
						foreach (Group.Detail.ColumnProperties column in group.Detail.Columns)
							if (column.Link == null)
								column.Link = group.Link;
				}

				// Inserts DataSetSort just before the first column named exactly DataSet. The
				// break is required: after the insert, DataSet moves to i + 1, so without it the
				// loop would find DataSet again and insert without end.
				for (int i = 0; i < group.Columns.Count; i++)
					if (group.Columns[i].Name == "DataSet")
					{
						group.Columns.Insert(i, new Group.ColumnProperties { Name = "DataSetSort" });
						break;
					}

				return group;
			}
		}
	}

	[Template("Compose.Table/DataSet")]
	[TemplateChildren(typeof(DataSet.ColumnProperties))]
	public class DataSetProperties : DataSetElementProperties
	{
		[OptionalTemplateAttribute]
		public ScriptClosure Url;
		[OptionalTemplateAttribute]
		public string Type;
		[OptionalTemplateAttribute]
		public int SortOrder;
		[OptionalTemplateAttribute]
		public bool CombineTotalAsNegative;
		[OptionalTemplateAttribute]
		public bool ExcludeFromTotal;

		public IEnumerable<DataSet.ColumnProperties> Columns;
		public string Id;

		/// <summary>
		/// Writes Id before the base class attributes.
		/// </summary>
		public override void WriteTraceAttributes(XmlTextWriter xml)
		{
			Id.WriteTrace(xml, "Id");
			base.WriteTraceAttributes(xml);
		}

		sealed public class Interpreter : TemplateInterpreter<DataSetProperties>
		{
			public override DataSetProperties Execute(Template template, DataSetProperties dataSet, ITemplateContext context)
			{
				// Seeds the inherited DataSets list with this data set alone.
				dataSet.DataSets = new List<DataSetProperties> { dataSet };
				dataSet.Columns = ExecuteChildren<DataSet.ColumnProperties>(template, context);
				return dataSet;
			}
		}
	}
}
