/*
 * Renders option-based form inputs from a DataCursor of rows: a drop-down, a list or button group,
 * radio buttons and checkboxes. In every row, column 0 is the option value and GetOptionLabel
 * supplies the label. Each class overrides WriteInput for the inherited Write path. Each class
 * also nests an Interpreter that builds a table layout inline for YUI 2 pages and otherwise calls
 * Write with its CSS class. In the YUI 2 layouts an option is selected when it matches GetValue
 * ignoring case, while WriteInput relies on IsOptionSelected. The List and CheckBox classes turn a
 * comma-delimited Value into Values during Initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	/// <summary>
	/// Single-choice select whose width is given in em; when Nullable is set, a blank first option
	/// labelled by NullLabel is added.
	/// </summary>
	[Template("Present.Form/Options.DropDownList")]
	[TemplateChildren(typeof(HelpProperties), typeof(OptionElementProperties))]
	public class DropDownListOptionsProperties : OptionsInputProperties
	{
		[OptionalTemplateAttribute]
		public int? Width;

		[OptionalTemplateAttribute]
		public bool Nullable = false;

		[OptionalTemplateAttribute]
		public string NullLabel = null;

		public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, DataCursor options)
		{
			// The select is named by Identifier, so the submitted field carries that name, while
			// the element id comes from the caller.
			html.SelectBeg("id=?; class=-dropdownlist tab; name=?; select.$width=?em", id, Identifier, Width);

			// The null option always comes first with an empty value attribute; a null NullLabel
			// gives it an empty label.
			if (Nullable)
				html.Option(NullLabel ?? "", "value=");

			// Each row becomes one option valued by column 0, in cursor order, with the selected
			// attribute left null for unselected rows.
			while (options.MoveNext())
				html.Option(GetOptionLabel(options), "value=?; selected=?", HtmlAttributeValue.Create(options[0]), IsOptionSelected(options) ? "selected" : null);

			html.SelectEnd();
		}

		public new sealed class Interpreter : TemplateInterpreter<DropDownListOptionsProperties>
		{
			public override DropDownListOptionsProperties Execute(Template template, DropDownListOptionsProperties dropDownListOptions, ITemplateContext context)
			{
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				// The help child is run before the version check, but only the YUI 2 branch writes
				// it, passing its Value to WriteHelp when one exists.
				HelpProperties help = ExecuteChild<HelpProperties>(template, context);
				if (html.YuiVersion == 2)
				{
					FormProperties form = (FormProperties) context["$Form"];
					string id = html.GetNextId();
					dropDownListOptions.WriteMargin(html, "form-input");
					Dictionary<string, object> DropDownListOptionsBuilder = new Dictionary<string, object>();
					// The initial value goes to the client component as JSON in the cell's comment
					// attribute; a null InitialValue becomes an empty string, so the key is always
					// present.
					DropDownListOptionsBuilder["initialValue"] = dropDownListOptions.InitialValue ?? "";
					html.TableCellBeg("td.class=form-input; td.component=Dralenex.Present.Form.DropDownListOptions; td.#comment=?", Json.ToJson(DropDownListOptionsBuilder));
					html.TableBeg("class=form-input; cols=2; table.$margin-left=?em", dropDownListOptions.Indent);
					dropDownListOptions.WriteLabel(html, id);
					html.TableCellBeg("td.class=form-control");
					html.DivBeg("class=form-control");
					HtmlAttributeValue value = dropDownListOptions.GetValue(context);
					html.SelectBeg("select.id=?; select.class=select; name=?; select.$width=?em", id, dropDownListOptions.Identifier, dropDownListOptions.Width);
					if (dropDownListOptions.Nullable)
						html.Option(dropDownListOptions.NullLabel ?? "", "value=");
					DataCursor list = dropDownListOptions.GetOptions(this, context);
					while (list.MoveNext())
					{
						HtmlAttributeValue optionValue = HtmlAttributeValue.Create(list[0]);
						// Matching ignores case, so an option valued "Red" is marked selected when
						// the current value is "red".
						bool selected = optionValue.Value.Equals(value.Value, StringComparison.OrdinalIgnoreCase);
						html.Option(dropDownListOptions.GetOptionLabel(list), "value=?; selected=?", optionValue, selected ? "selected" : null);
					}
					html.SelectEnd();
					html.DivEnd();
					html.TableCellEnd();
					if (help != null)
						dropDownListOptions.WriteHelp(html, help.Value, false);
					html.TableEnd();
					html.TableCellEnd();
				}
				else
				{
					DataCursor list = dropDownListOptions.GetOptions(this, template, context);
					dropDownListOptions.Write(context, html, "-dropdownlist", list, null, false, false);
				}
				return dropDownListOptions;
			}
		}
	}

	/// <summary>
	/// Multi-row list shown as a select of Size visible rows (8 by default), or as label-wrapped
	/// radio or checkbox inputs when Style is "Buttons".
	/// </summary>
	[Template("Present.Form/Options.List")]
	[TemplateChildren(typeof(BuilderProperties))]
	public class ListOptionsProperties : OptionsInputProperties
	{
		/// <summary>
		/// Multiple selection forces Scalar off before the base initialization defaults it on, so the
		/// value is read as its comma-delimited text and then split below.
		/// </summary>
		public override void Initialize(Template template, ITemplateContext context)
		{
			if (Multiple)
				Scalar = false;

			base.Initialize(template, context);

			// Example: a Value of "a,b" gives Values {"a","b"}; unlike the checkbox template, the
			// entries are not trimmed.
			if (Multiple && Value != null)
				Values = Value.Split(',');
		}

		[OptionalTemplateAttribute]
		public int Size = 8;

		[OptionalTemplateAttribute]
		public bool Multiple = false;

		/// <summary>
		/// Style is matched ignoring case; any value other than Select or Buttons makes WriteInput
		/// write nothing.
		/// </summary>
		[OptionalTemplateAttribute]
		public string Style = "Select";

		[OptionalTemplateAttribute]
		public int? Width = null;

		public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, DataCursor options)
		{
			if (Style.Equals("Select", StringComparison.OrdinalIgnoreCase))
			{
				// Multiple drives both the select's multiple attribute here and the choice of
				// checkbox or radio inputs in the Buttons style.
				html.SelectBeg("id=?; class=-list tab; name=?; select.$width=?em; size=?; multiple=?", id, Identifier, Width, Size, Multiple ? "multiple" : null);
				while (options.MoveNext())
					html.Option(GetOptionLabel(options), "value=?; selected=?", HtmlAttributeValue.Create(options[0]), IsOptionSelected(options) ? "selected" : null);
				html.SelectEnd();
			}
			else if (Style.Equals("Buttons", StringComparison.OrdinalIgnoreCase))
			{
				html.DivBeg("class=-options");

				while (options.MoveNext())
				{
					bool isOptionSelected = IsOptionSelected(options);
					html.Write("<label>");
					// All inputs share Identifier as their name, so the checked boxes, or the one
					// chosen radio, submit under a single field.
					html.Input("name=?; type=?; class=-option; value=?; checked=?", Identifier, Multiple ? "checkbox" : "radio", HtmlAttributeValue.Create(options[0]), isOptionSelected ? "checked" : null);
					// Each option div takes a fresh id from the writer, so ids stay distinct
					// across rows.
					html.DivBeg("id=?; class=-option; div.$width=?em", html.GetNextId(), Width);
					// A tick marks multi-select checkboxes and a dot marks single-select radios.
					html.Span(Multiple ? "✔" : "•", "class=-selection");
					html.Span(GetOptionLabel(options), "");
					html.DivEnd();
					html.Write("</label>");
				}

				html.DivEnd();
			}
		}

		public new sealed class Interpreter : TemplateInterpreter<ListOptionsProperties>
		{
			public override ListOptionsProperties Execute(Template template, ListOptionsProperties listOptions, ITemplateContext context)
			{
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				if (html.YuiVersion == 2)
				{
					FormProperties form = (FormProperties) context["$Form"];
					// Whether a builder child exists decides two things: the table width (three
					// columns with the builder button, two without) and whether a populated select
					// is written.
					BuilderProperties builder = ExecuteChild<BuilderProperties>(template, context, DataTemplateInterpreter);
					string id = html.GetNextId();
					listOptions.WriteMargin(html, "form-input");
					Dictionary<string, object> ListOptionsBuilder = new Dictionary<string, object>();
					ListOptionsBuilder["initialValue"] = listOptions.InitialValue ?? "";
					html.TableCellBeg("td.class=form-input; td.component=Dralenex.Present.Form.ListOptions; td.#comment=?", Json.ToJson(ListOptionsBuilder));
					html.TableBeg("class=form-input; cols=?; table.$margin-left=?em", builder == null ? 2 : 3, listOptions.Indent);
					listOptions.WriteLabel(html, id);
					html.TableCellBeg("td.class=form-control");
					html.DivBeg("class=form-control");
					HtmlAttributeValue value = listOptions.GetValue(context);
					if (builder == null || !builder.Required)
					{
						// With Multiple, the value is split on commas and sorted
						// case-insensitively so each option can be binary-searched; e.g. "b,A"
						// sorts to {"A","b"} and option "a" is found. A single selection uses an
						// empty array and compares directly.
						string[] selectedValues = value.Value != null && listOptions.Multiple ? value.Value.Split(',') : new string[0];
						Array.Sort(selectedValues, StringComparer.OrdinalIgnoreCase);
						html.SelectBeg("select.id=?; select.class=select; name=?; size=?; multiple=?; select.$width=?em", id, listOptions.Identifier, listOptions.Size, listOptions.Multiple ? "multiple" : null, listOptions.Width);
						DataCursor list = listOptions.GetOptions(this, context);
						while (list.MoveNext())
						{
							HtmlAttributeValue optionValue = HtmlAttributeValue.Create(list[0]);
							bool selected = listOptions.Multiple ? Array.BinarySearch(selectedValues, optionValue.Value, StringComparer.OrdinalIgnoreCase) >= 0 : optionValue.Value.Equals(value.Value, StringComparison.OrdinalIgnoreCase);
							html.Option(listOptions.GetOptionLabel(list), "value=?; selected=?", optionValue, selected ? "selected" : null);
						}
						html.SelectEnd();
					}
					else
					{
						// A required builder gets an empty select plus a hidden input that carries
						// the current value under Identifier, so the value is still posted.
						html.SelectBeg("select.id=?; select.class=select; size=?; select.$width=?em", id, listOptions.Size, listOptions.Width);
						html.SelectEnd();
						html.Input("name=?; type=hidden; value=?", listOptions.Identifier, value);
					}
					html.DivEnd();
					html.TableCellEnd();
					if (builder != null)
					{
						// The builder button cell sits after the control cell and has tabindex -1,
						// which keeps it out of keyboard tab order.
						html.TableCellBeg("td.class=form-open-builder-button; td.component=Dralenex.Present.Form.OpenBuilderButton");
						html.DivBeg("class=form-open-builder-button");
						html.Input("value=...; type=button; class=form-open-builder-button; tabindex=-1");
						html.DivEnd();
						html.TableCellEnd();
						// After the button cell the builder child is executed again, this time
						// without the data interpreter.
						builder = ExecuteChild<BuilderProperties>(template, context);
					}
					html.TableEnd();
					html.TableCellEnd();
				}
				else
					listOptions.Write(context, html, "-list", listOptions.GetOptions(this, context), null, false, true);
				return listOptions;
			}
		}
	}

	/// <summary>
	/// Radio group where each option is its own input and label, stacked when OptionsOrientation is
	/// "Vertical".
	/// </summary>
	[Template("Present.Form/Options.RadioButton")]
	public class RadioButtonOptionsProperties : OptionsInputProperties
	{
		public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, DataCursor options)
		{
			html.DivBeg("class=-radiobutton");
			while (options.MoveNext())
			{
				// Vertical orientation, matched ignoring case, sets display:block on each option
				// div so options stack; otherwise no display value is passed.
				html.DivBeg("class=-option; div.$display=?", OptionsOrientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase) ? "block" : null);
				// Each radio id is the base id plus the row number, e.g. "x_0", "x_1", and the
				// label's for attribute repeats that string to bind to it.
				html.Input("id=?; name=?; type=radio; class=-radiobutton tab; value=?; checked=?", id + "_" + options.RowNumber, Identifier, HtmlAttributeValue.Create(options[0]), IsOptionSelected(options) ? "checked" : null);
				html.Label(GetOptionLabel(options), "for=?", id + "_" + options.RowNumber);
				html.DivEnd();
			}
			html.DivEnd();
		}

		public new sealed class Interpreter : TemplateInterpreter<RadioButtonOptionsProperties>
		{
			public override RadioButtonOptionsProperties Execute(Template template, RadioButtonOptionsProperties radioButtonOptions, ITemplateContext context)
			{
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				if (html.YuiVersion == 2)
				{
					FormProperties form = (FormProperties) context["$Form"];
					string id = html.GetNextId();
					radioButtonOptions.WriteMargin(html, "form-input");
					Dictionary<string, object> RadioButtonOptionsBuilder = new Dictionary<string, object>();
					RadioButtonOptionsBuilder["initialValue"] = radioButtonOptions.InitialValue ?? "";
					html.TableCellBeg("td.class=form-input; td.component=Dralenex.Present.Form.RadioButtonOptions; td.#comment=?", Json.ToJson(RadioButtonOptionsBuilder));
					html.TableBeg("class=form-input; cols=2; table.$margin-left=?em", radioButtonOptions.Indent);
					radioButtonOptions.WriteLabel(html, id);
					html.TableCellBeg("td.class=form-control");
					html.DivBeg("class=form-control");
					HtmlAttributeValue value = radioButtonOptions.GetValue(context);
					DataCursor list = radioButtonOptions.GetOptions(this, context);
					// The inner table has two columns per option when horizontal or two in total
					// when vertical; e.g. three horizontal options give cols=6.
					html.TableBeg("cols=?", 2 * (radioButtonOptions.OptionsOrientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase) ? 1 : list.RowCount));
					while (list.MoveNext())
					{
						// The first radio keeps the id already used by the main label, and each
						// later row takes a new id from the writer.
						if (list.RowNumber > 0)
							id = html.GetNextId();
						HtmlAttributeValue optionValue = HtmlAttributeValue.Create(list[0]);
						bool selected = optionValue.Value.Equals(value.Value, StringComparison.OrdinalIgnoreCase);
						html.Input("input.id=?; type=radio; input.class=radio; name=?; value=?; checked=?", id, radioButtonOptions.Identifier, optionValue, selected ? "checked" : null);
						radioButtonOptions.WriteOptionLabel(html, list, id);
					}
					html.TableEnd();
					html.DivEnd();
					html.TableCellEnd();
					html.TableEnd();
					html.TableCellEnd();
				}
				else
				{
					DataCursor list = radioButtonOptions.GetOptions(this, context);
					radioButtonOptions.Write(context, html, "-radiobutton", list, null, false, radioButtonOptions.OptionsOrientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase));
				}
				return radioButtonOptions;
			}
		}
	}

	[Template("Present.Form/Options.CheckBox")]
	public class CheckBoxOptionsProperties : OptionsInputProperties
	{
		/// <summary>
		/// Scalar defaults to false only when the template left it null, so an explicit setting
		/// survives. Value is then split on commas and each entry trimmed, e.g. "a, b" gives
		/// {"a","b"}.
		/// </summary>
		public override void Initialize(Template template, ITemplateContext context)
		{
			if (Scalar == null)
				Scalar = false;
			base.Initialize(template, context);
			if (Value != null)
				Values = Value.Split(',').ToList().ConvertAll((string v) => v.Trim()).ToArray();
		}

		public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, DataCursor options)
		{
			html.DivBeg("class=-checkbox");
			while (options.MoveNext())
			{
				html.DivBeg("class=-option; div.$display=?", OptionsOrientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase) ? "block" : null);
				html.Input("id=?; name=?; type=checkbox; class=-checkbox tab; value=?; checked=?", id + "_" + options.RowNumber, Identifier, HtmlAttributeValue.Create(options[0]), IsOptionSelected(options) ? "checked" : null);
				html.Label(GetOptionLabel(options), "for=?", id + "_" + options.RowNumber);
				html.DivEnd();
			}
			html.DivEnd();
		}

		public new sealed class Interpreter : TemplateInterpreter<CheckBoxOptionsProperties>
		{
			public override CheckBoxOptionsProperties Execute(Template template, CheckBoxOptionsProperties checkBoxOptions, ITemplateContext context)
			{
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				if (html.YuiVersion == 2)
					throw new NotSupportedException();
				DataCursor list = checkBoxOptions.GetOptions(this, context);
				checkBoxOptions.Write(context, html, "-checkbox", list, null, false, checkBoxOptions.OptionsOrientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase));
				return checkBoxOptions;
			}
		}
	}
}
