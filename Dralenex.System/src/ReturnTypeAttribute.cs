/*
 * Method attribute that records a script type name and, optionally, a namespace for property
 * functions, which stays null when the one-argument constructor is used.
 */
using System;

namespace Dralenex.System
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ReturnTypeAttribute : Attribute
	{
		public readonly string ScriptType;
		public readonly string PropertyFunctionsNamespace;

		public ReturnTypeAttribute(string scriptType)
		{
			this.ScriptType = scriptType;
		}

		public ReturnTypeAttribute(string scriptType, string propertyFunctionsNamespace)
		{
			this.ScriptType = scriptType;
			this.PropertyFunctionsNamespace = propertyFunctionsNamespace;
		}
	}
}
