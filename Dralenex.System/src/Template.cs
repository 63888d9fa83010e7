/*
 * Describes one template and turns it into properties objects: its name, source, When/Access/Trace
 * scripts, attribute scripts, nested template lists and the properties type it produces. The
 * nested Initializer fills the fields. Prepare then builds a prototype properties object by
 * evaluating single-instruction attribute scripts once, and records which attributes still need
 * evaluating per call. CreateProperties depends on Prepare having run, because it iterates
 * _InitializeAttributes, which only Prepare assigns. It hands the prototype and its recorded
 * exceptions to the CreateProperties delegate, evaluates the remaining scripts against the
 * context, and can log the resulting values.
 */
using System;
using System.Web;
using System.Net.Mail;
using System.Configuration;
using System.Configuration.Provider;
using System.Configuration.Internal;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Web.Security;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using SI = Gurock.SmartInspect;
using Ionic.Zip;
using PostSharp.Aspects;

namespace Dralenex.System
{
	public sealed class Template :
		ImmutableObjectWithInitializer,
		IDralenexExceptionContext
	{
		private String _Name;
		private Script _When;
		private Script _Access;
		private Script _Trace;
		private Dictionary<String, TemplateAttributeValue> _Attributes;
		/// <summary>
		/// Names of attributes not baked into the prototype, in dictionary enumeration order;
		/// CreateProperties evaluates each of them on every call.
		/// </summary>
		private List<String> _InitializeAttributes;
		private List<Template> _ScriptTemplates;
		private List<Template> _WatchTemplates;
		private List<Template> _TraceTemplates;
		private List<Template> _CheckTemplates;
		private List<Template> _ChildTemplates;
		/// <summary>
		/// Script for the template's own value, applied under the name "(Value)"; Prepare sets it
		/// to null once it has been applied to the prototype.
		/// </summary>
		private TemplateAttributeValue _Value;
		private Type _PropertiesType;
		private CreateProperties _CreateProperties;
		private ITemplateInterpreter _Interpreter;
		private String _Source;
		private TemplateProperties _PropertiesPrototype;
		/// <summary>
		/// Maps each prototyped field to the exception its property getter threw on the prototype,
		/// or to null when the getter did not throw or the field is not private.
		/// </summary>
		private Dictionary<FieldInfo, Exception> _PropertiesPrototypeExceptions;

		public Template()
		{
		}

		/// <summary>
		/// The base class's CreateInitializer goes through _CreateInitializer below, so the cast to
		/// the nested Initializer holds.
		/// </summary>
		public Template(out Initializer initializer)
		{
			initializer = (Initializer)CreateInitializer();
		}

		internal Script Access
		{
			get { return _Access; }
		}

		/// <summary>
		/// A lone "*" in the list means every extension, so nothing more is added once the list is
		/// in that state.
		/// </summary>
		private void _AddExtensions(List<String> extensions)
		{
			if (extensions.Count == 1 && extensions[0] == "*")
				return;

			foreach (String extension in _Interpreter.Extensions)
			{
				// An interpreter offering "*" replaces the whole list with "*" and stops, skipping
				// child templates; for example {"xml"} with interpreter {"html","*"} becomes
				// {"html"}, then {"*"}.
				if (extension == "*")
				{
					extensions.Clear();
					extensions.Add(extension);
					return;
				}

				if (!extensions.Contains(extension))
					extensions.Add(extension);
			}

			// Recurses depth-first into every descendant; when a child yields "*", later siblings
			// return at the first check.
			foreach (Template childTemplate in _ChildTemplates)
				childTemplate._AddExtensions(extensions);
		}

		public IEnumerable<String> AttributeNames
		{
			get
			{
				// Lazily enumerated, so it reflects the dictionary at enumeration time.
				foreach (String name in _Attributes.Keys)
					yield return name;
			}
		}

		public Int32 CheckTemplateCount
		{
			get { return _CheckTemplates.Count; }
		}

		public IEnumerable<Template> CheckTemplates
		{
			get { return _CheckTemplates; }
		}

		internal Int32 ChildTemplateCount
		{
			get { return _ChildTemplates.Count; }
		}

		internal IEnumerable<Template> ChildTemplates
		{
			get { return _ChildTemplates; }
		}

		/// <summary>
		/// Determines whether a specified properties type is supported by one of the direct child templates of the current template.
		/// </summary>
		/// <param name="propertiesType">Type of the properties type to search for.</param>
		/// <returns><code>true</code> if a child template supports the specified properties type; otherwise, <code>false</code>.</returns>
		public Boolean ContainsChild(Type propertiesType)
		{
			// Only direct children are checked; grandchildren are not searched.
			foreach (Template childTemplate in _ChildTemplates)
			{
				if (childTemplate.Is(propertiesType))
					return true;
			}

			return false;
		}
		
		protected override ImmutableObjectInitializer _CreateInitializer(bool initialized)
		{
			return new Initializer(this, initialized);
		}

		public TemplateProperties CreateProperties(ITemplateContext context, Boolean trace)
		{
			// The delegate receives the prototype and the exceptions captured for its fields,
			// along with the trace flag.
			TemplateProperties properties = _CreateProperties(this, context.Configuration, _PropertiesPrototype, _PropertiesPrototypeExceptions, trace);

			foreach (String attributeName in _InitializeAttributes)
			{
				TemplateAttributeValue attributeValue = _Attributes[attributeName];

				// Attributes with a typed field initializer set that field; the others are
				// evaluated to a string and stored in AnyAttributes under the attribute name.
				if (attributeValue.InitializePropertiesField != null)
					CreateProperties_InitializePropertiesField(properties, attributeName, attributeValue, context);
				else
					CreateProperties_InitializePropertiesAnyAttribute(properties, attributeName, attributeValue.Script, context);
			}

			// _Value is only still set here when its script had more than one instruction, because
			// Prepare clears it otherwise.
			if (_Value != null)
				CreateProperties_InitializePropertiesField(properties, "(Value)", _Value, context);
			
			// Runs after all attribute values are in place, so Initialize sees the fully populated
			// object.
			properties.Initialize(this, context);

			if (trace)
			{
				NameValueCollection traceProperties = new NameValueCollection();

				foreach (String name in _Attributes.Keys)
				{
					Object value = null;

					// A public field named like the attribute is preferred, then a public
					// property; attributes matching neither, or whose value is null, are left out
					// of the trace.
					FieldInfo field = _PropertiesType.GetField(name);
					if (field != null)
						value = field.GetValue(properties);
					else
					{
						PropertyInfo property = _PropertiesType.GetProperty(name);
						if (property != null)
							value = property.GetValue(properties, null);
					}

					if (value != null)
					{
						try
						{
							// Quoting can throw for values ScriptValue cannot represent, in which
							// case the plain ToString text is logged instead.
							traceProperties.Add(name, new ScriptValue(value).Quote());
						}
						catch
						{
							traceProperties.Add(name, value.ToString());
						}
					}
				}

				Log.Values("Properties initialized", traceProperties);
			}

			return (properties);
		}

		[DralenexException()]
		private static void CreateProperties_InitializePropertiesAnyAttribute(TemplateProperties properties, String attributeName, Script script, ITemplateContext context)
		{
			properties.AnyAttributes[attributeName] = CreateProperties_InitializePropertiesAnyAttribute_EvaluateScript(script, context);
		}

		[DralenexException()]
		private static String CreateProperties_InitializePropertiesAnyAttribute_EvaluateScript(Script script, ITemplateContext context)
		{
			return ScriptInterpreter.Evaluate(script, context).AsString();
		}

		[DralenexException()]
		private static void CreateProperties_InitializePropertiesField(TemplateProperties properties, String attributeName, TemplateAttributeValue attributeValue, ITemplateContext context)
		{
			attributeValue.InitializePropertiesField(properties, attributeValue.Script, context);
		}

        public NameValueCollection GetExceptionContext()
        {
            NameValueCollection context = new NameValueCollection();
            
            // The key combines the template name with ": Template", and the value is the raw
            // template source.
            context.Add(_Name + ": Template", _Source);

            return (context);
        }
		
		public IEnumerable<String> GetExtensions()
		{
			// "xml" starts the list and stays in it unless some interpreter in the tree offers
			// "*".
			List<String> extensions = new List<String>(new String[] { "xml" });

			_AddExtensions(extensions);

			return (extensions);
		}

		public ITemplateInterpreter Interpreter
		{
			get { return _Interpreter; }
		}

		/// <summary>
		/// Determines whether the current template supports the specified properties type.
		/// </summary>
		/// <param name="propertiesType">The properties type.</param>
		/// <returns>
		/// <code>true</code> if the specified properties type is this template's properties type, a base class of it or an interface it implements; otherwise <code>false</code>
		/// </returns>
		public Boolean Is(Type propertiesType)
		{
			// A class matches by equality or inheritance, and an interface matches when the
			// properties type implements it. A class type never matches through interfaces, and an
			// interface never matches through equality.
			if (!propertiesType.IsInterface)
			{
				if (_PropertiesType == propertiesType)
					return true;

				if (_PropertiesType.IsSubclassOf(propertiesType))
					return true;
			}
			else
			{
				foreach (Type interfaceType in _PropertiesType.GetInterfaces())
				{
					if (interfaceType == propertiesType)
						return true;
				}
			}

			return false;
		}

		public String Name
		{
			get { return _Name; }
		}

		internal void Prepare(Configuration configuration)
		{
			// The properties type needs a public parameterless constructor for this call.
			_PropertiesPrototype = (TemplateProperties)Activator.CreateInstance(_PropertiesType);
			// Sets the private _Configuration and _Template fields declared on TemplateProperties
			// itself, so those names must match that class.
			typeof(TemplateProperties).GetField("_Configuration", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_PropertiesPrototype, configuration);
			typeof(TemplateProperties).GetField("_Template", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_PropertiesPrototype, this);
			_PropertiesPrototypeExceptions = new Dictionary<FieldInfo,Exception>();

			List<String> prototypedAttributeNames = new List<string>();
			foreach (KeyValuePair<String, TemplateAttributeValue> attribute in _Attributes)
			{
				TemplateAttributeValue attributeValue = attribute.Value;
				// Only attributes with a typed field initializer and a single-instruction script
				// are evaluated here, once, with a null context.
				if (attributeValue.InitializePropertiesField != null && attributeValue.Script.Instructions.Count == 1)
				{
					// Looks for a public field first. Otherwise it walks from the properties type
					// up through its base types, looking for a non-public field named "<" + name +
					// ">".
					FieldInfo field = PropertiesType.GetField(attribute.Key);
					if (field == null)
					{
						Type type = _PropertiesType;
						while (field == null)
						{
							field = type.GetField("<" + attribute.Key + ">", BindingFlags.Instance | BindingFlags.NonPublic);
							type = type.BaseType;
						}
					}

					// Registers the field with no exception before evaluation, so every prototyped
					// field has an entry.
					_PropertiesPrototypeExceptions.Add(field, null);

					Prepare_InitializePropertiesField(attribute.Key, attributeValue);

					// For a private field, reading the property of the same name on the prototype
					// lets any exception its getter throws be captured for the delegate.
					if (field.IsPrivate)
					{
						try
						{
							_PropertiesType.GetProperty(attribute.Key).GetValue(_PropertiesPrototype, null);
						}
						catch (Exception exception)
						{
							// Reflection wraps getter exceptions in TargetInvocationException, so
							// it is unwrapped before storing.
							if (exception is TargetInvocationException)
								exception = ((TargetInvocationException)exception).Unwrap();

							_PropertiesPrototypeExceptions[field] = exception;
						}
					}

					prototypedAttributeNames.Add(attribute.Key);
				}
			}

			_InitializeAttributes = new List<string>();
			foreach (String attributeName in _Attributes.Keys)
			{
				// Everything not baked into the prototype is left for CreateProperties to evaluate
				// with a real context.
				if (!prototypedAttributeNames.Contains(attributeName))
					_InitializeAttributes.Add(attributeName);
			}

			if (_Value != null && _Value.Script.Instructions.Count == 1)
			{
				// Clearing _Value afterwards keeps CreateProperties from evaluating it a second
				// time.
				Prepare_InitializePropertiesField("(Value)", _Value);
				_Value = null;
			}
		}

		[DralenexException()]
		private void Prepare_InitializePropertiesField(String attributeName, TemplateAttributeValue attributeValue)
		{
			// Runs with a null context because it fills the shared prototype rather than a
			// per-call object.
			attributeValue.InitializePropertiesField(_PropertiesPrototype, attributeValue.Script, null);
		}

		public Type PropertiesType
		{
			get { return _PropertiesType; }
		}

		internal Int32 ScriptTemplateCount
		{
			get { return _ScriptTemplates.Count; }
		}

		internal IEnumerable<Template> ScriptTemplates
		{
			get { return _ScriptTemplates; }
		}
		
		internal String Source
		{
			get { return _Source; }
		}

		internal Script Trace
		{
			get { return _Trace; }
		}

		internal Int32 TraceTemplateCount
		{
			get { return _TraceTemplates.Count; }
		}

		internal IEnumerable<Template> TraceTemplates
		{
			get { return _TraceTemplates; }
		}

		public Int32 WatchTemplateCount
		{
			get { return _WatchTemplates.Count; }
		}

		public IEnumerable<Template> WatchTemplates
		{
			get { return _WatchTemplates; }
		}

		internal Script When
		{
			get { return _When; }
		}

		/// <summary>
		/// Each setter writes straight into the template's field with no validation; the lists and
		/// dictionary are stored as given, not copied.
		/// </summary>
		public class Initializer : ImmutableObjectWithInitializer.Initializer<Template>
		{
			public Initializer(Template @object, bool initialized)
				: base(@object, initialized)
			{
			}

			public Script Access
			{
				set { _Object._Access = value; }
			}

			public Dictionary<String, TemplateAttributeValue> Attributes
			{
				set { _Object._Attributes = value; }
			}

			public List<Template> CheckTemplates
			{
				set { _Object._CheckTemplates = value; }
			}

			public List<Template> ChildTemplates
			{
				set { _Object._ChildTemplates = value; }
			}

			public ITemplateInterpreter Interpreter
			{
				set { _Object._Interpreter = value; }
			}

			public String Name
			{
				set { _Object._Name = value; }
			}
			
			public CreateProperties CreatePropertiesDelegate
			{
				set { _Object._CreateProperties = value; }
			}

			public Type PropertiesType
			{
				set { _Object._PropertiesType = value; }
			}

			public List<Template> ScriptTemplates
			{
				set { _Object._ScriptTemplates = value; }
			}

			public String Source
			{
				set { _Object._Source = value; }
			}

			public Script Trace
			{
				set { _Object._Trace = value; }
			}

			public List<Template> TraceTemplates
			{
				set { _Object._TraceTemplates = value; }
			}

			public TemplateAttributeValue Value
			{
				set { _Object._Value = value; }
			}

			public List<Template> WatchTemplates
			{
				set { _Object._WatchTemplates = value; }
			}

			public Script When
			{
				set { _Object._When = value; }
			}
		}
	}
}
