/*
 * Expands a Pages template into one run of child pages per item. When Url is set, the select's
 * column named by SourceName, or by Identifier without it, fills Items. A value equal to the one
 * just added is skipped, so only adjacent duplicates collapse: A,A,B,A gives A,B,A. Each item runs
 * the children in one scope with Identifier bound to the item and IndexIdentifier to its 1-based
 * number. The children's Pages lists are concatenated in order.
 */
using Dralenex.Select;
using Dralenex.System;
using System;
using System.Collections.Generic;
using System.Web;
using Dralenex.Xml;

namespace Dralenex.Present.MultiPageForm
{
	public partial class PagesProperties
	{
		public sealed class Interpreter : TemplateInterpreter<PagesProperties>
		{
			public override PagesProperties Execute(Template template, PagesProperties pages, ITemplateContext context)
			{
				int pageNum = 1;

				pages.Pages = new List<PageProperties>();

				if (pages.Url != null)
				{
					SelectProperties select = ExecuteUrl<SelectProperties>(pages.Url, context);

					DataCursor cursor = new DataCursor(select.Results, select.ResultsIndex);

					pages.Items = new List<string>();
					while (cursor.MoveNext())
					{
						if (pages.Items.Count != 0)
						{
							if (pages.Items[pages.Items.Count - 1].Equals(
								(string) cursor[(string)((string)pages.SourceName == null ? pages.Identifier : pages.SourceName)]))
							{
								continue;
							}
						}

						pages.Items.Add(
							(string) cursor[(string)((string)pages.SourceName == null ? pages.Identifier : pages.SourceName)]);
					}
				}

				if (pages.AutoIDPrefix)
				{
					pages.IDPrefix = pages.Identifier;
				}

				// The outer prefix is read once before the scope opens, so item 2 gets outer +
				// "Line2." rather than building on item 1's prefix.
				object prefixBase = ((IScriptContext) context)["$IDPrefix"];

				if (pages.Items != null)
				{
					using (TemplateContextScope scope = context.BeginScope())
					{
						IEnumerable<PagesElementProperties> elements;

						foreach (string item in pages.Items)
						{
							if ((string) pages.IndexIdentifier != null)
							{
								scope[(string) pages.IndexIdentifier] = pageNum;
							}

							scope[(string) pages.Identifier] = item;

							if ((string) pages.IDPrefix != null)
							{
								if (pages.IDPrefixReset == true)
								{
									scope["$IDPrefix"] = (string)pages.IDPrefix + pageNum + ".";
								}
								else
								{
									scope["$IDPrefix"] = prefixBase + (string)pages.IDPrefix + pageNum + ".";
								}
							}

							elements = ExecuteChildren<PagesElementProperties>(template, context);
							foreach (PagesElementProperties element in elements)
							{
								pages.Pages.AddRange(element.Pages);
							}

							++pageNum;
						}
					}
				}

				return pages;
			}
		}
	}
}
