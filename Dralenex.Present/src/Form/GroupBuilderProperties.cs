/*
 * Describes a grouping builder template. The interpreter's Execute turns the DefaultReportGroup
 * value and the Label and Category children into the Properties dictionary. When the HTML writer
 * reports YUI version 2, Execute also writes an inline table-cell component that carries that
 * dictionary as JSON. WriteBuilder writes a standalone panel from the same dictionary, so
 * Properties must already be filled when it runs. Both layouts write nine rows of empty selects
 * with only the first row visible, and they add a category column pair only when there is more
 * than one category.
 */
using System;
using System.Collections.Generic;
using Dralenex.Xml;
using Dralenex.System;
using Dralenex.Present.Builder.Group;
using Dralenex.Present.Builder.Group.Category;
using Dralenex.Present.Util;
using System.Web;

namespace Dralenex.Present.Form
{
    [TemplateChildren(typeof(LabelProperties), typeof(CategoryProperties))]
    [ProhibitedTemplateAttributes(new string[] { "Required" })]
    [Template("Present.Form/Builder.Group")]
    public class GroupBuilderProperties : BuilderProperties
    {
        // Copied unchanged into Properties["defaultReportGroup"] by Execute, so it reaches the
        // page only through the serialized JSON.
        [OptionalTemplateAttribute]
        public bool DefaultReportGroup;

        public override void Initialize(Template template, ITemplateContext context)
        {
            // The base runs first so that the Required = true below overrides whatever the base
            // sets, and the template cannot supply Required itself because that attribute is
            // prohibited.
            base.Initialize(template, context);

            // First group cannot be null
            Required = true;
        }

        // Reads Properties as Execute left it: the hidden div carries the whole dictionary as
        // JSON, and the cast of Properties["categories"] needs that list to be present. The
        // category count picks the layout, e.g. two categories give 7 columns and one category
        // gives 5.
        public override void WriteBuilder(ITemplateContext context, HtmlWriter html)
        {
            html.DivBeg("class=present-control-group-builder; div.$padding=7px; div.$height=auto; div.$width=auto");
            html.DivBeg("class=-configuration; div.$display=none; div.#comment=?", Json.ToJson(Properties));
            html.DivEnd();
            html.DivBeg("");
            // The column count has to match the cells each row emits: label, group select, up,
            // down and delete make 5, and the category select plus its "at" label add 2.
            html.TableBeg("class=form-input; cols=?", ((List<object>)Properties["categories"]).Count > 1 ? 7 : 5);

            // Nine rows are always written; every row after the first gets display none, and only
            // the first row carries the "By:" label.
            for (int i = 0; i < 9; i++)
            {
                html.TableCellBeg("td.class=form-label; td.$width=2em; tr.$margin-bottom=3px; tr.class=-group-row; tr.$display=?", i > 0 ? "none" : "");
                if (i == 0)
                {
                    html.DivBeg("class=form-label; div.$width=2em");
                    html.Label("By:", "class=form-label");
                    html.DivEnd();
                }
                html.TableCellEnd();

                if (((List<object>)Properties["categories"]).Count > 1)
                {
                    html.TableCellBeg("td.$width=10em");
                    // The selects are written with no options, so the categories and groups exist
                    // on the page only in the JSON of the configuration div.
                    html.SelectBeg("select.$width=10em; class=-category -dropdownlist");
                    html.SelectEnd();
                    html.TableCellEnd();

                    html.TableCellBeg("td.class=form-label; td.$width=1.5em");
                    if (i == 0)
                    {
                        html.DivBeg("class=form-label; div.$width=1em; div.$padding-left=0.25em");
                        html.Label("at", "class=form-label");
                        html.DivEnd();
                    }
                    html.TableCellEnd();
                }

                html.TableCellBeg("");
                html.SelectBeg("select.$width=20em; class=-group -dropdownlist");
                html.SelectEnd();
                html.TableCellEnd();

                html.TableCellBeg("");
                // Up, down and delete start with the -disabled class, and tabindex=0 lets the divs
                // take keyboard focus.
                html.DivBeg("class=-up -button -disabled; tabindex=0");
                html.Image("src=~/images/up_builder.gif; height=8; width=9");
                html.DivEnd();
                html.TableCellEnd();

                html.TableCellBeg("");
                html.DivBeg("class=-down -button -disabled; tabindex=0");
                html.Image("src=~/images/down_builder.gif; height=8; width=9");
                html.DivEnd();
                html.TableCellEnd();

                html.TableCellBeg("");
                html.DivBeg("class=-delete -button -disabled; tabindex=0");
                html.Image("src=~/images/delete_builder.gif; height=8; width=9");
                html.DivEnd();
                html.TableCellEnd();
            }
            html.TableEnd();
            html.DivEnd();

            // Button
            html.DivBeg("div.$text-align=right");
            // Each button id takes a new number from html.GetNextId(), so the OK and Cancel
            // buttons get separate ids.
            html.Button("OK", "button.id=?; button.class=present-button -ok; button.$margin-right=5px; button.$margin-top=10px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId());
            html.Button("Cancel", "button.id=?; button.class=present-button -cancel; button.$margin-right=0px; button.$margin-top=10px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId());
            html.DivEnd();

            html.DivEnd();
        }

        public sealed class Interpreter : TemplateInterpreter<GroupBuilderProperties>
        {
            /// <summary>
            /// Properties is rebuilt on every call, whatever the YUI version, and the inline markup
            /// is written only for version 2; other versions write nothing here.
            /// </summary>
            public override GroupBuilderProperties Execute(Template template, GroupBuilderProperties groupBuilder, ITemplateContext context)
            {
                HtmlWriter html = (HtmlWriter)context["$HtmlWriter"];

                FormProperties form = (FormProperties)context["$Form"];

                // Populate Properties
                groupBuilder.Properties = new Dictionary<string, object>();

                // Default
                groupBuilder.Properties["defaultReportGroup"] = groupBuilder.DefaultReportGroup;

                // Labels
                Dictionary<string, object> labels = new Dictionary<string, object>();
                // Labels are keyed by name, so a later child with the same name replaces the text
                // of an earlier one.
                foreach (LabelProperties label in ExecuteChildren<LabelProperties>(template, context))
                    labels[label.Name] = label.Text;
                groupBuilder.Properties["labels"] = labels;

                // Categories
                List<object> categories = new List<object>();
                foreach (CategoryProperties category in ExecuteChildren<CategoryProperties>(template, context))
                {
                    // Work around the abomination that is the JS serializer
                    List<object> groups = new List<object>();
                    // Each group's Columns string is split on commas without trimming, e.g.
                    // "region,city" becomes ["region","city"], while "region, city" keeps the
                    // leading space in " city".
                    foreach (GroupProperties group in category.Groups)
                        groups.Add(group.Columns.Split(','));

                    // Each category is a positional three-item list of name, groups and default,
                    // so anything reading the JSON depends on that order.
                    categories.Add(new List<object>
                        {
                            category.Name,
                            groups,
                            category.Default
                        });
                }
                groupBuilder.Properties["categories"] = categories;

                //
                // Write Component
                //

                if (html.YuiVersion == 2)
                {
                    // The cell spans three columns, and the row carries the component name and the
                    // JSON of the Properties built above in its comment.
                    html.TableCellBeg("tr.$display=; colspan=3; tr.component=Dralenex.Present.Form.GroupBuilder; tr.#comment=?", Json.ToJson(groupBuilder.Properties));
                    html.DivBeg();
                    html.DivBeg("class=hd");
                    html.Span(groupBuilder.Title ?? "Summarize By Builder");
                    html.DivEnd();
                    html.DivBeg("class=bd");
                    // These rows have a label, an optional category select with its "at" label,
                    // and the group select, which gives 4 or 2 columns; there are no up, down or
                    // delete cells.
                    html.TableBeg("class=form-input; cols=?", categories.Count > 1 ? 4 : 2);
                    for (int i = 1; i <= 9; i++)
                    {
                        html.TableCellBeg("td.class=form-label; td.$width=2em; tr.$display=?; tr.component=Dralenex.Present.Form.GroupBuilderOption", i > 1 ? "none" : "");
                        if (i == 1)
                        {
                            html.DivBeg("class=form-label; div.$width=2em");
                            html.Label("By:", "class=form-label");
                            html.DivEnd();
                        }
                        html.TableCellEnd();

                        if (categories.Count > 1)
                        {
                            html.TableCellBeg("td.class=form-control; td.$width=10em");
                            html.DivBeg("class=form-control");
                            html.SelectBeg("select.$width=10em");
                            html.SelectEnd();
                            html.DivEnd();
                            html.TableCellEnd();

                            html.TableCellBeg("td.class=form-label; td.$width=1.5em");
                            if (i == 1)
                            {
                                html.DivBeg("class=form-label; div.$width=1.5em; div.$padding-left=0.5em");
                                html.Label("at", "class=form-label");
                                html.DivEnd();
                            }
                            html.TableCellEnd();
                        }

                        html.TableCellBeg("td.class=form-control");
                        html.DivBeg("class=form-control");
                        html.SelectBeg("select.$width=20em");
                        html.SelectEnd();
                        html.DivEnd();
                        html.TableCellEnd();
                    }
                    html.TableEnd();
                    html.DivEnd();

                    // Footer
                    html.DivBeg("class=ft");
                    // The footer holds only an OK input inside a CloseBuilderButton component,
                    // with no Cancel.
                    html.DivBeg("class=form-button; div.$width=34em; div.$text-align=right; component=Dralenex.Present.Form.CloseBuilderButton");
                    html.Input("value=OK; type=button; input.$height=3.5ex; input.$width=4em");
                    html.DivEnd();
                    html.DivEnd();
                    html.DivEnd();
                    html.TableCellEnd();
                }

                return groupBuilder;
            }
        }
    }
}
