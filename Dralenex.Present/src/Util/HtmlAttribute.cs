/*
 * Models one HTML attribute and its value for the writer. HtmlAttributeValue holds either a fixed
 * string or a provider delegate that is invoked on every read of Value. It converts implicitly
 * from common .NET and script types, and back to bool, int and string. HtmlAttribute splits a name
 * such as div.$color into tag, attribute and style parts, so a $ prefix makes the entry one
 * property of a tag's style attribute.
 */
using System;

using Dralenex.System;

namespace Dralenex.Present.Util
{
	// -- HtmlAttributeValue ---------------------------------------------------
	public class HtmlAttributeValue
	{
		/// <summary>
		/// Each constructor sets only one of these; IsDynamic tests the provider.
		/// </summary>
		private string _Value;
		private HtmlAttributeValueProvider _ValueProvider;

		public HtmlAttributeValue(string value)
		{
			_Value = value;
		}

		public HtmlAttributeValue(HtmlAttributeValueProvider valueProvider)
		{
			_ValueProvider = valueProvider;
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (string s)
		{
			return new HtmlAttributeValue(s);
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (bool b)
		{
			// A bool is stored as its ToString text, True or False, which the bool conversion and
			// IsEmpty compare against.
			return new HtmlAttributeValue(b.ToString());
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (int n)
		{
			return new HtmlAttributeValue(n.ToString());
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (decimal n)
		{
			// Decimal and DateTime text follow the current culture's formatting.
			return new HtmlAttributeValue(n.ToString());
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (DateTime d)
		{
			return new HtmlAttributeValue(d.ToString());
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (Script s)
		{
			return new HtmlAttributeValue(s.Quote(false));
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (ScriptClosure s)
		{
			return new HtmlAttributeValue(s.Quote(false));
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (ScriptValue v)
		{
			return new HtmlAttributeValue(v.Quote(false));
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue (Identifier i)
		{
			return new HtmlAttributeValue(i.Value);
		}

		// ---------------------------------------------------------------------
		public static implicit operator HtmlAttributeValue(HtmlAttributeValueProvider valueProvider)
		{
			return new HtmlAttributeValue(valueProvider);
		}

		// ---------------------------------------------------------------------
		public static implicit operator bool(HtmlAttributeValue value)
		{
			// Only the exact text True converts to true; any other value, including lower-case
			// true, gives false.
			return value.Value == Boolean.TrueString;
		}

		// ---------------------------------------------------------------------
		public static implicit operator int(HtmlAttributeValue value)
		{
			// Convert.ToInt32 gives 0 for a null Value and throws FormatException for non-numeric
			// text.
			return Convert.ToInt32(value.Value);
		}

		// ---------------------------------------------------------------------
		public static implicit operator string(HtmlAttributeValue value)
		{
			return value.Value;
		}

		// ---------------------------------------------------------------------
		public AjaxTriggersAttribute AjaxTriggers
		{
			// Reads the trigger list from the provider method's AjaxTriggers tag, or null if the
			// method has none; valid only when IsDynamic, since a static value has no provider.
			get { return (AjaxTriggersAttribute)Attribute.GetCustomAttribute(_ValueProvider.Method, typeof(AjaxTriggersAttribute)); }
		}

		// ---------------------------------------------------------------------
		public static HtmlAttributeValue Create(object o)
		{
			// null becomes an empty static value; other arguments are matched against the
			// convertible types in turn, and any other type, DateTime included, throws
			// ApplicationException.
			if (o == null)
				return (HtmlAttributeValue)"";
			if (o is string)
				return (HtmlAttributeValue)(string)o;
			else
			if (o is bool)
				return (HtmlAttributeValue)(bool)o;
			else
			if (o is int)
				return (HtmlAttributeValue)(int)o;
			else
			if (o is decimal)
				return (HtmlAttributeValue)(decimal)o;
			else
			if (o is Script)
				return (HtmlAttributeValue)(Script)o;
			else
			if (o is ScriptClosure)
				return (HtmlAttributeValue)(ScriptClosure)o;
			else
			if (o is ScriptValue)
				return (HtmlAttributeValue)(ScriptValue)o;
			else
			if (o is Identifier)
				return (HtmlAttributeValue)(Identifier)o;
			else
			if (o is HtmlAttributeValueProvider)
				return (HtmlAttributeValue)(HtmlAttributeValueProvider)o;
			else
				throw new ApplicationException("Type '" + o.GetType().ToString() + "' cannot be coverted to a HtmlAttributeValue.");
		}

		// ---------------------------------------------------------------------
		public string DynamicMethodName
		{
			get { return _ValueProvider.Method.Name; }
		}

		// ---------------------------------------------------------------------
		public bool IsDynamic
		{
			get { return _ValueProvider != null; }
		}

		// ---------------------------------------------------------------------
		public bool IsEmpty
		{
			// A false bool counts as empty, as do null and the empty string; for a dynamic value,
			// each comparison calls the provider again.
			get { return Value == null || Value == String.Empty || Value == Boolean.FalseString; }
		}

		// ---------------------------------------------------------------------
		public string Value
		{
			get 
			{ 
				// A dynamic value is recomputed on every access, so successive reads may differ.
				if (_ValueProvider != null)
					// Dynamic
					return _ValueProvider();
				else
					// Static
					return _Value; 
			}
		}

		// ---------------------------------------------------------------------
		public HtmlAttributeValueProvider ValueProvider
		{
			get { return _ValueProvider; }
		}
	}

	// -- HtmlAttribute --------------------------------------------------------
	public sealed class HtmlAttribute
	{
		/// <summary>
		/// This prefix after a tag name marks a style property, as in the div.$ entries that
		/// CellProperties builds.
		/// </summary>
		public const string StyleAttributePrefix = "$";

		private string _TagName;
		private string _AttributeName;
		private string _StyleName;
		private HtmlAttributeValue _Value;
		private string _Units;

		public HtmlAttribute(string name, HtmlAttributeValue value) : this(name, value, null)
		{
		}

		public HtmlAttribute(string name, HtmlAttributeValue value, string units)
		{
			// Only the first dot splits off the tag. For example, span.$font-size gives tag span,
			// attribute style and style name font-size, while href gives attribute href with no
			// tag.
			int dotPos = name.IndexOf(".");
			if (dotPos != -1)
			{
				_TagName = name.Substring(0, dotPos);
				name = name.Substring(dotPos + 1);
			};
			if (name.StartsWith(StyleAttributePrefix))
			{
				_StyleName = name.Substring(StyleAttributePrefix.Length);
				name = "style";
				// A style property needs a tag name, so $color on its own throws
				// InvalidOperationException.
				if (_TagName == null)
					throw new InvalidOperationException();
			};
			_AttributeName = name;
			_Value = value;
			// Missing units become the empty string, so the Units text is never null.
			_Units = (units != null) ? units : "";
		}

		public string AttributeName
		{
			get { return _AttributeName; }
		}

		public string StyleName
		{
			get { return _StyleName; }
		}

		public string TagName
		{
			get { return _TagName; }
		}

		public HtmlAttributeValue Units
		{
			// The stored string is wrapped by the implicit string conversion on each read.
			get { return _Units; }
		}
		
		public HtmlAttributeValue Value
		{
			get { return _Value; }
			set { _Value = value; }
		}

		public static implicit operator bool (HtmlAttribute attribute)
		{
			// These conversions read through Value, so a dynamic attribute is evaluated at the
			// moment of conversion.
			return attribute.Value;
		}

		public static implicit operator int (HtmlAttribute attribute)
		{
			return attribute.Value;
		}
		
		public static implicit operator string (HtmlAttribute attribute)
		{
			return attribute.Value;
		}
	}
}
