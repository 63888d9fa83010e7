/*
 * Renders a horizontal separator inside a form, optionally labelled and linked to a help page.
 * Initialize may fill HelpLink by probing the help folder for files named after the form's help
 * prefix and the separator's Identifier. The nested Interpreter then takes the HTML writer from
 * the context and picks a layout by the writer's YUI version: table cells for version 2, div
 * markup otherwise. In both layouts the rule is a div whose bottom border style comes from Style.
 */
using System;

using Dralenex;
using Dralenex.System;

using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
    [Template("Present.Form/Separator")]
    public class SeparatorProperties : ElementProperties
    {
        [OptionalTemplateAttribute]
        public Identifier Identifier;
        [OptionalTemplateAttribute]
        public string Label;
        [OptionalTemplateAttribute]
        public string Tooltip;
        [OptionalTemplateAttribute]
        public string HelpLink;
        [OptionalTemplateAttribute]
        public decimal Height;
        [OptionalTemplateAttribute]
        public string Style;
        [OptionalTemplateAttribute]
        public bool ToolbarOnly;
        
        public new sealed class Interpreter : TemplateInterpreter<SeparatorProperties>
        {
            public override SeparatorProperties Execute(Template template, SeparatorProperties separator, ITemplateContext context)
            {
                HtmlWriter html = (HtmlWriter)context["$HtmlWriter"];
                
                // Version 2 output is a cell spanning both columns of the surrounding two-column
                // form table.
                if (html.YuiVersion == 2)
                {
                    FormProperties form = (FormProperties)context["$Form"];

                    // With a label, a nested two-column table puts the text on the left and a
                    // 100%-wide bordered div on the right, so the rule fills the remaining width.
                    if (separator.Label != null)
                    {
                        html.TableCellBeg("colspan=2");
                        html.TableBeg("cols=2; table.$margin-bottom=1ex");
                        html.TableCellBeg();
                        // HelpLink is passed through Root.AppendPath to form the href, opening in
                        // a new window; Tooltip becomes the title whether or not a link is made.
                        if (separator.HelpLink != null)
                            html.Anchor(separator.Label, "class=form-separator; href=?; target=_blank; title=?", Root.AppendPath(separator.HelpLink), separator.Tooltip);
                        else html.Span(separator.Label, "class=form-separator; title=?", separator.Tooltip);
                        html.TableCellEnd();
                        html.TableCellBeg("td.$width=100%");
                        // Style falls back to dotted and is lower-cased before use as
                        // border-bottom-style, so a Style of Solid gives solid.
                        html.DivBeg("class=form-separator; div.$border-bottom-style=?", (separator.Style ?? "dotted").ToLower());
                        html.DivEnd();
                        html.TableCellEnd();
                        html.TableEnd();
                        html.TableCellEnd();
                    }
                    else
                    {
                        // Without a label, Height sets both the row height and the div's bottom
                        // padding in ex units; the default Height of 0 leaves just the border
                        // line.
                        html.TableCellBeg("colspan=2; tr.$height=?ex", separator.Height);
                        html.DivBeg("class=form-separator; div.$padding-bottom=?ex; div.$border-bottom-style=?", separator.Height, (separator.Style ?? "dotted").ToLower());
                        html.DivEnd();
                        html.TableCellEnd();
                    }
                }
                else
                {
                    // Skipped only when ToolbarOnly is set and the inherited Toolbar flag is
                    // false.
                    if (!separator.ToolbarOnly || separator.Toolbar)
                    {
                        HttpHtmlWriter httpHtml = (HttpHtmlWriter)context["$HttpHtmlWriter"];

                        // NextId gives each separator its own element id, for example
                        // present-separator-7 when NextId yields 7.
                        String id = "present-separator-" + context.Configuration.NextId;

                        if (separator.Label != null)
                        {
                            // Trim removes whitespace left at either end after appending the
                            // HttpRequestStatic.IFrame class.
                            html.DivBeg("id=?; class=?; div.$padding-bottom=?ex; div.$border-bottom-style=none", id, ("present-control present-separator " + HttpRequestStatic.IFrame).Trim(), separator.Height);
                            html.TableBeg("class=present-control; cols=2");
                            html.TableCellBeg();
                            if (separator.HelpLink != null)
                                html.Anchor(separator.Label, "class=present-separator; href=?; target=_blank; title=?", Root.AppendPath(separator.HelpLink), separator.Tooltip);
                            else html.Span(separator.Label, "class=present-separator; title=?", separator.Tooltip);
                            html.TableCellEnd();
                            html.TableCellBeg("td.$width=100%");
                            html.DivBeg("class=?; div.$border-bottom-style=?", ("present-separator " + HttpRequestStatic.IFrame).Trim(), (separator.Style ?? "dotted").ToLower());
                            html.DivEnd();
                            html.TableCellEnd();
                            html.TableEnd();
                            html.DivEnd();
                        }
                        else
                        {
                            html.DivBeg("id=?; class=?; div.$padding-bottom=?ex; div.$border-bottom-style=?", id, ("present-control present-separator " + HttpRequestStatic.IFrame).Trim(), separator.Height, separator.Style);
                            html.DivEnd();
                        }
                    }
                }

                return separator;
            }
        }

        /// <summary>
        /// Looks for help only when Identifier is set and the form has AutoHelp on. A candidate
        /// file is accepted only if it exists among the configuration's resources and access
        /// control authorizes the current user for it. With HelpFolder help, prefix Orders and
        /// Identifier Total, help/Orders_Total.htm is tried before help/Total.htm; if neither
        /// passes, HelpLink keeps any value set in the template.
        /// </summary>
        public override void Initialize(Template template, ITemplateContext context)
        {
            base.Initialize(template, context);

            FormProperties form = (FormProperties)context["$Form"];

            if (this.Identifier != null && form.AutoHelp)
            {
                String helpPath = context.Configuration.Settings["HelpFolder"] + "/" + form.AutoHelpPrefix + "_" + this.Identifier + ".htm";
                if (context.Configuration.Resources[helpPath] != null && context.Configuration.AccessControl.IsAuthorized(context.Configuration, helpPath, context.User))
                {
                    // Returning here keeps the prefixed file ahead of the plain fallback.
                    this.HelpLink = helpPath;
                    return;
                }

                helpPath = context.Configuration.Settings["HelpFolder"] + "/" + this.Identifier + ".htm";
                if (context.Configuration.Resources[helpPath] != null && context.Configuration.AccessControl.IsAuthorized(context.Configuration, helpPath, context.User))
                {
                    this.HelpLink = helpPath;
                    return;
                }
            }
        }
    }
}
