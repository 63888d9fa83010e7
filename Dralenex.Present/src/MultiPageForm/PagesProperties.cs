/*
 * Holds the template settings for a repeating group of pages: Items is given directly or filled
 * from the select at Url. The required Identifier names the scope variable for the current item
 * and, without SourceName, the column read. AutoIDPrefix defaults to false here, unlike on a
 * single page.
 */
using System;
using System.Collections.Generic;
using System.Web;

using Dralenex.Select;
using Dralenex.System;
using Dralenex.Xml;

namespace Dralenex.Present.MultiPageForm
{
	[Template("Present.MultiPageForm/Pages", InterpreterType = typeof(PagesProperties.Interpreter))]
	[TemplateChildren(new Type[] { typeof(PagesElementProperties) })]
	public partial class PagesProperties : PagesElementProperties
	{
		[OptionalTemplateAttribute]
		public List<string> Items;

		[OptionalTemplateAttribute]
		public string Url;

		[OptionalTemplateAttribute]
		public Identifier SourceName;

		[RequiredTemplateAttribute]
		public Identifier Identifier;

		[OptionalTemplateAttribute]
		public Identifier IndexIdentifier;

		[OptionalTemplateAttribute]
		[TemplateDocumentation("A prefix that will be applied to each ID within the page")]
		public Identifier IDPrefix;

		[OptionalTemplateAttribute]
		[TemplateDocumentation("A boolean that indicates if the ID prefix should be set automatically")]
		public bool AutoIDPrefix;

		[OptionalTemplateAttribute]
		[TemplateDocumentation("A bool that indicates if the parent ID prefix will be reset")]
		public bool IDPrefixReset;
	}
}
