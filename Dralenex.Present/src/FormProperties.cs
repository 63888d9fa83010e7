/*
 * Renders a form element from a template in one of two layouts, chosen by the writer's YUI
 * version: version 2 builds nested tables and any other version builds div-based markup.
 * Initialize runs first and may set HelpLink, which the header later uses to turn the title into a
 * link. The nested Interpreter.Execute then registers assets, composes the title, and writes the
 * header and help. It runs validate children, seeds a scope with initial values, and renders
 * element children. It hands button children to Buttons or to an enclosing dialog, then writes
 * hidden context fields, the disclaimer and the closing tags.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Present.Util;
using P=Dralenex.Present.Form;

namespace Dralenex.Present
{
    [Template("Present/Form")]
    [TemplateChildren(typeof(P.ElementProperties),typeof(P.ButtonProperties),typeof(P.ContextProperties),typeof(P.ValidateProperties))]
    public class FormProperties : PresentElementProperties
    {
        [OptionalTemplateAttribute]
        public String Title;

        [OptionalTemplateAttribute]
        public String InitialValuesUrl;

        /// <summary>
        /// A script, not a plain URL: it is evaluated only after the Go button has been posted, and
        /// a non-empty result becomes a redirect.
        /// </summary>
        [OptionalTemplateAttribute]
        public Script NavigateUrl;

        [OptionalTemplateAttribute]
        public String Help;

        [OptionalTemplateAttribute]
        public String Disclaimer;

        [OptionalTemplateAttribute]
        public Boolean AutoInput;

        [OptionalTemplateAttribute]
        public Boolean ForwardQueryString;

        [OptionalTemplateAttribute]
        public String HelpLink;

        /// <summary>
        /// When true, Initialize builds a help page path from AutoHelpPrefix and uses it only if
        /// that resource exists and the user may read it.
        /// </summary>
        [OptionalTemplateAttribute]
        public Boolean AutoHelp;

        [OptionalTemplateAttribute]
        public String AutoHelpPrefix;

        [OptionalTemplateAttribute]
        public String Style;

        [OptionalTemplateAttribute]
        public Int32? LabelWidth;

        /// <summary>
        /// Set on each Execute: the writer's next id under YUI 2, otherwise "present-form-"
        /// followed by the configuration's NextId.
        /// </summary>
        public String Id;
        /// <summary>
        /// True after Execute unless a validate child reported Failed.
        /// </summary>
        public Boolean Valid;
        /// <summary>
        /// When true, Execute ends the form with a script that plugs the client-side error display
        /// onto the error divs.
        /// </summary>
        public Boolean ShowErrors;

        /// <summary>
        /// Writes the footer for the given buttons. Each button's click is checked and handled
        /// before that button is written, so any change Click makes to the form is in place when
        /// this and later buttons render. With an empty list, no wrapper markup is written.
        /// </summary>
        public void Buttons(List<P.ButtonProperties> buttons,ITemplateContext context,HtmlWriter html)
        {
            // Begin the form footer...

            if (html.YuiVersion==2)
            {
                // Without this guard an empty form would get an empty footer row.
                if (buttons.Count>0)
                {
                    html.TableCellBeg("class=form-footer; colspan=2");
                    html.DivBeg("class=form-footer");
                    // One column per button, so three buttons give cols=3.
                    html.TableBeg("cols=?",buttons.Count);
                }
            }
            else if (buttons.Count>0)
            {
                // The IFrame value is appended as an extra class, and Trim drops the trailing
                // space when that value is empty.
                html.DivBeg("class=?",("present-form-footer "+HttpRequestStatic.IFrame).Trim());
            }

            // Write the buttons...

            foreach (var button in buttons)
            {
                // Click receives the form itself, so a button can read or change its state such as
                // Valid.
                if (button.Clicked(context,html))
                {
                    button.Click(context,this);
                }

                button.WriteButton(context,html,this);
            }

            // End the form footer...

            if (html.YuiVersion==2)
            {
                if (buttons.Count>0)
                {
                    html.TableEnd();
                    html.DivEnd();
                    html.TableCellEnd();

                    // Identifiers are collected without regard to case, keeping the first spelling
                    // seen. For example, "Save", "save" and "Cancel" yield two hidden inputs,
                    // named "Save" and "Cancel".
                    var identifiers=new List<String>();

                    foreach (var button in buttons)
                    {
                        if (identifiers.FindIndex(s=>s.Equals((String)button.Identifier,StringComparison.OrdinalIgnoreCase))==-1)
                        {
                            identifiers.Add((String)button.Identifier);
                        }
                    }

                    html.TableCellBeg("colspan=2");

                    foreach (var identifier in identifiers)
                    {
                        // One hidden field per distinct identifier, written with no value
                        // attribute.
                        html.Input("type=hidden; name=?",identifier);
                    }

                    html.TableCellEnd();
                }
            }
            else if (buttons.Count>0)
            {
                html.DivEnd();
            }
        }

        /// <summary>
        /// The base initialization runs first, so template attributes such as AutoHelp and
        /// AutoHelpPrefix are available before the help path is built.
        /// </summary>
        public override void Initialize(Template template,ITemplateContext context)
        {
            base.Initialize(template,context);

            // Link the automatic help page when it exists and the user may read it...

            if (AutoHelp)
            {
                // With a HelpFolder setting of "/help" and a prefix of "orders", this gives
                // "/help/orders.htm".
                var helpLink=context.Configuration.Settings["HelpFolder"]+"/"+AutoHelpPrefix+".htm";

                // If the resource is missing or the user is not authorized, HelpLink keeps
                // whatever value the template gave it.
                if (context.Configuration.Resources[helpLink]!=null && context.Configuration.AccessControl.IsAuthorized(context.Configuration,helpLink,context.User))
                {
                    HelpLink=helpLink;
                }
            }
        }

        /// <summary>
        /// Executes a form template and returns the same FormProperties instance after writing its
        /// HTML.
        /// </summary>
        public sealed class Interpreter:TemplateInterpreter<FormProperties>
        {
            public override FormProperties Execute(Template template,FormProperties form,ITemplateContext context)
            {
                String helpFunction=null;
                // The HTTP writer is used for asset registration and browser checks, while the
                // plain HTML writer is used for markup and layout choice.
                HttpHtmlWriter httpHtml=(HttpHtmlWriter)context["$HttpHtmlWriter"];
                HtmlWriter html=(HtmlWriter)context["$HtmlWriter"];
                // A null dialog is treated as the form standing outside any dialog element; this
                // changes both the title and where the buttons are written.
                DialogProperties dialog=(DialogProperties)context["$Dialog",true];

                // Add scripts and stylesheets...

                if (httpHtml.YuiVersion==2)
                {
                    // Assets are registered only when the HTTP writer reports YUI 2; the layout
                    // branches below test the HTML writer's version instead.
                    httpHtml.AddLink("/yui/build/container/assets/container.css","stylesheet","text/css");
                    httpHtml.AddLink("/dralenex-present-yui.css","stylesheet","text/css");
                    httpHtml.AddScript("/yui/build/container/container-min.js");
                    httpHtml.AddScript("/yui/build/selector/selector-min.js");
                    httpHtml.AddScript("/dralenex-present-form.js");
                    httpHtml.AddRelatedResource("/yui/build/container/assets/close12_1.gif");
                    httpHtml.AddRelatedResource("/yui/build/assets/skins/sam/sprite.png");
                }

                // Upload children switch the form encoding to multipart/form-data; otherwise the
                // enctype argument is null.
                var hasUploadChildren=template.ContainsChild(typeof(P.UploadProperties)) || template.ContainsChild(typeof(P.Upload2Properties));

                // Set the form title...

                if (dialog!=null && !String.IsNullOrWhiteSpace(dialog.Title))
                {
                    // For example, a dialog titled "Orders" and a form titled "Search" produce
                    // "Orders - Search".
                    if (!String.IsNullOrWhiteSpace(form.Title))
                    {
                        form.Title=dialog.Title+" - "+form.Title;
                    }
                    else
                    {
                        form.Title=dialog.Title;
                    }
                }

                // Write the form...

                if (html.YuiVersion==2)
                {
                    // Render the form template (for YUI 2)...

                    form.Id=html.GetNextId();
                    // The action is the current resource path with the root prepared by
                    // Root.AppendPath.
                    html.FormBeg("id=?; action=?; method=post; enctype=?; component=Dralenex.Present.Form",form.Id,Root.AppendPath(context.ResourcePathAndName),hasUploadChildren?"multipart/form-data":null);
                    html.TableBeg("class=form; cols=2; border=0");

                    // Write the title and optional Go button...

                    if (form.Title!=null)
                    {
                        html.TableCellBeg("class=form-header; colspan=2");
                        html.DivBeg("class=form-header");
                        html.TableBeg("cols=2; width=100%");
                        html.TableCellBeg("td.$width=100%; td.$vertical-align=bottom");

                        if (form.HelpLink!=null)
                        {
                            html.Anchor(form.Title,"class=form-header; href=?; target=_blank",Root.AppendPath(form.HelpLink));
                        }
                        else
                        {
                            html.Span(form.Title,"class=form-header");
                        }

                        html.TableCellEnd();
                        html.TableCellBeg();

                        if (form.NavigateUrl!=null)
                        {
                            // The hidden __Go field is non-null only when a post came from the Go
                            // button. In that case NavigateUrl is evaluated, and a non-empty
                            // result throws a redirect that abandons the rest of rendering.
                            if (context["__Go"]!=null)
                            {
                                var goNavigateUrl=ScriptInterpreter.Evaluate(form.NavigateUrl,context).AsString();

                                if (!String.IsNullOrEmpty(goNavigateUrl))
                                {
                                    throw new HttpRedirectException(Root.AppendPath(goNavigateUrl));
                                }
                            }

                            // The Go button needs its own id so the click event below can be
                            // attached to it.
                            var goButton=html.GetNextId();
                            html.DivBeg("class=form-button");
                            html.Input("id=?; value=Go; type=submit; class=form-header",goButton);
                            html.Input("name=__Go; type=hidden");
                            html.DivEnd();

                            // A click first sets __Go to "Go" on this form and then submits it;
                            // that is the value the check above sees on the next request.
                            var goEvent=new HtmlEventActions();
                            goEvent.Add(new HtmlEventAction.SetFormValue(form.Id,"__Go","Go"));
                            goEvent.Add(new HtmlEventAction.SubmitForm(form.Id));
                            html.AddEvent(goButton,HtmlEventType.Click,goEvent);
                        }

                        html.TableCellEnd();
                        html.TableEnd();
                        html.DivEnd();
                        html.TableCellEnd();
                    }

                    // Write the optional help (for YUI 2)...

                    if (form.Help!=null)
                    {
                        html.TableCellBeg("class=form-help; colspan=2");
                        html.DivBeg("class=form-help");
                        // Newlines in the help text become line breaks, and the text is written as
                        // raw HTML.
                        html.Write(form.Help.Replace("\n","<br>"));
                        html.DivEnd();
                        html.TableCellEnd();
                    }
                }
                else
                {
                    // Render the form template (for YUI 3)...

                    form.Id="present-form-"+context.Configuration.NextId;
                    // A Style of "Dialog", matched without regard to case, adds the
                    // present-form-dialog class.
                    html.DivBeg("id=?; class=?",form.Id,("present-form "+HttpRequestStatic.IFrame+(form.Style!=null && form.Style.Equals("Dialog",StringComparison.OrdinalIgnoreCase)?" present-form-dialog":"")).Trim());
                    // With ForwardQueryString set, the current query string is carried onto the
                    // post action; otherwise it is dropped.
                    var action=new Url(context.ResourcePathAndName,form.ForwardQueryString?context.Url.QueryString:null);
                    action.AddRootPath();
                    html.FormBeg("action=?; method=post; enctype=?",action.ToString(),hasUploadChildren?"multipart/form-data":null);

                    // Special case for the Internet Explorer 7 browser to allow submition of form when Enter is pressed on an button...

                    if (String.Equals(httpHtml.Browser,"IE",StringComparison.OrdinalIgnoreCase) && httpHtml.BrowserVersion>=7 && httpHtml.BrowserVersion<8)
                    {
                        // A zero-size submit input placed before the other buttons; it applies
                        // only to browser versions 7.x, since 7 is included and 8 is not.
                        html.Input("type=submit; input.$position=absolute; input.$height=0; input.$width=0");
                    }

                    // Write the title and optional Go button...

                    if (form.Title!=null || form.NavigateUrl!=null)
                    {
                        // The header is written when there is a title, a Go button, or both.
                        html.DivBeg("class=?",("present-form-header anchor "+HttpRequestStatic.IFrame).Trim());
                        html.DivBeg("class=-title");

                        if (form.Title!=null)
                        {
                            if (form.HelpLink!=null)
                            {
                                html.Anchor(form.Title,"class=-title; href=?; target=_blank",Root.AppendPath(form.HelpLink));
                            }
                            else
                            {
                                html.Span(form.Title,"class=-title");
                            }
                        }
                        else
                        {
                            // With no title but a Go button, a non-breaking space fills the title
                            // slot so the header still has its title block.
                            html.SpanHtml("&nbsp;","class=-title");
                        }

                        html.DivEnd();

                        if (form.NavigateUrl!=null)
                        {
                            // In this layout, the Go post is recognized by the "_" context value,
                            // whose quoted script text equals "Go", rather than by __Go.
                            if (context["_"] is Script && String.Equals(((Script)context["_"]).Quote(),"Go",StringComparison.OrdinalIgnoreCase))
                            {
                                var goNavigateUrl=ScriptInterpreter.Evaluate(form.NavigateUrl,context).AsString();

                                if (!String.IsNullOrEmpty(goNavigateUrl))
                                {
                                    throw new HttpRedirectException(Root.AppendPath(goNavigateUrl));
                                }
                            }

                            // The Go button carries data-identifier=Go and gets a fresh id
                            // prefixed with present-button-.
                            html.Button("Go","button.id=?; button.class=present-button -default anchor-right; button.$margin-right=0; button.type=submit; button.data-identifier=Go; img.src=~/images/bullet_go.png","present-button-"+html.GetNextId());
                        }

                        html.DivEnd();
                    }

                    // Write the optional help (for YUI 3)...

                    if (form.Help!=null)
                    {
                        html.DivBeg("class=?",("present-form-help "+HttpRequestStatic.IFrame).Trim());

                        html.SpanHtml(form.Help.Replace("\n","<br>"),"?",("present-form-help "+HttpRequestStatic.IFrame).Trim());

                        html.DivEnd();
                    }

                    // Create for a toolbar button to trigger the rendering of the form as a menu overflow...

                    if (String.Equals(HttpRequestStatic.IFrame,"toolbar",StringComparison.OrdinalIgnoreCase))
                    {
                        // Only toolbar frames get this trigger. The same generated id is the
                        // trigger's id and the menu div's data-showhide value, which ties the two
                        // together.
                        helpFunction="present-form-toolbar-menu-"+html.GetNextId();
                        html.DivBeg("div.id=?; class=?",helpFunction,("present-form-toolbar-menu tab "+HttpRequestStatic.IFrame).Trim());
                        html.Image("class=-search; src=~/images/search_toolbar.gif; height=14; width=24");
                        html.DivEnd();

                        html.DivBeg("div.id=?; class=present-form-menu; data-showhide=?","present-form-menu-"+html.GetNextId(),helpFunction);
                        html.DivEnd();
                    }
                }

                // Write errors...

                var errors=ExecuteChildren<Form.ValidateProperties>(template,context);

                // Valid is reset on every render. The loop stops at the first failed validation,
                // so at most one error message is shown.
                form.Valid=true;

                foreach (Form.ValidateProperties error in errors)
                {
                    if (error.Failed)
                    {
                        html.DivBeg("class=present-form-errors");
                        html.Span(error.Message);
                        html.DivEnd();

                        form.Valid=false;

                        break;
                    }
                }

                // Read the initial values from the set...

                DataCursor initialValues=null;

                if (form.InitialValuesUrl!=null)
                {
                    // The select template at InitialValuesUrl is executed, and its results are
                    // wrapped in a cursor; only the first row is used below.
                    initialValues=new DataCursor(TemplateInterpreter.ExecuteUrl<Select.SelectProperties>(form.InitialValuesUrl,context).Results);
                }

                // Write the form elements...

                using (var scope=context.BeginScope())
                {
                    scope["$Form"]=form;

                    // Write the initial values as context values...

                    if (initialValues!=null)
                    {
                        // The cursor is reset before MoveNext so it always reads from the first
                        // row. Columns whose names are already defined in the context are left
                        // alone, so request values take precedence over initial values.
                        initialValues.Reset();

                        if (initialValues.MoveNext())
                        {
                            foreach (var column in initialValues.Columns)
                            {
                                if (!context.IsValueDefined(column.Name))
                                {
                                    scope[column.Name]=initialValues[column.Name];
                                }
                            }
                        }
                    }

                    // Element children run inside this scope, so they can see $Form and the
                    // initial values; these entries are gone once the scope is disposed.
                    ExecuteChildren<P.ElementProperties>(template,context);
                }

                // Buttons run after the elements and outside that scope, using the data template
                // interpreter.
                var buttons=new List<P.ButtonProperties>(ExecuteChildren<P.ButtonProperties>(template,context,TemplateInterpreter.DataTemplateInterpreter));

                if (dialog==null)
                {
                    // Write the form footer when the form element is outside a dialog element...

                    form.Buttons(buttons,context,html);
                }
                else
                {
                    // Write the form footer and context when the form element is within a dialog element...

                    dialog.Buttons(buttons,context,html,form);

                    // Inside a dialog, the dialog also writes its own context fields after the
                    // buttons.
                    dialog.Context(context,html);
                }

                // Write the form context...

                using (var scope=context.BeginScope())
                {
                    // The scope is rebuilt because the first one was disposed, so context children
                    // see the same $Form and initial values that the elements saw.
                    scope["$Form"]=form;

                    // Write the initial values as context values...

                    if (initialValues!=null)
                    {
                        initialValues.Reset();

                        if (initialValues.MoveNext())
                        {
                            foreach (var column in initialValues.Columns)
                            {
                                if (!context.IsValueDefined(column.Name))
                                {
                                    scope[column.Name]=initialValues[column.Name];
                                }
                            }
                        }
                    }

                    var contexts=ExecuteChildren<P.ContextProperties>(template,context);

                    if (html.YuiVersion==2)
                    {
                        html.TableCellBeg("colspan=2");

                        foreach (var formContext in contexts)
                        {
                            // Each context child becomes a hidden field, with its value passed
                            // through HtmlAttributeValue.Create.
                            html.Input("type=hidden; name=?; value=?",formContext.Identifier,HtmlAttributeValue.Create(formContext.Value));
                        }

                        html.TableCellEnd();
                    }
                    else
                    {
                        foreach (var formContext in contexts)
                        {
                            html.Input("type=hidden; name=?; value=?",formContext.Identifier,HtmlAttributeValue.Create(formContext.Value));
                        }
                    }
                }

                // Write the optional disclaimer...

                if (form.Disclaimer!=null)
                {
                    if (html.YuiVersion==2)
                    {
                        html.TableCellBeg("class=form-disclaimer; colspan=2");
                        html.DivBeg("class=form-disclaimer");
                        // The disclaimer is written as raw HTML in both layouts.
                        html.Write(form.Disclaimer);
                        html.DivEnd();
                        html.TableCellEnd();
                    }
                    else
                    {
                        html.DivBeg("class=?",("present-form-disclaimer "+HttpRequestStatic.IFrame).Trim());
                        html.SpanHtml(form.Disclaimer,"class=?",("present-form-disclaimer "+HttpRequestStatic.IFrame).Trim());
                        html.DivEnd();
                    }
                }

                // End the form...

                if (html.YuiVersion==2)
                {
                    html.TableEnd();
                    html.FormEnd();
                }
                else
                {
                    // The hidden "_" field is the one read back as the "_" context value when
                    // checking for a Go post.
                    html.Input("name=_; type=hidden");
                    html.FormEnd();
                    html.DivEnd();
                }

                // Create plug-in for client side errors displayer...

                if (form.ShowErrors)
                {
                    // ShowErrors is only read here, so whatever sets it must do so before Execute
                    // reaches this point.
                    html.Script("Y.Dralenex.plug('div.present-form-errors', 'PresentFormErrors');");
                }

                // Return the form object to the caller...

                return form;
            }
        }
    }
}
