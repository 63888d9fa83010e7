/*
 * Writes typed values as attributes on an XML trace element. Numbers, booleans and strings are
 * formatted through ScriptValue.AsString, so the trace shows them as script text. Overloads for
 * nullable or reference types write nothing for null, which leaves the attribute out instead of
 * writing it empty. The plain value-type overloads always write.
 */
using System.Xml;

using Gurock.SmartInspect;

namespace Dralenex.System
{
	public static class ITraceableExtensions
	{
		public static void WriteTrace(this bool value, XmlTextWriter xml, string name)
		{
			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

		public static void WriteTrace(this bool? value, XmlTextWriter xml, string name)
		{
			if (!value.HasValue)
				return;

			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

		public static void WriteTrace(this DataType value, XmlTextWriter xml, string name)
		{
			if (value == null)
				return;

			// A DataType is written with its own ToString, not with the script formatting used by
			// the other overloads.
			xml.WriteAttributeString(name, value.ToString());
		}

		public static void WriteTrace(this decimal value, XmlTextWriter xml, string name)
		{
			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

		public static void WriteTrace(this decimal? value, XmlTextWriter xml, string name)
		{
			if (value == null)
				return;

			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

		public static void WriteTrace(this int value, XmlTextWriter xml, string name)
		{
			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

		public static void WriteTrace(this int? value, XmlTextWriter xml, string name)
		{
			if (value == null)
				return;

			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

		public static void WriteTrace(this double value, XmlTextWriter xml, string name)
		{
			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

		public static void WriteTrace(this double? value, XmlTextWriter xml, string name)
		{
			if (value == null)
				return;

			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

		public static void WriteTrace(this ScriptClosure value, XmlTextWriter xml, string name)
		{
			if (value == null)
				return;

			// A closure goes through Quote(true) instead of ScriptValue.
			xml.WriteAttributeString(name, value.Quote(true));
		}

		public static void WriteTrace(this string value, XmlTextWriter xml, string name)
		{
			if (value == null)
				return;

			xml.WriteAttributeString(name, new ScriptValue(value).AsString());
		}

	}
}
