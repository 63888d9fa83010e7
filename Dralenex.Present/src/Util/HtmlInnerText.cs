/*
 * Holds the text placed between an element's tags, either fixed or produced by a provider delegate
 * called on every read. It mirrors HtmlAttributeValue: it converts implicitly from a string or a
 * provider, reports IsDynamic, and reads AjaxTriggers from the provider method by reflection.
 */
using System;

namespace Dralenex.Present.Util
{
	// -- HtmlInnerText --------------------------------------------------------
	public sealed class HtmlInnerText
	{
		/// <summary>
		/// Each constructor sets only one of these; IsDynamic tests the provider.
		/// </summary>
		private string _Value;
		private HtmlInnerTextProvider _ValueProvider;

		public HtmlInnerText(string value)
		{
			_Value = value;
		}

		public HtmlInnerText(HtmlInnerTextProvider valueProvider)
		{
			_ValueProvider = valueProvider;
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlInnerText(string s)
		{
			return new HtmlInnerText(s);
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlInnerText(HtmlInnerTextProvider valueProvider)
		{
			return new HtmlInnerText(valueProvider);
		}

		// ---------------------------------------------------------------------
		public AjaxTriggersAttribute AjaxTriggers
		{
			// Valid only when IsDynamic; returns null if the provider method has no AjaxTriggers
			// tag.
			get { return (AjaxTriggersAttribute)Attribute.GetCustomAttribute(_ValueProvider.Method, typeof(AjaxTriggersAttribute)); }
		}

		// ---------------------------------------------------------------------
		public string DynamicMethodName
		{
			// The name of the provider method; it needs a dynamic value.
			get { return _ValueProvider.Method.Name; }
		}

		// ---------------------------------------------------------------------
		public string EncodedValue
		{
			// Returns Value with HTML markup characters encoded.
			get { return global::System.Net.WebUtility.HtmlEncode(Value); }
		}

		// ---------------------------------------------------------------------
		public bool IsDynamic
		{
			get { return _ValueProvider != null; }
		}

		// ---------------------------------------------------------------------
		public string Value
		{
			get 
			{ 
				// The provider is called on each read, so Value and EncodedValue read separately
				// may see different text.
				if (_ValueProvider != null)
					// Dynamic
					return _ValueProvider();
				else
					// Static
					return _Value; 
			}
		}

		// ---------------------------------------------------------------------
		public HtmlInnerTextProvider ValueProvider
		{
			get { return _ValueProvider; }
		}
		
		// ---------------------------------------------------------------------
		public void Write()
		{
		}
	}
}
