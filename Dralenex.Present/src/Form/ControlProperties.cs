using System;
using System.Collections.Generic;
using System.Linq;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	///<summary>
	///	Base class of all Present.Form controls.
	///</summary>
	public class ControlProperties : ElementProperties
	{
		///<summary>
		///	The identifier of this form input element, which
		///	must be unique within the form.
		///	To avoid name collisions, this value is always
		///	concatenated with the value of the context
		///	Present.Form.IdPrefix, which is the empty string by
		///	default and must be different for a second
		///	form on the same web page.
		///</summary>
		[RequiredTemplateAttribute]
		public Identifier Identifier;

		///<summary>
		///	A short description of the input, which appears next to the field
		///	unless the tag <c>Tag.PresentConfiguration</c>
		///	is used that suppresses the value. It should be a noun.
		///</summary>
		///<remarks>
		/// Do not provide a colon at the end of the description or start of the description:
		/// the property interpreter for this control always uses <c>{Identifier->DecamelCase}</c>
		/// so make sure that parameter identifiers can properly be converted by DecamelCase.
		///</remarks>
		[OptionalTemplateAttribute]
		public string Description;

		///<summary>
		///	A short text describing the purpose of the control.
		///	This appears in front of the control and cannot be
		///	suppressed.
		///</summary>
		///<remarks>
		/// Do not provide a colon at the end of the description or start of the description:
		/// the property interpreter for this control always uses <c>{Identifier->DecamelCase}</c>
		/// so make sure that parameter identifiers can properly be converted by DecamelCase.
		///</remarks>
		[OptionalTemplateAttribute]
		public string Label;

		///<summary>
		///	The initial value of this field. If the value has already been
		///	set in the <c>$Context</c>, this value is ignored.
		///</summary>
		///<remarks>
		/// If the value is a script, it must not begin with "{" and end with "}". 
		/// If the script begins with "{" and ends with "}", the braces are removed and the remaining script
		/// is interpreted as an expression. However, if the entire script is {}, the string "{}" itseln
		/// is interpreted as an expression of an empty array. Example:
		/// <code>InitialValue="'Value'"</code>
		/// <code>InitialValue="Dralenex.Select.Get('Parameters',Identifier)"</code>
		/// <code>InitialValue="{Project.MakeATitle(Data.Project)}"</code>
		///</remarks>
		[OptionalTemplateAttribute]
		public string InitialValue;

		///<summary>
		///	The 0-based index of the data entry that is shown in the control. If not specified, or
		///	if the value in the context is not a list of values, or if there are fewer values in the context
		///	than the 0-based index, it is ignored
		///</summary>
		[OptionalTemplateAttribute]
		public int? Index;


		///<summary>
		///	The requested data type of the control. The actual data type is contained
		///	in the <c>$Context</c> per identifier.
		///</summary>
		[OptionalTemplateAttribute]
		public string Type;

		///<summary>
		///	Indicates that the input can be added to the form. This property is
		///	calculated. If it doesn't have a value, it is set either to true if
		///	include contains this input's identifier; otherwise it is set to
		///	false.
		///</summary>
		[OptionalTemplateAttribute]
		public bool? Input;

		///<summary>
		///	A longer text describing the purpose of the control. This text appears
		///	as tooltip over the label.
		///</summary>
		[OptionalTemplateAttribute]
		public string Tooltip;

		///<summary>
		///	A link to static help describing use if this control.
		///	This property is calculated
		///	and initialized to what is contained in the configuration.
		///</summary>
		[OptionalTemplateAttribute]
		public string HelpLink;

		///<summary>
		///	Indicates that this field should be treated as a single value, not a list of values.
		///	This is the case for fields that have a single input but normally would be considered
		///	a list of values.
		///	
		///	For example, if an Input control has Scalar=>"true", and the Identifier is "UserName", and
		///	the value is '&lt;Scope=#&gt;Administrators', multiple handling keeps it that way. On the other
		///	hand, if Scalar is not set to true, the value would be changed to 
		///	"'&lt;Scope=#&gt;Administrators'" and thus the value would be treated as a list of scalars.
		///</summary>
		[OptionalTemplateAttribute]
		public bool? Scalar;

		///<summary>
		///	The actual id in the generated HTML code.
		///</summary>
		public string Id;

		///<summary>
		///	The actual value in the context.
		///</summary>
		public string Value;

		///<summary>
		///	Interprets a template.
		///	This method is usually called from a template interpreter.
		///	
		///	Initialize sets the Value attribute from the identifier's attribute in the context; if the context doesn't
		///	define this attribute, the value attribute is set from the initial value attribute.
		///</summary>
		///<param name="template">A template instance.</param>
		///<param name="context">A template context.</param>
		public override void Initialize( Template template, ITemplateContext context )
		{
			// Base initialization runs first so Identifier and the other template attributes are
			// populated before they are used below.
			base.Initialize( template, context );

			FormProperties form = (FormProperties) context[ "$Form" ];

			// Help lookup uses the bare Identifier, before the prefix is added further down, so
			// help file names never contain the form prefix.
			if( form != null && form.AutoHelp )
			{
				// Does this control have its own help?
				string path = context.Configuration.Settings[ "HelpFolder" ] + "/" + form.AutoHelpPrefix + "_" + (string) Identifier + ".htm";

				// A help file is linked only if the resource exists and the current user is
				// authorized for it; otherwise the generic file is tried.
				if( context.Configuration.Resources[ path ] != null
					&& context.Configuration.AccessControl.IsAuthorized( context.Configuration, path, context.User ) )
				{
					// A form-specific file such as "Help/Orders_Amount.htm" takes precedence over
					// the generic "Help/Amount.htm".
					HelpLink = path;
				}
				else
				{
					// Is there a generic help for this identifier, regardless of current form?
					path = context.Configuration.Settings[ "HelpFolder" ] + "/" + (string) Identifier + ".htm";

					if( context.Configuration.Resources[ path ] != null
						&& context.Configuration.AccessControl.IsAuthorized( context.Configuration, path, context.User ) )
					{
						HelpLink = path;
					}
				}
			}

			string idPrefix = (string) context[ "$IDPrefix" ];
			// The prefix is applied after help lookup and before every later use, so the Input
			// check, the context lookup and the submitted name all use the prefixed identifier.
			Identifier = (Identifier) (idPrefix + (string) Identifier);

			// The colon is appended here, which is why Description must not end with one; a null
			// Description gives the label ":".
			Label = Label ?? Description + ":";
			// With AutoInput, the field is shown when the Input list contains this identifier or
			// Input is unset; a non-boolean result counts as false. Without AutoInput, Input stays
			// null, and null is rendered as visible.
			Input = Input ?? ( form != null && form.AutoInput ? ScriptInterpreter.Evaluate( "{List.Contains(Input, '" + (string) Identifier + "') or Input = null}", context ).AsBool() ?? false : (bool?) null );
			Id = "present-control-" + context.Configuration.NextId;


			// Read by the prefixed identifier, so two forms with different prefixes do not share
			// values.
			object value = context[ (string) Identifier ];

			if( value == null )
			{
				Value = InitialValue;
			}
			else if( value is Script )
			{
				// A script value is evaluated to a single string only when Scalar is true;
				// otherwise it is quoted so it is treated as a list of scalars.
				Value = ( Scalar ?? false ) ? ScriptInterpreter.Evaluate( (Script) value, context ).AsString() : ( (Script) value ).Quote();
			}
			else if( value is ScriptValue )
			{
				Value = ( (ScriptValue) value ).AsString();
			}
			else
			{
				Value = value.ToString();
			}
		}

		///<summary>
		///	Returns the current field value as signed HtmlAttributeValue.
		///</summary>
		///<param name="context">The run-time context.</param>
		///<returns>The field's value.</returns>
		public HtmlAttributeValue GetValue( ITemplateContext context )
		{
			object value = null;

			if( context[ (string) Identifier ] != null )
			{
				value = context[ (string) Identifier ];

				if( Index != null )
				{
					if( value is Script )
					{
						// A script is quoted and split on commas so that Index can select one
						// entry from it.
						value = ( (Script) value ).Quote().Split( ',' );
					}

					List<ScriptValue> list = new ScriptValue( value ).AsList();

					// An Index at or beyond the list length yields null rather than an exception;
					// for Index 2 a three-entry list returns its last entry.
					if( list.Count > Index )
					{
						value = list[ Index ?? 0 ];
					}
					else
					{
						value = null;
					}
				}
			}
			else if( InitialValue != null )
			{
				// InitialValue is used only when the context has no value; an out-of-range Index
				// still yields null, not InitialValue.
				value = InitialValue;
			}

			return HtmlAttributeValue.Create( value );
		}
	}
}
