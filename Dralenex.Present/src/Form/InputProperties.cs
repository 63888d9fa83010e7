using System;
using System.Linq;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	public class InputProperties : ControlProperties
	{
		///<summary>
		///	The number of EM units to which to indent the entire control from the left edge
		///	of tihis element's parent element.
		///</summary>
		[OptionalTemplateAttribute]
		public int Indent;

		///<summary>
		///	Indicates that this control should not have a small box to its left. This is the
		///	the case for controls whose contents can reasonably assumed to never be more than on
		///	one line, such as a Date field.
		///</summary>
		[OptionalTemplateAttribute]
		public bool? Inline;


		///<summary>
		///	Indicates that the calculated value should not be submitted with the form.
		///	If all contents of the form is changed, this value should be blank.
		///</summary>
		[OptionalTemplateAttribute]
		public bool ReadOnly;

		///<summary>
		///	Indicates that a control can support auto-complete. By default,
		///	auto-complete is on for controls that do. You can set this to
		///	a script that evaluates to false in order to discourage browser
		///	auto-complete.
		///</summary>
		[OptionalTemplateAttribute]
		public bool AutoComplete = true;

		///<summary>
		///	Initializes a properties object after the contents has been parsed.
		///	This ensures that all required values are set and consistent.
		///	This function adds the form identifier prefix to the input's identifier.
		///	Therefore, this function changes the data in the element's properties.
		///</summary>
		///<param name="template">The template being interpreted.</param>
		///<param name="context">The script execution context.</param>
		public override void Initialize( Template template, ITemplateContext context )
		{
			base.Initialize( template, context );

			FormProperties form = (FormProperties) context[ "$Form" ];

			if( form != null && form.Style != null && form.Style.Equals( "Dialog", global::System.StringComparison.OrdinalIgnoreCase ) )
			{
				// Dialog forms default to non-inline controls, which makes Write place the input
				// in a block wrapper unless Inline was set explicitly.
				Inline = Inline ?? false;
			}
		}

		///<summary>
		///	Formats the control into HTML code. This function formats 
		///	the generic component and relies on subclasses to
		///	implement the real input control.
		///</summary>
		///<param name="context">The template context.</param>
		///<param name="html">The HTML stream to which the code is added.</param>
		///<param name="controlClass">The control's class, which begins with the word "-". To get the full class name, the class is concatenated with the the string "present-control".</param>
		///<param name="help">The help properties or, if help is suppressed, null.</param>
		///<param name="remove">Indicates that the user should be able to remove this control.</param>
		///<param name="multiline">Indicates that the control should be shown as multi-line text.</param>
		public void Write( ITemplateContext context, HtmlWriter html, string controlClass, HelpProperties help, bool remove, bool multiline )
		{
			Write( context, html, controlClass, null, null, help, remove, multiline );
		}

		///<summary>
		///	Formats the control into HTML code. This function formats 
		///	the generic component and relies on subclasses to
		///	implement the real input control.
		///</summary>
		///<param name="context">The template context.</param>
		///<param name="html">The HTML stream to which the code is added.</param>
		///<param name="controlClass">The control's class, which begins with the word "-". To get the full class name, the class is concatenated with the the string "present-control".</param>
		///<param name="help">The help properties or, if help is suppressed, null.</param>
		///<param name="builder">The properties for the builder or null, if there is none.</param>	
		///<param name="remove">Indicates that the user should be able to remove this control.</param>
		///<param name="multiline">Indicates that the control should be shown as multi-line text.</param>
		public void Write( ITemplateContext context, HtmlWriter html, string controlClass, BuilderProperties builder, HelpProperties help, bool remove, bool multiline )
		{
			Write( context, html, controlClass, null, builder, help, remove, multiline );
		}

		///<summary>
		///	Formats the control into HTML code. This function formats 
		///	the generic component and relies on subclasses to
		///	implement the real input control.
		///</summary>
		///<param name="context">The template context.</param>
		///<param name="html">The HTML stream to which the code is added.</param>
		///<param name="controlClass">The control's class, which begins with the word "-". To get the full class name, the class is concatenated with the the string "present-control".</param>
		///<param name="options">A cursor of the source of the option data. If null, there are no options.</param>
		///<param name="help">The help properties or, if help is suppressed, null.</param>
		///<param name="remove">Indicates that the user should be able to remove this control.</param>
		///<param name="multiline">Indicates that the control should be shown as multi-line text.</param>
		public void Write( ITemplateContext context, HtmlWriter html, string controlClass, DataCursor options, HelpProperties help, bool remove, bool multiline )
		{
			Write( context, html, controlClass, options, null, help, remove, multiline );
		}

		///<summary>
		///	Formats the control into HTML code. This function formats 
		///	the generic component and relies on subclasses to
		///	implement the real input control.
		///</summary>
		///<param name="context">The template context.</param>
		///<param name="html">The HTML stream to which the code is added.</param>
		///<param name="controlClass">The control's class, which begins with the word "-". To get the full class name, the class is concatenated with the the string "present-control".</param>
		///<param name="options">A cursor of the source of the option data. If null, there are no options.</param>
		///<param name="builder">The properties for the builder or null, if there is none.</param>
		///<param name="help">The help properties or, if help is suppressed, null.</param>
		///<param name="remove">Indicates that the user should be able to remove this control.</param>
		///<param name="multiline">Indicates that the control should be shown as multi-line text.</param>
		public void Write( ITemplateContext context, HtmlWriter html, string controlClass, DataCursor options, BuilderProperties builder, HelpProperties help, bool remove, bool multiline )
		{
			HttpHtmlWriter httpHtml = (HttpHtmlWriter) context[ "$HttpHtmlWriter" ];
			FormProperties form = (FormProperties) context[ "$Form" ];

			// Null attribute values are passed for omission; a null Input renders the control
			// visible and only an explicit false hides it.
			html.DivBeg( "id=?; class=?; div.$display=?; div.data-description=?; div.data-initialvalue=?", 
				Id,
				( "present-control " + ( HttpRequestStatic.IFrame ?? "" ) ).Trim() + ( controlClass != null ? " present-control" + controlClass : "" ),
				Input ?? true ? null : "none",
				Description,
				InitialValue
			);

			// The open divs here are closed in reverse order at the end of the method, so every
			// added DivBeg needs a matching DivEnd.
			html.DivBeg( "" );

			if( Indent > 0 )
			{
				html.DivBeg( "class=-indent; div.$width=?em", Indent );
				html.DivEnd();
			}

			// The label's "for" target is the next generated id, which the WriteInput overrides
			// are expected to assign to the input element.
			string labelFor = html.GetNextId( Id );
			// form is dereferenced without a null check, so this overload requires a "$Form" in
			// the context.
			WriteLabel( html, labelFor, form.LabelWidth );
			// Block layout applies only outside toolbar mode and only when Inline is explicitly
			// false; a null Inline stays inline.
			bool block = !Toolbar && Inline != null && !Inline.Value;

			if( block )
			{
				html.DivBeg( "class=-blockinput" );
			}

			html.DivBeg( "class=-input; div.$vertical-align=?", multiline ? "top" : null );

			if( options == null )
			{
				// The builder's Required flag is passed as hiddenValue, so the hidden field's
				// value comes from elsewhere only for a required builder.
				WriteInput( context, html, labelFor, builder != null && builder.Required );
			}
			else
			{
				WriteInput( context, html, labelFor, options );
			}

			if( builder != null )
			{
				html.DivBeg( "div.$display=inline" );
				html.Button(
					new HtmlInnerText( "..." ),
					"button.type=button; button.class=present-button -build; button.$padding=0px 2px; button.$margin-left=2px; button.$margin-right=0px"
				);

				builder.Write( context, html );
				html.DivEnd();
			}

			// Close the input div
			html.DivEnd();

			// The remove icon sits outside the input div but inside the block wrapper, keeping it
			// on the input's row.
			if( remove )
			{
				html.DivBeg( "id=?; class=-remove", html.GetNextId( Id ) );
				html.Image( "src=~/images/remove_toolbar.gif; height=8; width=9" );
				html.DivEnd();
			}

			if( block )
			{
				html.DivEnd();
			}

			if( help != null )
			{
				WriteHelp( html, help.Value, builder != null );
			}

			// Close the internal div inside the cell
			html.DivEnd();

			// Close the control's div.
			html.DivEnd();
		}

		///<summary>
		///	Writes an input field that is an hidden input field with a read only display field that shows the
		///	same text. 
		///</summary>
		///<param name="context">The execution context.</param>
		///<param name="html">The HTML document.</param>
		///<param name="input">The input.</param>
		///<param name="width">The number of columns that the fild should be wide, or null if the width should be calclated automatically.</param>
		///<param name="password">Indicates whether the field should hide its content.</param>
		///<param name="builder">The path to a script that returns the field content (a Javascript).</param>
		///<param name="formatter">The formatter name to use for the field content.</param>
		///<param name="help">The help found in the control properties.</param>
		public void Write( ITemplateContext context, HtmlWriter html, InputProperties input, int? width, bool password, BuilderProperties builder, object formatter, HelpProperties help )
		{
			FormProperties form = (FormProperties) context[ "$Form" ];

			// A fresh id is drawn for the passed input each call, replacing any id set during
			// Initialize.
			input.Id = "present-control-" + context.Configuration.NextId;
			HtmlAttributeValue value = input.GetValue( context );

			html.DivBeg( "id=?; class=?; div.$display=?; tabindex=0", input.Id, ( "present-control " + ( HttpRequestStatic.IFrame ?? "" ) ).Trim() + " tab", input.Input ?? true ? null : "none" );

			html.DivBeg( "" );

			// Suffixing a generated id keeps the label target unique when the same input is
			// written more than once.
			string labelFor = input.Id + "-" + html.GetNextId();
			WriteLabel( html, labelFor );

			// Upload controls write their own input; every other control gets the display, edit
			// and hidden value fields below.
			if( input is Upload2Properties || input is UploadProperties )
			{
				input.WriteInput( context, html, labelFor, false );
			}
			else
			{
				html.DivBeg( "class=-border" );
				html.LabelHtml( "&nbsp;", "class=-display" );

				if( builder != null )
				{
					html.DivBeg( "class=-build; tabindex=0" );

					html.Image( "src=~/images/bullet_arrow_down.png; height=8; width=9" );

					html.DivEnd();
				}

				html.DivEnd();

				html.DivBeg( "class=-remove; tabindex=0" );
				html.Image( "src=~/images/remove_toolbar.gif; height=8; width=9" );
				html.DivEnd();

				// The visible edit box has no name, so only the hidden field below is submitted
				// with the form.
				html.Input( "id=?; class=-edit; type=?; input.$display=none; autocomplete=?", labelFor, !password ? "text" : "password", AutoComplete ? "on" : "off"  );
				// The submitted name is the prefixed identifier, so the posted key matches what
				// Initialize reads from the context.
				html.Input( "name=?; class=-value; type=hidden; value=?", (string) input.Identifier, value );

				if( builder != null )
				{
					// The builder panel is placed far off-screen and hidden; data-type is the
					// builder's class name without "Properties".
					html.DivBeg( "class=?; div.$display=none; div.$position=absolute; div.$top=-10000px; div.$left=-10000px; data-type=?", ( "present-control-builder " + ( HttpRequestStatic.IFrame ?? "" ) ).Trim(), builder.GetType().Name.Replace( "Properties", "" ) );

					html.DivBeg( "class=-configuration; div.$display=none");
					// Generate Json with builder.Properties
					html.Write( HttpUtility.HtmlEncode( Json.ToJson( builder.Properties ) ) );

					html.DivEnd();

					html.DivBeg( "class=-menu" );

					html.DivBeg( "class=-replace; tabindex=0" );
					html.Image( "src=~/images/replace_builder.gif; height=10; width=9" );
					html.DivEnd();

					html.DivEnd();

					html.DivBeg( "class=-content dock" );
					html.DivEnd();

					html.DivEnd();
				}
			}

			if( help != null )
			{
				WriteHelp( html, help.Value, builder != null );
			}

			html.DivEnd();
			html.DivEnd();
		}

		///<summary>
		///	Formats the help for a control.
		///</summary>
		///<param name="html">The HTML writer.</param>
		///<param name="help">The help text to format if it exists.</param>
		///<param name="builder">True if there is a builder control near the help control.</param>
		public virtual void WriteHelp( HtmlWriter html, string help, bool builder )
		{
			// YUI 2 layout uses table cells; an empty cell comes first, and an extra one follows
			// when a builder is present, to keep column counts aligned.
			if( html.YuiVersion == 2 )
			{
				html.TableCellBeg( "" );
				html.TableCellEnd();

				html.TableCellBeg( "" );
				html.DivBeg( "class=form-control-help" );
				html.SpanHtml( help, "class=form-control-help" );
				html.DivEnd();
				html.TableCellEnd();

				if( builder )
				{
					html.TableCellBeg( "" );
					html.TableCellEnd();
				}
			}
			else
			{
				html.DivBeg( "class=-help" );
				html.SpanHtml( help, "class=-help" );
				html.DivEnd();
			}
		}

		///<summary>
		///	Writes the input control. This function defers to the implementation in
		///	InputControlProperties.
		///</summary>
		///<param name="context">The template context object.</param>
		///<param name="html">The HTML page being written.</param>
		///<param name="id">The ID to be assigned to the input control.</param>
		///<param name="hiddenValue">If true, then the value of the hidden field is another's value property; otherwise, the value of the hidden field is the input's value property.</param>
		public virtual void WriteInput( ITemplateContext context, HtmlWriter html, string id, bool hiddenValue )
		{
		}

		///<summary>
		///	Writes the input control with options (such as for a combo box). This function defers to the implementation in
		///	InputControlProperties.
		///</summary>
		///<param name="context">The template context object.</param>
		///<param name="html">The HTML page being written.</param>
		///<param name="id">The ID to be assigned to the input control.</param>
		///<param name="options">A cursor for the list of option tags.</param>
		public virtual void WriteInput( ITemplateContext context, HtmlWriter html, string id, DataCursor options )
		{
		}

		///<summary>
		///	Writes the label for an input control.
		///</summary>
		///<param name="html">The HTML document.</param>
		///<param name="for">The form control associated with this label.</param>
		public void WriteLabel( HtmlWriter html, string @for )
		{
			WriteLabel( html, @for, null );
		}

		///<summary>
		///	Writes the label for an input control.
		///</summary>
		///<param name="html">The HTML document.</param>
		///<param name="for">The form control associated with this label.</param>
		///<param name="width">The width of the label, which overrides the form's label width.</param>
		public virtual void WriteLabel( HtmlWriter html, string @for, int? width )
		{
			if( html.YuiVersion == 2 )
			{
				html.TableCellBeg( "td.class=form-label" );
				html.DivBeg( "class=form-label" );

				if( HelpLink != null )
				{
					// With a help link the label becomes an anchor that opens in a new window and
					// loses its "for" association with the input.
					html.Anchor( new HtmlInnerText( Label ), "class=form-label; href=?; target=_blank; title=?", Root.AppendPath( HelpLink ), Tooltip );
				}
				else
				{
					html.Label( new HtmlInnerText( Label ), "for=?; class=form-label; title=?", @for, Tooltip );
				}

				html.DivEnd();
				html.TableCellEnd();
			}
			else
			{
				// A width of -1 or toolbar mode gives an automatic width; a null width also lands
				// in the first branch, writing a null width value.
				if( ( width != -1 || width == null ) && !Toolbar )
				{
					html.DivBeg( "class=-label; div.$width=?em", width );
				}
				else
				{
					html.DivBeg( "class=-label; div.$width=auto" );
				}

				html.SpanHtml( "&bull;", "class=-label-caret" );

				if( HelpLink != null )
				{
					html.Anchor( new HtmlInnerText( Label ), "href=?; target=_blank; title=?", Root.AppendPath( HelpLink ), Tooltip );
				}
				else
				{
					html.Label( new HtmlInnerText( Label ), "for=?; title=?", @for, Tooltip );
				}

				html.DivEnd();
			}
		}

		///<summary>
		///	Writes the table cell that surrounds the dot, which acts as a vertical margin between odd/even rows.
		///</summary>
		///<param name="html">The HTML document.</param>
		///<param name="trClass">The optional style class of the surrounding row.</param>
		public virtual void WriteMargin( HtmlWriter html, string trClass )
		{
			// Margin cells exist only in the YUI 2 table layout; other versions write nothing.
			if( html.YuiVersion == 2 )
			{
				html.TableCellBeg( "tr.class=?; td.class=form-margin", trClass );
				html.DivBeg( "class=form-margin" );
				html.SpanHtml( "&#9679;", "class=form-margin" );
				html.DivEnd();
				html.TableCellEnd();
			}
		}
	}
}
