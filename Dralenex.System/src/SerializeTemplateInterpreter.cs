/*
 * Writes a template's prepared properties as XML and fills their child-template fields. Each child
 * runs with a nested serializer on the same writer, so child elements nest inside the parent. The
 * root element is written only when requested, while nested serializers always write theirs.
 */
using Dralenex.System;
using System;
using System.Collections;
using System.Xml;

namespace Dralenex.System
{
	public sealed class SerializeTemplateInterpreter : TemplateInterpreter
	{
		private XmlTextWriter _Xml;
		private bool _WriteRootElement;
		
		public SerializeTemplateInterpreter()
		{
		}
		
		public SerializeTemplateInterpreter(XmlTextWriter xml, bool writeRootElement)
		{
			this._Xml = xml;
			this._WriteRootElement = writeRootElement;
		}

		public override TemplateProperties Execute(Template template, ITemplateContext context)
		{
			TemplateProperties properties = null;
			TemplateContextScope iterator_scope = null;
			bool tracing = false;
			try
			{
				this.Prepare(template, context, ref properties, ref iterator_scope, ref tracing);

				if (properties != null)
				{
					if (this._WriteRootElement)
						this._Xml.WriteStartElement(template.Name);
					
					properties.WriteTraceAttributes(this._Xml);
					
					// GetFields returns public fields only. Each field typed as List<T> of a
					// TemplateProperties subclass, or typed as such a subclass itself, is filled
					// from the child templates.
					foreach (global::System.Reflection.FieldInfo propertiesField in template.PropertiesType.GetFields())
					{
						if (propertiesField.FieldType.IsGenericType
							&& propertiesField.FieldType.GetGenericTypeDefinition() == typeof(global::System.Collections.Generic.List<>)
							&& propertiesField.FieldType.GetGenericArguments()[0].IsSubclassOf(typeof(TemplateProperties)))
						{
							// A new list of the field's exact type is built through its
							// parameterless constructor and replaces whatever the field held.
							IList objects = (IList) propertiesField.FieldType.GetConstructor(Type.EmptyTypes).Invoke(null);
							foreach (TemplateProperties childProperties in this.ExecuteChildren(propertiesField.FieldType.GetGenericArguments()[0],
								template, context, new SerializeTemplateInterpreter(this._Xml, true)))
							{
								objects.Add(childProperties);
							}
							
							propertiesField.SetValue(properties, objects);
						}
						else if (propertiesField.FieldType.IsSubclassOf(typeof(TemplateProperties)) && !propertiesField.IsStatic)
						{
							propertiesField.SetValue(properties, this.ExecuteChild(propertiesField.FieldType,
								template, context, new SerializeTemplateInterpreter(this._Xml, true)));
						}
					}

					if (this._WriteRootElement)
						this._Xml.WriteEndElement();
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
