/*
 * Defines the top-level layout template and the base for elements placed inside it. Before
 * anything is written, the layout interpreter groups its element children by ContentType and
 * publishes that index as $ContentTemplatesIndex. Cells use the index to render the matching
 * templates at their own positions. The interpreter then writes the outer div and runs the row
 * children inside the same scope.
 */
using System.Collections.Generic;
using System.Text;

using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present
{
	// -- PresentElementProperties ---------------------------------------------
	public class PresentElementProperties : TemplateProperties
	{
		/// <summary>
		/// The layout indexes this element under this key; a cell with the same ContentType renders
		/// it.
		/// </summary>
		[OptionalTemplateAttribute] public string ContentType;
	}

	// -- LayoutProperties -----------------------------------------------------
	[
		Template("Present/Layout"),
		TemplateChildrenAttribute
		(
			typeof(Layout.IIteratedRowProperties),
			typeof(PresentElementProperties)
		)
	]
	public class LayoutProperties : PresentElementProperties
	{
		[OptionalTemplateAttribute] public string Width;
		/// <summary>
		/// Center adds automatic left and right margins to the outer div.
		/// </summary>
		[OptionalTemplateAttribute] public bool Center;

		// ---------------------------------------------------------------------
		public class Interpreter : TemplateInterpreter<LayoutProperties>
		{
			// -----------------------------------------------------------------
			public override LayoutProperties Execute
			(
				Template template,
				LayoutProperties layout,
				ITemplateContext context
			)
			{
				_ = (HttpHtmlWriter)context["$HttpHtmlWriter"];
				HtmlWriter htmlWriter = (HtmlWriter)context["$HtmlWriter"];

				// Group templates from our children by type of content
				Dictionary<string, List<Template>> contentTemplatesByContentType = new Dictionary<string, List<Template>>();
				QueryTemplateInterpreter.QueryTemplateProperties queryTemplateProperties;
				// Element children are run through QueryTemplateInterpreter, which yields each
				// child's properties and template for grouping.
				foreach (QueryTemplateInterpreter.QueryTemplateProperties properties in ExecuteChildren
				(
					typeof(PresentElementProperties),
					template,
					context,
					new QueryTemplateInterpreter()
				))
				{
					queryTemplateProperties = properties;
					PresentElementProperties elementProp = (PresentElementProperties)queryTemplateProperties.Properties;
					List<Template> contentTemplates;
					// A child without a ContentType cannot be looked up by cells, so it is not
					// grouped.
					if (elementProp.ContentType == null)
						continue;
					// Templates that share a content type collect into one list in child order;
					// two children with ContentType Menu give Menu mapped to both.
					if (contentTemplatesByContentType.ContainsKey(elementProp.ContentType))
						contentTemplates = contentTemplatesByContentType[elementProp.ContentType];
					else
					{
						contentTemplates = new List<Template>();
						contentTemplatesByContentType.Add(elementProp.ContentType, contentTemplates);
					};
					contentTemplates.Add(queryTemplateProperties.Template);
				};

				using (TemplateContextScope scope = context.BeginScope())
				{
					// Cells find the index under this key, so the rows run inside this scope.
					scope["$ContentTemplatesIndex"] = contentTemplatesByContentType;

					StringBuilder attrList = new StringBuilder();
					// Example: Width 800px with Center gives class=present-layout;
					// div.$width=800px; div.$margin-left=auto; div.$margin-right=auto.
					attrList.Append("class=present-layout");
					if (layout.Width != null)
					{
						if (attrList.Length > 0)
							attrList.Append("; ");
						attrList.Append("div.$width=");
						attrList.Append(layout.Width);
					};
					if (layout.Center)
					{
						if (attrList.Length > 0)
							attrList.Append("; ");
							attrList.Append("div.$margin-left=auto; div.$margin-right=auto");
					};
					htmlWriter.DivBeg(attrList.ToString());
					ExecuteChildren(typeof(Layout.IIteratedRowProperties), template, context);
					htmlWriter.DivEnd();
				};

				return layout;
			}
		}
	}
}
