/*
 * Fills a template's properties object by reflection. After Prepare yields the root properties,
 * each public field typed as a List of a TemplateProperties subclass gets a new list filled from
 * ExecuteChildren. Each instance field typed as a TemplateProperties subclass gets the result of
 * ExecuteChild. A properties object implementing IFinalizeDataTemplateProperties then gets one
 * last pass. Tracing and the context scope that Prepare opened are closed in the finally block,
 * even when a child throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Dralenex.System
{
	/// <summary>
	/// Execute a data template to try to load back-end business object properties.
	/// </summary>
	public sealed class DataTemplateInterpreter : TemplateInterpreter
	{
		/************************************************************************************************************************************************************************************************************
		/// <summary>
		/// Execute a data template to retrieve data from a back-end business object.
		/// </summary>
		/************************************************************************************************************************************************************************************************************/
		public override TemplateProperties Execute(Template template, ITemplateContext context)
		{
			TemplateProperties properties = null;
			TemplateContextScope contextScope = null;
			bool traced = false;
			//
			try
			{
				// Prepare sets all three refs; when it leaves properties null the field pass is
				// skipped but the cleanup below still runs.
				this.Prepare(template, context, ref properties, ref contextScope, ref traced);
				if (properties != null)
				{
					foreach (FieldInfo property in template.PropertiesType.GetFields())
						if (property.FieldType.IsGenericType && property.FieldType.GetGenericTypeDefinition() == typeof(List<>) && property.FieldType.GetGenericArguments()[0].IsSubclassOf(typeof(TemplateProperties)))
						{
							// The list is built from the field's own closed List type through its
							// parameterless constructor, so its element type always matches the
							// field.
							IList items = (IList)property.FieldType.GetConstructor(Type.EmptyTypes).Invoke(null);
							foreach (TemplateProperties item in this.ExecuteChildren(property.FieldType.GetGenericArguments()[0], template, context, this))
								items.Add(item);
							property.SetValue(properties, items);
						}
						else if (property.FieldType.IsSubclassOf(typeof(TemplateProperties)) && !property.IsStatic)
							property.SetValue(properties, this.ExecuteChild(property.FieldType, template, context, this));
					// Finalize runs only after every child field is assigned, so it sees the
					// complete object.
					if (properties is IFinalizeDataTemplateProperties)
						((IFinalizeDataTemplateProperties)properties).Finalize(template, context);
				}
			}
			finally
			{
				if (traced)
					this.EndTrace(template);
				if (contextScope != null)
					contextScope.Dispose();
			}
			return properties;
		}
	}
}
