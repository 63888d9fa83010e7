/*
 * Renders a shortcuts drop-down whose options come from running a select URL, each row giving a
 * URL (column 0) as value and a description (column 1) as label. The Interpreter runs OptionsUrl,
 * or a default query for Url and Description, through ExecuteUrl and wraps the results in a
 * DataCursor. For YUI 2 it builds the table layout inline; otherwise it passes the cursor to
 * Write. The select is named ShortcutUrl and always starts with an empty option valued with the
 * current resource path and name.
 */
using System;
using System.Collections.Generic;

using Dralenex.System;
using Dralenex.Xml;
using Dralenex.Select;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	/// <summary>
	/// Identifier is fixed in the constructor and barred as a template attribute, so templates
	/// cannot rename the input.
	/// </summary>
	[ProhibitedTemplateAttributes(new[] { "Identifier", "Index" })]
	[Template("Present.Form/Shortcuts")]
	public class ShortcutsProperties : InputProperties
	{
		public ShortcutsProperties()
		{
			Identifier = "Shortcut";
		}

		[OptionalTemplateAttribute]
		public string OptionsUrl;

		[OptionalTemplateAttribute]
		public int? Width;

		public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, DataCursor options)
		{
			// Width falls back to 30 em when unset.
			html.SelectBeg("id=?; class=-shortcuts tab; name=ShortcutUrl; select.$width=?em", id, Width ?? 30);
			html.Option("", "value=?", context.ResourcePathAndName);
			while (options.MoveNext())
				html.Option(options[1].ToString(), "value=?; selected=?", HtmlAttributeValue.Create(options[0]), options[1].ToString().Equals(Value, StringComparison.OrdinalIgnoreCase) ? "selected" : null);
			html.SelectEnd();
		}

		public new sealed class Interpreter : TemplateInterpreter<ShortcutsProperties>
		{
			public override ShortcutsProperties Execute(Template template, ShortcutsProperties shortcuts, ITemplateContext context)
			{
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				// The table layout below is kept only for YUI 2 pages; every other version goes
				// through the shared Write path.
				if (html.YuiVersion != 2)
				{
					SelectProperties options = ExecuteUrl<SelectProperties>(shortcuts.OptionsUrl ?? "/administer/shortcuts/select.html?Select=Url,Description", context);
					shortcuts.Write(context, html, "-shortcuts", new DataCursor(options.Results, options.ResultsIndex), null, false, false);
					return shortcuts;
				}
				FormProperties form = (FormProperties) context["$Form"];
				string id = html.GetNextId();
				shortcuts.WriteMargin(html, "form-input");
				Dictionary<string, object> ShortcutOptionsBuilder = new Dictionary<string, object>();
				ShortcutOptionsBuilder["initialValue"] = "";
				// Besides an always-empty initial value, the client component receives the root
				// URL path.
				ShortcutOptionsBuilder["rootPath"] = Root.URLPath;
				html.TableCellBeg("td.class=form-input; td.component=Dralenex.Present.Form.ShortcutOptions; td.#comment=?", Json.ToJson(ShortcutOptionsBuilder));
				html.TableBeg("class=form-input; cols=2; table.$margin-left=?em", shortcuts.Indent);
				shortcuts.WriteLabel(html, id);
				html.TableCellBeg("td.class=form-control");
				html.DivBeg("class=form-control");
				HtmlAttributeValue value = shortcuts.GetValue(context);
				html.SelectBeg("select.id=?; select.class=select; name=?; select.$width=?em", id, "ShortcutUrl", shortcuts.Width ?? 30);
				html.Option("", "value=?", context.ResourcePathAndName);
				SelectProperties select = ExecuteUrl<SelectProperties>(shortcuts.OptionsUrl ?? "/administer/shortcuts/select.html?Select=Url,Description", context);
				DataCursor results = new DataCursor(select.Results, select.ResultsIndex);
				while (results.MoveNext())
				{
					string label = results[1].ToString();
					bool selected = label.Equals(value.Value, StringComparison.OrdinalIgnoreCase);
					html.Option(label, "value=?; selected=?", HtmlAttributeValue.Create(results[0]), selected ? "selected" : null);
				}
				html.SelectEnd();
				html.DivEnd();
				html.TableCellEnd();
				html.TableEnd();
				html.TableCellEnd();
				return shortcuts;
			}
		}
	}
}
