/*
 * Adds a lazy ConvertAll that casts each TemplateProperties in a sequence to a derived
 * TProperties; an element of another type throws InvalidCastException only when enumeration
 * reaches it.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using Dralenex.System._Configuration;

namespace Dralenex.System
{
	public static class TemplatePropertiesExtensionMethods
	{
		public static IEnumerable<TProperties> ConvertAll<TProperties>(this IEnumerable<TemplateProperties> propertiesEnumerator)
			where TProperties: TemplateProperties
		{
			foreach (TemplateProperties properties in propertiesEnumerator)
				yield return (TProperties) (object) properties;
		}
	}
}
