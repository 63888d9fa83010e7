/*
 * Holds the shared settings of a layout cell, the base of the row and column templates, and turns
 * them into HTML. Fields tagged with Style are gathered by reflection into a semicolon-separated
 * list, which the row and column interpreters pass to the writer for the cell's div.
 * ExecuteContent renders one of three kinds of content: templates that a layout indexed by content
 * type and published in the context, plain text, or an image. Initialize rewrites BackgroundImage
 * into a CSS url form, and AttributeList emits whatever that field holds when it is called.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text;

using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Layout
{
	// -- CellProperties -------------------------------------------------------
	public class CellProperties : TemplateProperties
	{
		[OptionalTemplateAttribute] public string Class;

		// Text ----------------------------------------------------------------
		[OptionalTemplateAttribute] public string TextContent;
		/// <summary>
		/// Text fields carry no Style tag, so AttributeList skips them; ExecuteContent puts them on
		/// the span it writes instead.
		/// </summary>
		[OptionalTemplateAttribute] public string TextFont;
		[OptionalTemplateAttribute] public string TextAlign;
		[OptionalTemplateAttribute] public string TextColor;
		[OptionalTemplateAttribute] public string TextSize;
		/// <summary>
		/// The bool flags default to false and give bold, italic or underline only when true; a
		/// false flag passes null for its placeholder.
		/// </summary>
		[OptionalTemplateAttribute] public bool TextBold;
		[OptionalTemplateAttribute] public bool TextItalic;
		[OptionalTemplateAttribute] public string TextLineHeight;
		[OptionalTemplateAttribute] public string TextLetterSpacing;
		[OptionalTemplateAttribute] public bool TextUnderline;

		// Image ---------------------------------------------------------------
		[OptionalTemplateAttribute] public string ImageContent;
		[OptionalTemplateAttribute] public string ImageHeight;
		[OptionalTemplateAttribute] public string ImageWidth;

		// Content -------------------------------------------------------------
		[OptionalTemplateAttribute] public string ContentType;
		/// <summary>
		/// The row interpreter reads ContentAlign: the value Right, in any letter case, floats the
		/// row's column table right.
		/// </summary>
		[OptionalTemplateAttribute] public string ContentAlign;

		// Style ---------------------------------------------------------------
		[OptionalTemplateAttribute, Style("background-color")] public string BackgroundColor;
		/// <summary>
		/// Initialize rewrites this field into url('...') form around the path Root.AppendPath
		/// returns.
		/// </summary>
		[OptionalTemplateAttribute, Style("background-image")] public string BackgroundImage;

		/// <summary>
		/// Each Style name is the CSS property that AttributeList emits for its field as
		/// div.$name=value, whenever the field is not null.
		/// </summary>
		[OptionalTemplateAttribute, Style("border-top-color")] public string BorderTopColor;
		[OptionalTemplateAttribute, Style("border-top-style")] public string BorderTopStyle;
		[OptionalTemplateAttribute, Style("border-top-width")] public string BorderTopWidth;

		[OptionalTemplateAttribute, Style("border-bottom-color")] public string BorderBottomColor;
		[OptionalTemplateAttribute, Style("border-bottom-style")] public string BorderBottomStyle;
		[OptionalTemplateAttribute, Style("border-bottom-width")] public string BorderBottomWidth;

		[OptionalTemplateAttribute, Style("border-left-color")] public string BorderLeftColor;
		[OptionalTemplateAttribute, Style("border-left-style")] public string BorderLeftStyle;
		[OptionalTemplateAttribute, Style("border-left-width")] public string BorderLeftWidth;

		[OptionalTemplateAttribute, Style("border-right-color")] public string BorderRightColor;
		[OptionalTemplateAttribute, Style("border-right-style")] public string BorderRightStyle;
		[OptionalTemplateAttribute, Style("border-right-width")] public string BorderRightWidth;

		[OptionalTemplateAttribute, Style("border-color")] public string BorderColor;
		[OptionalTemplateAttribute, Style("border-style")] public string BorderStyle;
		[OptionalTemplateAttribute, Style("border-width")] public string BorderWidth;

		[OptionalTemplateAttribute, Style("padding-top")] public string PaddingTop;
		[OptionalTemplateAttribute, Style("padding-bottom")] public string PaddingBottom;
		[OptionalTemplateAttribute, Style("padding-left")] public string PaddingLeft;
		[OptionalTemplateAttribute, Style("padding-right")] public string PaddingRight;

		// Hyperlink   --------------------------------------------------------
		[OptionalTemplateAttribute] public string HRef;

		// ---------------------------------------------------------------------
		public string AttributeList() { return AttributeList(new string[]{}); }

		// ---------------------------------------------------------------------
		public string AttributeList(string[] attributeNames, params object[] attributeValues)
		{
			// Builds the entries in two parts, joined by "; ". First come the caller's extra
			// names, paired by index with attributeValues, with null values skipped; then comes
			// each non-null field that has a Style tag. For a column whose only set style field is
			// Width 200px, with a row height of 40px, the result is div.$height=40px;
			// div.$width=200px. attributeValues must have at least as many items as
			// attributeNames.
			StringBuilder attrList = new StringBuilder();
			int i = 0;
			while (i < attributeNames.Length)
			{
				if (attributeValues[i] != null)
				{
					if (attrList.Length > 0)
						attrList.Append("; ");
					attrList.Append("div.$");
					attrList.Append(attributeNames[i]);
					attrList.Append("=");
					attrList.Append(attributeValues[i].ToString());
				};
				i++;
			};
			// GetType returns the runtime type, so style fields declared in RowProperties and
			// ColumnProperties are included; bool fields are never null but carry no Style tag.
			foreach (FieldInfo field in this.GetType().GetFields())
			{
				if (field.GetValue(this) != null)
				{
					StyleAttribute styleAttribute = (StyleAttribute)Attribute.GetCustomAttribute(field, typeof(StyleAttribute));
					if (styleAttribute != null)
					{
						if (attrList.Length > 0)
							attrList.Append("; ");
						attrList.Append("div.$");
						attrList.Append(styleAttribute.Name);
						attrList.Append("=");
						attrList.Append(field.GetValue(this).ToString());
					};
				};
			};
			return attrList.ToString();
		}

		// ---------------------------------------------------------------------
		public void ExecuteContent(Template template, ITemplateContext context)
		{
			Dictionary<string, List<Template>> contentTemplatesByContentType = (Dictionary<string, List<Template>>)context["$ContentTemplatesIndex"];
			var htmlWriter = (HtmlWriter)context["$HtmlWriter"];
			// Only one kind of content is rendered, in priority order ContentType, then
			// TextContent, then ImageContent, matching HasContent.
			if (ContentType != null)
				// By-Content-Type content
			{
				// A content type missing from the index renders nothing; otherwise each of its
				// templates runs in the order the layout registered them.
				if (contentTemplatesByContentType.ContainsKey(ContentType))
					foreach (Template contentTemplate in contentTemplatesByContentType[ContentType])
					{
						// The cell's template is pushed while each content template runs, so code
						// that reads context.Stack sees this cell; the finally keeps the stack
						// balanced if a content template throws.
						context.Stack.Push(template);
						try
						{
							contentTemplate.Interpreter.Execute(contentTemplate, context);
						}
						finally
						{
							context.Stack.Pop();
						};
					};
			}
			else
			if (TextContent != null)
				// Text content
			{
				htmlWriter.DivBeg
				(
					"div.$text-align=?",
					TextAlign
				);
					if (HRef != null)
						htmlWriter.AnchorBeg
						(
							"href=?",
							HRef
						);
						// The nine ? placeholders line up in order with the nine values after the
						// format string; the class -href is passed only when the text is linked.
						htmlWriter.Span
						(
							TextContent,
							"class=?; span.$font-family=?; span.$font-size=?; span.$color=?; span.$font-weight=?; span.$font-style=?; span.$text-decoration=?; span.$line-height=?; span.$letter-spacing=?",
							HRef != null ? "-href" : null,
							TextFont,
							TextSize,
							TextColor,
							TextBold ? "bold" : null,
							TextItalic ? "italic" : null,
							TextUnderline ? "underline" : null,
							TextLineHeight,
							TextLetterSpacing
						);
						// The anchor is closed under the same HRef test that opened it, so the
						// tags stay paired.
						if (HRef != null)
							htmlWriter.AnchorEnd();
				htmlWriter.DivEnd();
			}
			else
			if (ImageContent != null)
				// Image content
			{
				// Images get no wrapping div, unlike text; the anchor opens and closes under the
				// same HRef test.
				if (HRef != null)
					htmlWriter.AnchorBeg
					(
						"href=?",
						HRef
					);
					htmlWriter.Image
					(
						"src=?; height=?; width=?",
						ImageContent,
						ImageHeight,
						ImageWidth
					);
					if (this.HRef != null)
						htmlWriter.AnchorEnd();
			};
		}

		// ---------------------------------------------------------------------
		public bool HasContent
		{
			// True exactly when ExecuteContent would take one of its branches; rows and columns
			// use it to choose between own content and child templates.
			get { return ContentType != null || TextContent != null || ImageContent != null; }
		}

		public override void Initialize(Template template, ITemplateContext context)
		{
			// Base initialization runs first; then a set BackgroundImage becomes url('…') around
			// the result of Root.AppendPath, the form CSS background-image takes.
			base.Initialize(template, context);
			if (this.BackgroundImage != null)
				this.BackgroundImage = "url('" + Root.AppendPath(this.BackgroundImage) + "')";
		}
	}
}
