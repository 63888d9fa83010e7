/*
 * Writes the evaluated list as an HTML table whose rows use class t for the title, s for section
 * headings and spacers, and i for items, with n and v cells for label and value. Elements are
 * written in order, with their nested Items recursively, so a section's items follow its heading
 * and precede a closing spacer row. End tags for cells and rows are written only when the writer
 * is in Xhtml mode.
 */
using System.Collections.Generic;
using Dralenex.Compose.List;
using Dralenex.Compose;
using Dralenex.System;

namespace Dralenex.Compose
{
    public partial class ListWriter
    {
        internal class Html
        {
            public static void WriteList(ListProperties list, ITemplateContext context)
            {
                var http = (HttpHtmlWriter)list.Http;
                http.Write("<table>");

                if (list.Title != null)
                {
                    http.Write("<tr class=\"t\"><td colspan=\"3\">" + HttpUtility.HtmlAttributeEncode(list.Title));
                    if (http.Xhtml) http.Write("</td></tr>");
                }

                WriteItems(http, list.Items, context);
                http.Write("</table>");
            }

            private static void WriteItems(HttpHtmlWriter http, List<ListElementProperties> list, ITemplateContext context)
            {
                foreach (var element in list)
                {
                    if (element is EvaluatedSectionProperties)
                    {
                        var section = (EvaluatedSectionProperties)element;
                        http.Write("<tr class=\"s\"><td class=\"d\" colspan=\"3\">" + HttpUtility.HtmlAttributeEncode(section.Description));
                        if (http.Xhtml) http.Write("</td></tr>");
                    }
                    else if (element is EvaluatedItemProperties)
                    {
                        var item = (EvaluatedItemProperties)element;
                        http.Write("<tr class=\"i\"><td class=\"n\">" + HttpUtility.HtmlAttributeEncode(item.Label) + (http.Xhtml ? "</td>" : "") + "<td class=\"s\"/>");
                        // Only items whose alignment differs from the "$ValueAlignment" default
                        // get an inline style; the rest rely on the tr.i td.v rule.
                        http.Write("<td class=\"v\"" + (item.Alignment != (string)context["$ValueAlignment"] ? " style=\"text-align:" + HttpUtility.HtmlAttributeEncode(item.Alignment) + ";\"" : "") + ">");

                        // The link goes through Root.AppendPath before encoding; the anchor still
                        // opens and closes when Text is null.
                        if (item.Link != null) http.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(Root.AppendPath(item.Link)) + "\">");
                        if (item.Text != null) http.Write(HttpUtility.HtmlAttributeEncode(item.Text));
                        if (item.Link != null) http.Write("</a>");
                        if (http.Xhtml) http.Write("</td></tr>");
                    }
                    if (element.Items != null) WriteItems(http, element.Items, context);
                    if (element is EvaluatedSectionProperties)
                    {
                        // Closes a section with an empty spacer row after its nested items.
                        http.Write("<tr><td class=\"s\"/>");
                        if (http.Xhtml) http.Write("</tr>");
                    }
                }
            }
        }
    }
}
