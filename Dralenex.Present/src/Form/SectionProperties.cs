/*
 * Renders a titled group of input controls, using tables under YUI 2 and collapsible divs
 * otherwise. In the non-YUI 2 path the children run twice. First they go through
 * DataTemplateInterpreter so their properties decide whether the section appears and whether it
 * opens expanded; then they run normally inside the content div. A Toolbar section becomes one
 * data-tagged div instead of the label and show/hide header.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using Dralenex;
using Dralenex.System;
using Dralenex.Select;
using Dralenex.Present;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	[Template("Present.Form/Section")]
	[ProhibitedTemplateAttributes("Label")]
	[TemplateChildren(typeof(InputProperties))]
	public class SectionProperties : ControlProperties
	{
		[OptionalTemplateAttribute] public bool? AllowShowHide;

		public sealed class Interpreter: TemplateInterpreter<SectionProperties>
		{
			public override SectionProperties Execute(Template template, SectionProperties section, ITemplateContext context)
			{
				HtmlWriter html = ((HtmlWriter) context["$HtmlWriter"]);
				
				//	YUI 2 uses tables for layout
				if (html.YuiVersion == 2)
				{
					FormProperties form = ((FormProperties) context["$Form"]);

					//	The margin area
					html.TableCellBeg("tr.class=form-section; td.class=form-margin");
					html.DivBeg("class=form-margin; div.$padding-top=0.75ex");
					html.SpanHtml("&#9658;", "class=form-margin; span.$font-size=77%"); 
					html.DivEnd();
					html.TableCellEnd();
					
					//	The content area
					html.TableCellBeg("td.class=form-section; td.component=Dralenex.Present.Form.Section");
					html.TableBeg("class=form-section; cols=1; border=0");
					
					//	The section header
					html.TableCellBeg("class=form-section-header");
					
					html.DivBeg("class=form-section-header");
					if (section.HelpLink != null)
						html.Anchor(section.Description, "class=form-section-header; href=?; target=_blank; title=?", Root.AppendPath(section.HelpLink), section.Tooltip);
					else
						html.Span(section.Description, "class=form-section-header; title=?", section.Tooltip);
					html.DivEnd();
					
					html.TableCellEnd();
					
					//	The section contents
					html.TableCellBeg("td.class=form-section-controls");
					// The child table starts hidden through display:none.
					html.TableBeg("class=form-section-controls; cols=2; table.$display=none");
					base.ExecuteChildren<InputProperties>(template, context);
					html.TableEnd();
					
					//	Hidden variable for the original section value
					object value = null;
					if (context[section.Identifier] != null)
						value = context[section.Identifier];
					else if (section.InitialValue != null)
						value = section.InitialValue;
					html.Input("type=hidden; class=form-section; name=?; value=?", section.Identifier, HtmlAttributeValue.Create(value));
				
					html.TableCellEnd();
					html.TableEnd();
					html.TableCellEnd();
				}
				else
				{
					var httpHtml = ((HttpHtmlWriter) context["$HttpHtmlWriter"]);					
					var controls = new List<InputProperties>(base.ExecuteChildren<InputProperties>(template, context, DataTemplateInterpreter)); 
					int rowCount = 0;
					// Expansion starts from InitialValue read as a boolean, with "Y" as the
					// default and false when no boolean results. Any counted control whose Value
					// differs from its InitialValue forces the section open: with InitialValue "N"
					// and a control changed from "a" to "b", it renders expanded with "Hide".
					bool show = new ScriptValue(section.InitialValue ?? "Y").ToBoolean().AsBool() ?? false;
					foreach (var control in controls)
					{						
						// Controls with Input null or true count as rows; others neither add rows
						// nor force expansion.
						if (control.Input ?? true)
						{
							rowCount++;
							if (!Dralenex.System.Configuration.StringComparer.Equals(control.InitialValue, control.Value))
								show = true;
						}
					}
					
					// Nothing is written when there are no counted rows, unless the section is a
					// toolbar. A collapsed section is also omitted when AllowShowHide is false,
					// since its toggle would be hidden.
					if (rowCount > 0 || section.Toolbar)
					{
						if (show || (section.AllowShowHide ?? true))
						{
							// Child element ids are derived from this id through
							// GetNextId(section.Id).
							section.Id = "present-section-" + context.Configuration.NextId;
							if (!section.Toolbar)
							{
								html.DivBeg("id=?; class=present-section", section.Id);
								html.DivBeg();
								html.DivBeg("id=?; class=-section-label", html.GetNextId(section.Id));
								html.Image("src=?; height=7; width=12", Root.AppendPath("/images/vertical-menu-submenu-indicator.png"));
								html.SpanHtml("&bull;", "class=-label-caret");
								
								if (section.HelpLink != null)
									html.Anchor(section.Description, "href=?; target=_blank; title=?", Root.AppendPath(section.HelpLink), section.Tooltip);
								else
									html.Label(section.Description, "title=?", section.Tooltip);
								
								html.DivEnd();
								
								// The toggle is always written but made invisible when
								// AllowShowHide is false, so a forced-open section shows no Hide
								// link.
								html.DivBeg("id=?; class=-showhide tab; title=?; div.$visibility=?", html.GetNextId(section.Id), "(Click to " + (show ? "hide" : "show") + " this section)", (section.AllowShowHide ?? true) ? "visible" : "hidden");
								html.Write(show ? "Hide" : "Show");
								html.DivEnd();
								
								html.DivEnd();
								html.DivBeg("id=?; class=-controls; div.$display=?", html.GetNextId(section.Id), show ? "block" : "none");
								base.ExecuteChildren<InputProperties>(template, context);
								html.DivEnd();
								html.DivEnd();
							}
							else
							{
								html.DivBeg("id=?; class=present-toolbar-section; div.data-description=?; div.data-open=?", section.Id, section.Description, show ? "Y" : "N");
								base.ExecuteChildren<InputProperties>(template, context);
								html.DivEnd();
							}
						}
					}
				}

				return section;
			}
		}
	}
}
