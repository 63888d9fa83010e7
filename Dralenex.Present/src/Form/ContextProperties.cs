using System;
using System.Linq;
using Dralenex.System;

namespace Dralenex.Present.Form
{
	///<summary>
	///<para>
	///	A <c>Context</c> tag defines hidden information that should be submitted with the form controls.
	///</para>
	///<para>
	///	The properties of the <c>Context</c> tag relates to a 
	///	specific item, which is the name of an attribute in <em>all other</em> 
	///	Present.Form tags. Setting this attribute for the context causes 
	///	the form to submit this value whenever the attribute is set for the
	///	tags.
	///</para>
	///<para>
	///	The most common case of this is when using <c>Upload</c> or <c>Upload2</c>
	///	to upload files. The form must have an <c>Upload</c> or <c>Upload2</c> 
	///	<c>Context</c> in order to submit the files to the main application.
	///	You can define several contexts
	///	with different names in order to separate different uploads from  
	///	each other.
	///</para>
	///<para>
	///	Additionally, you can specify an initial value. If the attribute
	///	already exists in the context, its value overrides the initial
	///	value.
	///</para>
	///	This form context creates a hidden field on the form with an
	///	initial value.
	///	<code class="XML">&lt;FormContext Identifier="SearchCriteria" InitialValue="Rows=25"/&gt;</code>
	///</summary>
	[Template( "Present.Form/Context" )]
	public class ContextProperties : TemplateProperties
	{
		///<summary>
		///	The name of the form context. Recommendation: use the same
		///	name as the template for which the context applies.
		///</summary>
		[RequiredTemplateAttribute]
		public Identifier Identifier;

		///<summary>
		///	A short description of the form context. This description
		///	can be used as a tooltip or in error messages.
		///</summary>
		///<remarks>
		///	Do not supply a period at the end of the description. All
		///	error messages handle this automatically.
		///</remarks>
		[OptionalTemplateAttribute]
		public string Description;

		///<summary>
		///	The initial value. If the attribute already exists in the
		///	context, the initial value is displarded. Otherwise,
		///	this value is added to the context as a hidden field on
		///	the generated HTML form.
		///</summary>
		[OptionalTemplateAttribute]
		public string InitialValue;

		///<summary>
		///	The extended (formatted) data type of the value as defined by <c>Dralenex.Select.Data.Type</c>.
		///	See Dralenex.Select.Data.Formatter.Format for information about the extended data type.
		///</summary>
		[OptionalTemplateAttribute]
		public string Type;

		///<summary>
		///	The value, which is set by the interpreter. This holds the same value as the attribute
		///	in the context, if the attribute exists, or otherwse <c>InitialValue</c>.
		///</summary>
		public object Value;

		///<summary>
		///	Default constructor.
		///</summary>
		public ContextProperties()
		{
		}

		///<summary>
		///	Interpreter of Present:Form:Context tags.
		///</summary>
		public sealed class Interpreter : TemplateInterpreter<ContextProperties>
		{
			///<summary>
			///	Interpret the Present.Form:Context template.
			///	
			///	It checks whether the context contains a value for tbe context's
			///	identifier. If so, the identifier tag's value attribute is set to this value;
			///	otherwise, if the identifier tag's InitialValue attribute is set, that value
			///	is used.
			///	
			///	<note type="note">
			///		In addition to supplying InitialValue as a template attribute,
			///		scripts can create context attributes with the same name as the
			///		context tag's identifier.
			///	</note>
			///</summary>
			///<param name="template">The template about to be interpreted.</param>
			///<param name="formContext">The template's properties.</param>
			///<param name="context">The execution context.</param>
			///<returns>The template's template interpreter properties, which are now replaced by the form element's properties.</returns>
			public override ContextProperties Execute( Template template, ContextProperties formContext, ITemplateContext context )
			{
				// The context value wins over InitialValue; a null context entry falls through, so
				// a script can override the initial value only by setting a non-null attribute.
				if( context[ (string) formContext.Identifier ] != null )
				{
					// The indexer is read a second time rather than cached; both reads use the
					// same identifier, so the value is the one just tested.
					formContext.Value = context[ (string) formContext.Identifier ];
				}
				else if( formContext.InitialValue != null )
				{
					// When neither source is set, Value keeps whatever it held before, which is
					// null for a freshly built properties object.
					formContext.Value = formContext.InitialValue;
				}

				// The same properties object is returned, now carrying Value for whatever renders
				// the hidden field.
				return formContext;
			}
		}
	}
}
