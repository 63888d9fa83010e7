/*
 * Holds a template attribute's script together with its InitializePropertiesField, both fixed at
 * construction. It also defines a marker attribute that can be placed only on fields.
 */
using System;

namespace Dralenex.System
{
	public class TemplateAttributeValue
	{
		private Script _Script = null;

		internal TemplateAttributeValue(Script script, InitializePropertiesField initializePropertiesAttribute)
		{
			_Script = script;
			_InitializePropertiesField = initializePropertiesAttribute;
		}

		internal InitializePropertiesField InitializePropertiesField { get { return _InitializePropertiesField; } }
		private InitializePropertiesField _InitializePropertiesField = null;

		internal Script Script { get { return _Script; } }
	}

	/// <summary>
	/// Has no members, so only its presence on a field can be observed.
	/// </summary>
	[global::System.AttributeUsage(global::System.AttributeTargets.Field)]
	public class StaticTemplateAttributeAttribute : global::System.Attribute
	{
	}

}
