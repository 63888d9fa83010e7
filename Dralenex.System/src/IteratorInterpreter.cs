/*
 * Runs a template's children once for each item of its IteratorProperties. Before each run it
 * binds the item, and an optional one-based index, into a template context scope, and it appends
 * each run's results to the properties' Results. Prepare must return true first, or the result is
 * null. On every exit the scope is disposed and any trace is ended, whether Prepare supplied the
 * scope or it was begun here.
 */
using Dralenex.System;
using System;

namespace Dralenex.System
{
	public class IteratorInterpreter : TemplateInterpreter
	{
		public sealed override TemplateProperties Execute(Template template, ITemplateContext context)
		{
			TemplateProperties properties = null;
			TemplateContextScope iterator_scope = null;
			bool tracing = false;
			try
			{
				if (!this.Prepare(template, context, ref properties, ref iterator_scope, ref tracing))
					return null;
				
				IteratorProperties iterator_properties = (IteratorProperties) properties;
				Type iterated_type = null;
				// Picks the interface on the properties type that itself extends
				// IIteratedProperties. The break leaves only the inner loop, so if several
				// interfaces match, the last one wins.
				foreach (Type interface_type in properties.GetType().GetInterfaces())
				{
					foreach (Type interface_interface_type in interface_type.GetInterfaces())
					{
						if (interface_interface_type == typeof(IIteratedProperties))
						{
							iterated_type = interface_type;
							break;
						}
					}
				}
				
				if (iterated_type != null)
				{
					// Only establish a new iterator scope if we're not already sharing a scope.
					if (iterator_scope == null)
						iterator_scope = context.BeginScope();

					if (iterator_properties.Items != null)
					{
						int i = 1;
						foreach (string item in iterator_properties.Items)
						{
							if (iterator_properties.IndexIdentifier != null)
								iterator_scope[iterator_properties.IndexIdentifier] = i;

							iterator_scope[iterator_properties.ItemIdentifier] = item;

							iterator_properties.Results.AddRange(this.ExecuteChildren(iterated_type, template, context));

							i++;
						}
					}
				}

				return properties;
			}
			finally
			{
				if (tracing)
					this.EndTrace(template);

				if (iterator_scope != null)
					iterator_scope.Dispose();
			}
		}
	}
}
