/*
 * Turns a template into result objects. An ordinary template comes back as
 * QueryTemplateProperties, pairing the template with its prepared properties. An iterator template
 * runs its children once per item through fresh QueryTemplateInterpreter instances and returns the
 * collected results in IteratedQueryTemplateProperties. The scope and trace set up by Prepare are
 * released in finally on every exit.
 */
using Dralenex.System;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Dralenex.System
{
	public sealed class QueryTemplateInterpreter : TemplateInterpreter
	{
		public class QueryTemplateProperties : TemplateProperties
		{
			public Template Template;
			public TemplateProperties Properties;
		}
		
		public class IteratedQueryTemplateProperties : TemplateProperties, IEnumerable<TemplateProperties>
		{
			public List<TemplateProperties> Results;
		
			public IteratedQueryTemplateProperties()
			{
				this.Results = new List<TemplateProperties>();
			}

			public IEnumerator<TemplateProperties> GetEnumerator()
			{
				foreach (TemplateProperties properties in this.Results)
				{
					yield return properties;
				}
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}
		}
		
		public override TemplateProperties Execute(Template template, ITemplateContext context)
		{
			TemplateProperties properties = null;
			TemplateContextScope iterator_scope = null;
			bool tracing = false;
			try
			{
				// Unlike IteratorInterpreter, this ignores the result of Prepare, so execution
				// continues even when Prepare returns false.
				this.Prepare(template, context, ref properties, ref iterator_scope, ref tracing);
				if (properties is IteratorProperties)
				{
					IteratorProperties iterator_properties = (IteratorProperties) properties;
					Type iterated_type = null;
					// The last interface that extends IIteratedProperties wins; if none does, the
					// template yields null.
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
						// Results go into a new object rather than into the iterator's own
						// Results, so the prepared properties are left unchanged.
						QueryTemplateInterpreter.IteratedQueryTemplateProperties iterated_results = new QueryTemplateInterpreter.IteratedQueryTemplateProperties();
						
						// Only establish a new iterator scope if we're not already sharing a scope.
						if (iterator_scope == null)
							iterator_scope = context.BeginScope();

						if (iterator_properties.Items != null)
						{
							int i = 1;
							// The index is one-based: items ["a", "b"] bind index 1 and then 2
							// before each run of the children.
							foreach (string item in iterator_properties.Items)
							{
								if (iterator_properties.IndexIdentifier != null)
									iterator_scope[iterator_properties.IndexIdentifier] = i;

								iterator_scope[iterator_properties.ItemIdentifier] = item;

								iterated_results.Results.AddRange(this.ExecuteChildren(iterated_type, template, context, new QueryTemplateInterpreter()));

								i++;
							}
						}
						
						return iterated_results;
					}
					else
					{
						return null;
					}
				}
				
				// A null properties value from Prepare also lands here, giving a wrapper whose
				// Properties is null.
				return new QueryTemplateProperties() { Properties = properties, Template = template };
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
