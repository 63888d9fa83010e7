/*
 * Describes a list builder template that offers options as checkboxes, or as radio buttons when
 * Multiple is false. The interpreter's Execute reads the options through OptionsInputProperties,
 * either from inline Options and OptionLabels or from OptionsUrl, and collects values and labels
 * in step. For YUI version 2 it writes an inline component at once, with the lists serialized into
 * the row. Otherwise it stores the lists in Properties, and WriteBuilder later reads them to write
 * a standalone panel with hidden JSON configuration and OK and Cancel buttons.
 */
using System;
using System.Collections.Generic;
using Dralenex.Xml;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
    [TemplateChildren(typeof(OptionProperties), typeof(OptionsProperties))]
    [ProhibitedTemplateAttributes(new string[] { "Required" })]
    [Template("Present.Form/Builder.List")]
    public class ListBuilderProperties : BuilderProperties
    {
        // Width in em of the options container, and of the footer in the YUI 2 layout; 15 is used
        // when it is unset.
        [OptionalTemplateAttribute]
        public int? Width;

        // Inline options
        [OptionalTemplateAttribute]
        public List<object> Options;

        [OptionalTemplateAttribute]
        public List<string> OptionLabels;

        [OptionalTemplateAttribute]
        public string OptionsUrl;

        // Alternative to Title
        [OptionalTemplateAttribute]
        public string Description;

        // Not used in rendering; it is only passed into the serialized properties as
        // "assumeRanges".
        [OptionalTemplateAttribute]
        public bool AssumeRanges;

        // Null counts as true and gives checkboxes; false turns every input into a radio button.
        [OptionalTemplateAttribute]
        public bool? Multiple;

        // In the YUI 2 path this puts an empty value with an empty label first; in the other path
        // it is only passed on as the "nullable" flag.
        [OptionalTemplateAttribute]
        public bool Nullable;

        public override void Initialize(Template template, ITemplateContext context)
        {
            // The base runs first so that the Required = true below holds whatever the base sets;
            // the template cannot set Required itself.
            base.Initialize(template, context);

            // Can't be null
            Required = true;
        }

        // Needs Properties to hold "values" and "labels" lists for the casts below, and only the
        // non-YUI-2 branch of Execute stores them.
        public override void WriteBuilder(ITemplateContext context, HtmlWriter html)
        {
            html.DivBeg("class=present-control-list-builder; div.$padding=7px; div.$height=auto; div.$width=auto");

            html.DivBeg("class=-configuration; div.$display=none");
            // The JSON is HTML-encoded and written as the div's text, so characters such as <
            // inside labels cannot break the surrounding markup.
            html.Write(HttpUtility.HtmlEncode(Json.ToJson(Properties)));
            html.DivEnd();

            // Options
            List<object> values = (List<object>)Properties["values"];
            List<object> labels = (List<object>)Properties["labels"];

            // Fixed size options container
            html.DivBeg("class=-options; div.$overflow=auto; div.$padding=4px; div.$width=?em; div.$height=15em", Width ?? 15);
            html.TableBeg("class=form-input; cols=2");

            // One name is drawn once and shared by every input, so in radio mode the browser
            // treats them as a single group and choosing one clears the others.
            ScriptValue random = StringFunctions.Random(4);
            // One row per label; Execute appends labels in the same order as values, so the i-th
            // row corresponds to values[i].
            for (int i = 0; i < labels.Count; i++)
            {
                html.TableCellBeg("td.class=form-control; td.$width=1.5em");
                html.DivBeg("div.$width=1.5em");
                html.Input("type=" + (this.Multiple ?? true ? "checkbox" : "radio") + "; name=?", random);
                html.DivEnd();
                html.TableCellEnd();

                html.TableCellBeg("td.class=form-label");
                html.DivBeg("div.$border-top-style=solid; div.$border-bottom-style=solid; div.$border-color=#FFF");
                html.Label(labels[i].ToString(), "label.$white-space=nowrap");
                html.DivEnd();
                html.TableCellEnd();
            }
            html.TableEnd();
            html.DivEnd();

            // Button
            html.DivBeg("div.$text-align=right");
            html.Button("OK", "button.id=?; button.class=present-button -ok; button.$margin-right=5px; button.$margin-top=10px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId());
            html.Button("Cancel", "button.id=?; button.class=present-button -cancel; button.$margin-right=0px; button.$margin-top=10px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId());
            html.DivEnd();

            html.DivEnd();
        }

        public sealed class Interpreter : TemplateInterpreter<ListBuilderProperties>
        {
            public override ListBuilderProperties Execute(Template template, ListBuilderProperties listBuilder, ITemplateContext context)
            {
                HtmlWriter html = (HtmlWriter)context["$HtmlWriter"];
                
                // Both branches read the options the same way. The YUI 2 branch writes markup now
                // and keeps its dictionary local, while the other branch writes nothing and stores
                // the dictionary in listBuilder.Properties.
                if (html.YuiVersion == 2)
                {
                    FormProperties form = (FormProperties)context["$Form"];

                    // Options can either be specified
                    // in <Options> as a list of inline values, or in another data source.
                    OptionsInputProperties options = new OptionsInputProperties();
                    options.Options = listBuilder.Options;
                    options.OptionLabels = listBuilder.OptionLabels;
                    options.OptionsUrl = listBuilder.OptionsUrl;
                    // The cursor yields one row per option; column 0 is taken as the value and
                    // GetOptionLabel supplies the display text.
                    DataCursor cursor = options.GetOptions(this, template, context);

                    var values = new List<object>();
                    var labels = new List<object>();
                    // The empty pair goes first, e.g. three options become four entries with "" at
                    // index 0.
                    if (listBuilder.Nullable)
                    {
                        labels.Add("");
                        values.Add("");
                    }
                    while (cursor.MoveNext())
                    {
                        labels.Add(options.GetOptionLabel(cursor));
                        values.Add(cursor[0]);
                    }

                    var properties = new Dictionary<string, object>();
                    properties["values"] = values;
                    properties["labels"] = labels;
                    properties["assumeRanges"] = listBuilder.AssumeRanges;
                    // A null Multiple is stored as true, which matches the checkbox default used
                    // for the inputs below.
                    properties["multiple"] = listBuilder.Multiple ?? true;

                    //
                    // Write Component
                    //

                    html.TableCellBeg("tr.$display=; colspan=3; tr.component=Dralenex.Present.Form.ListBuilder; tr.#comment=?", Json.ToJson(properties));
                    html.DivBeg();
                    html.DivBeg("class=hd");
                    // The heading falls back from Title to Description to "List Builder".
                    html.Span(listBuilder.Title ?? listBuilder.Description ?? "List Builder");
                    html.DivEnd();

                    // Fixed size options container
                    html.DivBeg("div.$overflow=auto; div.$padding=4px; div.$width=?em; div.$height=15em", listBuilder.Width ?? 15);
                    html.TableBeg("class=form-input; cols=2");

                    ScriptValue random = StringFunctions.Random(4);
                    foreach (var label in labels)
                    {
                        html.TableCellBeg("td.class=form-control; td.$width=1.5em");
                        html.DivBeg("div.$width=1.5em");
                        html.Input("type=" + (listBuilder.Multiple ?? true ? "checkbox" : "radio") + "; name=?", random);
                        html.DivEnd();
                        html.TableCellEnd();

                        html.TableCellBeg("td.class=form-label");
                        html.DivBeg("div.$border-top-style=solid; div.$border-bottom-style=solid; div.$border-color=#FFF");
                        html.Label(label.ToString(), "label.$white-space=nowrap");
                        html.DivEnd();
                        html.TableCellEnd();
                    }
                    html.TableEnd();
                    html.DivEnd();

                    // Footer
                    html.DivBeg("class=ft");
                    // The footer takes the same Width ?? 15 as the options container, so its
                    // right-aligned OK button lines up with the container's right edge.
                    html.DivBeg("class=form-button; div.$width=?em; div.$text-align=right; component=Dralenex.Present.Form.CloseBuilderButton", listBuilder.Width ?? 15);
                    html.Input("value=OK; type=button; input.$height=3.5ex; input.$width=4em");
                    html.DivEnd();
                    html.DivEnd();

                    html.DivEnd();
                    html.TableCellEnd();
                }
                else
                {
                    // Options can either be specified
                    // in <Options> as a list of inline values, or in another data source.
                    OptionsInputProperties options = new OptionsInputProperties();
                    options.Options = listBuilder.Options;
                    options.OptionLabels = listBuilder.OptionLabels;
                    options.OptionsUrl = listBuilder.OptionsUrl;
                    DataCursor cursor = options.GetOptions(this, template, context);

                    var values = new List<object>();
                    var labels = new List<object>();
                    // The value and label are appended together for each cursor row, which keeps
                    // their indexes aligned for WriteBuilder.
                    while (cursor.MoveNext())
                    {
                        values.Add(cursor[0]);
                        labels.Add(options.GetOptionLabel(cursor));
                    }

                    // Unlike the YUI 2 branch, Multiple is stored as given and may be null, and
                    // Nullable is passed as a flag instead of adding an empty entry.
                    listBuilder.Properties = new Dictionary<string, object>
                    {
                        { "values", values },
                        { "labels", labels },
                        { "assumeRanges", listBuilder.AssumeRanges },
                        { "multiple", listBuilder.Multiple },
                        { "nullable", listBuilder.Nullable }
                    };
                }

                return listBuilder;
            }
        }
    }
}
