/*
 * Holds the template settings for one page of a multi-page form, which the nested Interpreter
 * reads. Key and Attributes are not template attributes; the interpreter fills them from child
 * templates. AutoIDPrefix and ShowNext default to true, so a page gets its Identifier as ID prefix
 * and a Next button unless they are turned off.
 */
using System;

using Dralenex.Present.Form;
using Dralenex.System;

namespace Dralenex.Present.MultiPageForm
{
	[Template("Present.MultiPageForm/Page", InterpreterType = typeof(PageProperties.Interpreter))]
	[TemplateChildren(new Type[] { typeof(ElementProperties), typeof(ButtonProperties), typeof(ContextProperties), typeof(Page.KeyProperties), typeof(Page.AttributesProperties) })]
	public partial class PageProperties : PagesElementProperties
	{
		[OptionalTemplateAttribute]
		[TemplateDocumentation("A string that specifies the identifier of the page.")]
		public Identifier Identifier;

		[OptionalTemplateAttribute]
		[TemplateDocumentation("A string that specifies the title of the page.")]
		public string Title;

		[OptionalTemplateAttribute]
		[TemplateDocumentation("A prefix that will be applied to each ID within the page")]
		public Identifier IDPrefix;

		[OptionalTemplateAttribute]
		[TemplateDocumentation("A boolean that indicates if the ID prefix should be set automatically")]
		public bool AutoIDPrefix = true;

		[TemplateDocumentation("A bool that indicates if the parent ID prefix will be reset")]
		[OptionalTemplateAttribute]
		public bool IDPrefixReset;

		// Matched case-insensitively against "Delete", "Update" and "Insert"; null skips all XML
		// writes on the active page.
		[OptionalTemplateAttribute]
		public string Action;

		[OptionalTemplateAttribute]
		public bool ShowNext = true;

		public Page.KeyProperties Key;
		public Page.AttributesProperties Attributes;
	}
}
