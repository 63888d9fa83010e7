/*
 * Two method attributes that carry string lists given where they are applied; HtmlAttributeValue
 * and HtmlInnerText read AjaxTriggers from their provider methods.
 */
using System;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Util
{
	// -- AjaxTriggersAttribute ------------------------------------------------
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class AjaxTriggersAttribute : Attribute
	{
		/// <summary>
		/// Holds the params array as passed; applying the attribute with no arguments gives an
		/// empty array.
		/// </summary>
		public readonly string[] ElementIDs;

		public AjaxTriggersAttribute(params string[] elementIDs)
		{
			ElementIDs = elementIDs;
		}
	}

	// -- AjaxSettingsAttribute ------------------------------------------------
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class AjaxSettingsAttribute : Attribute
	{
		public readonly string[] SettingNames;

		public AjaxSettingsAttribute(params string[] settingNames)
		{
			SettingNames = settingNames;
		}
	}
}
