/*
 * Builds an XML Schema, once, that describes every template class the application marks with
 * TemplateAttribute, and serves the schema text over HTTP. __Initialize reflects over those types
 * and maps base classes and interfaces to concrete templates, so that TemplateChildrenAttribute
 * can name children by an ancestor type. It sorts templates into script, watch, trace, check and
 * root groups and streams the schema through an XmlTextWriter into memory. __WriteTemplate turns
 * one class's fields and properties into a complexType and collects option lists, which are
 * written afterwards as simple types. The finished text is parsed, compiled into an XmlSchemaSet
 * and published into static fields under a shared lock, where ProcessRequest and the static
 * accessors read it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Reflection;
using System.Web;
using System.Xml;
using System.Xml.Schema;

namespace Dralenex.System
{
#region TemplateSchema
	
	/// <summary>
	/// Per-request handler whose HttpContext setter must be filled before ProcessRequest; the
	/// schema itself is static and shared by every instance.
	/// </summary>
	public class TemplateSchema : IHttpResponse
	{
		#region Configuration

		Configuration _Configuration;

		public Configuration Configuration
		{
			set
			{
				this._Configuration = value;
			}
		}

		public string GetVersion()
		{
			return null;

		}
		
		#endregion
		#region Processing

		#region HttpContext

		/// <summary>
		/// Request context that ProcessRequest hands to the writer; it must be set before
		/// ProcessRequest is called.
		/// </summary>
		HttpContext _HttpContext;

		public HttpContext HttpContext
		{
			set
			{
				_HttpContext = value;
			}
		}

		#endregion

		/// <summary>
		/// Builds the whole schema in one pass and stores it in the static fields. The writer nests
		/// elements strictly, so each WriteStartElement below must be paired with a WriteEndElement
		/// in matching order; an extra or missing end would move every later element into the wrong
		/// parent.
		/// </summary>
		[InvokeDuringInitialization( )]
		static void __Initialize( )
		{
			// Maps each class in a template's base chain below TemplateProperties, and each
			// interface those classes implement, to the concrete template types that have it.
			// Example: if Foo derives from Bar, which implements IBaz, then the entries for Foo,
			// Bar and IBaz all contain Foo.
			Dictionary<Type, List<Type>> interfaceMap = new Dictionary<Type, List<Type>>();

			foreach (Type templateType in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
			{
				// Walks from the template itself up through BaseType and stops before
				// TemplateProperties, so that class never becomes a key.
				for (Type type = templateType; type != typeof(TemplateProperties); type = type.BaseType)
				{
					if (!interfaceMap.ContainsKey(type))
						interfaceMap.Add(type, new List<Type>());

					// No duplicate check is needed here, because each template visits each class
					// in its own chain once.
					interfaceMap[type].Add(templateType);
					foreach (Type interfaceType in type.GetInterfaces())
					{
						if (!interfaceMap.ContainsKey(interfaceType))
							interfaceMap.Add(interfaceType, new List<Type>());
						// GetInterfaces also returns inherited interfaces, so one interface shows
						// up at several levels of the same chain; the Contains check keeps the
						// template listed once per interface.
						if (!interfaceMap[interfaceType].Contains(templateType))
							interfaceMap[interfaceType].Add(templateType);
					}
				}
			}

			// These groups supply the appinfo label and fill the abstract base types; the else-if
			// chain below puts a template into at most one group.
			List<Type> scriptTemplateTypes = new List<Type>();
			List<Type> checkTemplateTypes = new List<Type>();
			List<Type> watchTemplateTypes = new List<Type>();
			List<Type> traceTemplateTypes = new List<Type>();
			List<Type> rootTemplateTypes = new List<Type>();

			// Concrete child templates allowed inside each template, keyed by template type. Every
			// template gets an entry, possibly empty, because __WriteTemplate indexes it directly
			// later.
			Dictionary<Type, List<Type>> childrenMap = new Dictionary<Type, List<Type>>();

			foreach (Type templateType in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
			{
				TemplateAttribute template = (TemplateAttribute)Attribute.GetCustomAttribute(templateType, typeof(TemplateAttribute));

				// The tests run in this order, so a type that matches more than one goes into the
				// first group that matches. Script, watch, trace and check include the base class
				// itself, but the root test uses only IsSubclassOf, so RootTemplateProperties
				// itself lands in no group.
				if (templateType == typeof(ScriptProperties) || templateType.IsSubclassOf(typeof(ScriptProperties)))
					scriptTemplateTypes.Add(templateType);
				else if (templateType == typeof(WatchProperties) || templateType.IsSubclassOf(typeof(WatchProperties)))
					watchTemplateTypes.Add(templateType);
				else if (templateType == typeof(TraceProperties) || templateType.IsSubclassOf(typeof(TraceProperties)))
					traceTemplateTypes.Add(templateType);
				else if (templateType == typeof(CheckProperties) || templateType.IsSubclassOf(typeof(CheckProperties)))
					checkTemplateTypes.Add(templateType);
				else if (templateType.IsSubclassOf(typeof(RootTemplateProperties)))
					rootTemplateTypes.Add(templateType);

				TemplateChildrenAttribute childrenAttribute = (TemplateChildrenAttribute)Attribute.GetCustomAttribute(templateType, typeof(TemplateChildrenAttribute));

				if (!childrenMap.ContainsKey(templateType))
					childrenMap.Add(templateType, new List<Type>());

				// Each type named by TemplateChildrenAttribute expands through interfaceMap to
				// every concrete template deriving from it or implementing it; a named type with
				// no entry adds nothing.
				if (childrenAttribute != null)
				{
					foreach (Type childType in childrenAttribute.Types)
					{
						if (interfaceMap.ContainsKey(childType))
							childrenMap[templateType].AddRange(interfaceMap[childType]);
					}
				}
			}

			// The schema is written into memory first, so it can be both parsed and kept as text.
			MemoryStream stream = new MemoryStream();

			// ASCII is also used to decode the text at the end, so the encodings on the two sides
			// must stay in step.
			XmlTextWriter xsd = new XmlTextWriter(stream, Encoding.ASCII);

			xsd.Formatting = Formatting.Indented;
			xsd.Indentation = 2;

			xsd.WriteStartDocument();

			#region xsd:schema
			{
				// Root xs:schema element. The default and target namespace attributes put every
				// named type and element below into one namespace, and elementFormDefault
				// qualified makes local elements use it too.
				xsd.WriteStartElement("xs", "schema", "http://www.w3.org/2001/XMLSchema");
				xsd.WriteAttributeString("id", "Template");
				xsd.WriteAttributeString("xmlns", "http://telvato.com/suite");
				xsd.WriteAttributeString("targetNamespace", "http://telvato.com/suite");
				xsd.WriteAttributeString("elementFormDefault", "qualified");
				xsd.WriteAttributeString("xmlns", "xs", null, "http://www.w3.org/2001/XMLSchema");
				
				#region Template : xs:element
				{
					// Top-level Template element: an optional Parameters block, then exactly one
					// root template element, then the template's request-level attributes.
					xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
					xsd.WriteAttributeString("name", "Template");
					__WriteAnnotation(xsd, "Defines a template.", null);

					xsd.WriteStartElement("xs", "complexType", "http://www.w3.org/2001/XMLSchema");

					xsd.WriteStartElement("xs", "sequence", "http://www.w3.org/2001/XMLSchema");

					// At most one Parameters element, holding any number of Parameter elements
					// that each need a Name.
					xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
					xsd.WriteAttributeString("name", "Parameters");
					xsd.WriteAttributeString("minOccurs", "0");
					xsd.WriteAttributeString("maxOccurs", "1");

					xsd.WriteStartElement("xs", "complexType", "http://www.w3.org/2001/XMLSchema");

					xsd.WriteStartElement("xs", "sequence", "http://www.w3.org/2001/XMLSchema");
					xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
					xsd.WriteAttributeString("name", "Parameter");
					xsd.WriteAttributeString("minOccurs", "0");
					xsd.WriteAttributeString("maxOccurs", "unbounded");

					xsd.WriteStartElement("xs", "complexType", "http://www.w3.org/2001/XMLSchema");
					__WriteAttribute(xsd, "Name", "required", "A string value that specifies the name of the parameter in the query string or form.");
					__WriteAttribute(xsd, "Scalar", "optional", "A true/false value that indicates whether the parameter value should be intepreted as a single value instead of a comma-delimited list. If the Scalar attribute is not set, the template's ScalarParameters attribute is used as the default.");
					xsd.WriteEndElement();

					xsd.WriteEndElement();
					xsd.WriteEndElement();

					__WriteAttribute(xsd, "AllowAny", "optional", "A true/false value that indicates whether the parameters other than those specified are allowed (default = true). ");
					__WriteAttribute(xsd, "Scalar", "optional", "A true/false value that indicates whether query string and form parameters should be interpreted as a single value instead of a comma-delimited list.");

					xsd.WriteEndElement();
					xsd.WriteEndElement();

					// The choice keeps the default occurrence, so exactly one root template must
					// follow Parameters; its element name and its type are both the root's
					// GlobalName.
					xsd.WriteStartElement("xs", "choice", "http://www.w3.org/2001/XMLSchema");
					
					foreach (Type rootTemplateType in rootTemplateTypes)
					{
						TemplateAttribute template = (TemplateAttribute)Attribute.GetCustomAttribute(rootTemplateType, typeof(TemplateAttribute));

						xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
						xsd.WriteAttributeString("name", template.GlobalName);
						xsd.WriteAttributeString("type", template.GlobalName);
						xsd.WriteEndElement();
					}

					xsd.WriteEndElement();

					xsd.WriteEndElement();

					__WriteAttribute(xsd, "Url", "optional", "A /path/name.extension pattern (ex: Url=\"/tutorial/helloworld.(txt|html)\"). The template executes when the request url matches the 'Url' pattern.");
					__WriteAttribute(xsd, "Priority", "optional", "A numeric value that specifies the priority of the template. If more than one template can handle a request, the template with the higher priority executes.");
					__WriteAttribute(xsd, "Access", "required", "A list of access attributes. The user must possess at least one of the Access attributes in order to execute the template. Standard attributes include AllUsers, AuthenticatedUsers, and UnauthenticatedUsers.");
					__WriteAttribute(xsd, "Description", "optional", "A string value that describes the template.");
					__WriteAttribute(xsd, "FrameTitle", "optional", "A string value that specifies the title to display in the page frame.");
					__WriteAttribute(xsd, "Cacheable", "optional", "A true/false value that indicates whether the user's browser may cache the output of the template. Cacheable output expires after 1 hour.");

					xsd.WriteEndElement();
					
					xsd.WriteEndElement();	
				}
				#endregion
				#region xs:simpleType
				{
					// Filled by __WriteTemplate with option lists keyed by member type name, then
					// read after all templates are written to emit the matching simple types.
					Dictionary<string, Attribute[]> enumeratedTypes = new Dictionary<string, Attribute[]>();

					// Third pass over the same types. The appinfo string mirrors the grouping
					// above and stays null for templates in no group, in which case the annotation
					// carries documentation only.
					foreach (Type type in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
					{
						string appInfo = null;
						if (scriptTemplateTypes.Contains(type))
							appInfo = "Script";
						else if (watchTemplateTypes.Contains(type))
							appInfo = "Watch";
						else if (traceTemplateTypes.Contains(type))
							appInfo = "Trace";
						else if (checkTemplateTypes.Contains(type))
							appInfo = "Check";
						else if (rootTemplateTypes.Contains(type))
							appInfo = "Root";

						// childrenMap has an entry for every type seen in the second pass, so this
						// lookup relies on GetApplicationTypes returning the same set each time.
						__WriteTemplate(xsd, type, childrenMap[type], appInfo, enumeratedTypes);
					}

					#region xs:complexType
					{
						// Three abstract base types that template complexTypes extend. All three
						// allow any number of script, trace and check templates in any order; only
						// RootTemplate also allows watch templates, and only MixedTemplate permits
						// text between child elements.
						foreach (string appInfo in new string[] { "RootTemplate", "MixedTemplate", "Template" })
						{
							xsd.WriteStartElement("xs", "complexType", "http://www.w3.org/2001/XMLSchema");
							xsd.WriteAttributeString("name", appInfo);
							xsd.WriteAttributeString("abstract", "true");
							xsd.WriteAttributeString("mixed", appInfo == "MixedTemplate" ? "true" : "false");

							xsd.WriteStartElement("xs", "sequence", "http://www.w3.org/2001/XMLSchema");

							xsd.WriteStartElement("xs", "choice", "http://www.w3.org/2001/XMLSchema");
							xsd.WriteAttributeString("minOccurs", "0");
							xsd.WriteAttributeString("maxOccurs", "unbounded");

							foreach (Type scriptTemplateType in scriptTemplateTypes)
							{
								TemplateAttribute template = (TemplateAttribute)Attribute.GetCustomAttribute(scriptTemplateType, typeof(TemplateAttribute));

								xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
								// Children here are named by LocalName but typed by GlobalName, so
								// a template declared as Group/Item appears as an Item element
								// inside other templates.
								xsd.WriteAttributeString("name", template.LocalName);
								xsd.WriteAttributeString("type", template.GlobalName);
								xsd.WriteEndElement();
							}

							if (appInfo == "RootTemplate")
							{
								foreach (Type watchTemplateType in watchTemplateTypes)
								{
									TemplateAttribute template = (TemplateAttribute)Attribute.GetCustomAttribute(watchTemplateType, typeof(TemplateAttribute));

									xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
									xsd.WriteAttributeString("name", template.LocalName);
									xsd.WriteAttributeString("type", template.GlobalName);
									xsd.WriteEndElement();
								}
							}

							foreach (Type traceTemplateType in traceTemplateTypes)
							{
								TemplateAttribute template = (TemplateAttribute)Attribute.GetCustomAttribute(traceTemplateType, typeof(TemplateAttribute));

								xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
								xsd.WriteAttributeString("name", template.LocalName);
								xsd.WriteAttributeString("type", template.GlobalName);
								xsd.WriteEndElement();
							}

							foreach (Type checkTemplateType in checkTemplateTypes)
							{
								TemplateAttribute template = (TemplateAttribute)Attribute.GetCustomAttribute(checkTemplateType, typeof(TemplateAttribute));

								xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
								xsd.WriteAttributeString("name", template.LocalName);
								xsd.WriteAttributeString("type", template.GlobalName);
								xsd.WriteEndElement();
							}

							xsd.WriteEndElement();	// xs:choice
							
							xsd.WriteEndElement();	// xs:sequence

							// Common attributes on every template; id uses xs:ID, so its values
							// must be unique within one document.
							__WriteAttribute(xsd, "id", "optional", "xs:ID", "A value that uniquely identifies the template.");
							__WriteAttribute(xsd, "When", "optional", "A true/false value that, when provided, determines whether the template is executed.");
							__WriteAttribute(xsd, "Access", "optional", "A list of access attributes that, when provided, determines whether the template is executed. The user must possess at least one of the Access attributes in order to execute the template. Standard attributes include AllUsers, AuthenticatedUsers, and UnauthenticatedUsers.");
							__WriteAttribute(xsd, "Trace", "optional", "A true/false value that, when provided, determines whether template execution is traced.");

							xsd.WriteEndElement();
						}

						// For each collected member type name, such as Foo.Bar.ModeType, this
						// writes Foo.Bar.ModeTypeEnum listing the allowed option values, then
						// Foo.Bar.ModeType as a union of that list with xs:string. Through the
						// union any string still validates, while the enumeration supplies the
						// known values and their documentation.
						foreach (string enumeratedType in enumeratedTypes.Keys)
						{
							xsd.WriteStartElement("xs", "simpleType", "http://www.w3.org/2001/XMLSchema");
							xsd.WriteAttributeString("name", enumeratedType + "Enum");
							xsd.WriteStartElement("xs", "restriction", "http://www.w3.org/2001/XMLSchema");
							xsd.WriteAttributeString("base", "xs:string");

							foreach (Attribute att in enumeratedTypes[enumeratedType])
							{
								TemplateAttributeOptionAttribute option = (TemplateAttributeOptionAttribute)att;
								xsd.WriteStartElement("xs", "enumeration", "http://www.w3.org/2001/XMLSchema");
								// Option values are turned into text through ScriptValue.AsString,
								// so the enumeration shows each one as that conversion renders it.
								xsd.WriteAttributeString("value", new ScriptValue(option.Value).AsString());
								if (!String.IsNullOrWhiteSpace(option.Documentation))
									__WriteAnnotation(xsd, option.Documentation, null);

								xsd.WriteEndElement();
							}

							xsd.WriteEndElement();

							xsd.WriteEndElement();

							xsd.WriteStartElement("xs", "simpleType", "http://www.w3.org/2001/XMLSchema");
							xsd.WriteAttributeString("name", enumeratedType);
							xsd.WriteStartElement("xs", "union", "http://www.w3.org/2001/XMLSchema");
							xsd.WriteAttributeString("memberTypes", enumeratedType + "Enum xs:string");
							xsd.WriteEndElement();
							xsd.WriteEndElement();
						}
						// Closes xs:schema; although it sits inside the nested blocks, it ends the
						// outermost element.
						xsd.WriteEndElement();	// xs:schema
						#endregion
					}
					#endregion
				}
			}
			#endregion

			xsd.WriteEndDocument();

			// Flush pushes buffered output into the stream, without which the parser would see
			// truncated XML; Position is then reset so XmlSchema.Read starts at the beginning.
			xsd.Flush();
			xsd.BaseStream.Position = 0;

			// Parsing, compiling and publishing happen under the same lock the accessors take, so
			// readers see either the previous values or all the new ones together.
			lock (__Lock)
			{
				// Errors in the generated schema throw through __SchemaValidationEventHandler;
				// warnings are ignored.
				__Schema = XmlSchema.Read(xsd.BaseStream, new ValidationEventHandler(__SchemaValidationEventHandler));
				__SchemaSet = new XmlSchemaSet();
				__SchemaSet.Add(__Schema);
				__SchemaSet.Compile();
				// MemoryStream.ToArray copies the whole buffer regardless of Position, so the text
				// is complete even after Read has consumed the stream.
				__Xsd = Encoding.ASCII.GetString(stream.ToArray());
			}
		}
		
		/// <summary>
		/// Writes the cached schema text as text/xml to the current request and returns the writer.
		/// It needs HttpContext set first and relies on __Initialize having filled __Xsd.
		/// </summary>
		public HttpWriter ProcessRequest()
		{
			lock (__Lock)
			{
				HttpBinaryWriter writer = new HttpBinaryWriter(_HttpContext, "text/xml");
				writer.Write(__Xsd);
				
				return writer;
			}
		}
		#endregion
		
		/// <summary>
		/// Guards the three cached values below, which __Initialize writes together and
		/// ProcessRequest and the static properties read.
		/// </summary>
		private static object __Lock = new object();

		private static string __Xsd;
		private static XmlSchema __Schema;
		private static XmlSchemaSet __SchemaSet;

		public static XmlSchema Schema { get { lock (__Lock) return __Schema; } }
		public static XmlSchemaSet SchemaSet { get { lock (__Lock) return __SchemaSet; } }
		public static string Xsd { get { lock (__Lock) return __Xsd; } }

		/// <summary>
		/// Turns schema errors into exceptions, so a malformed generated schema stops
		/// initialization; warnings pass silently.
		/// </summary>
		private static void __SchemaValidationEventHandler(object sender, ValidationEventArgs e)
		{
			if (e.Severity == XmlSeverityType.Error)
				throw e.Exception;
		}
		/// <summary>
		/// Writes xs:annotation only when there is something to put in it, with appinfo before
		/// documentation. Null and empty strings both count as absent.
		/// </summary>
		private static void __WriteAnnotation(XmlTextWriter xsd, string documentation, string appInfo)
		{
			if (!String.IsNullOrEmpty(documentation) || !String.IsNullOrEmpty(appInfo))
			{
				xsd.WriteStartElement("xs", "annotation", "http://www.w3.org/2001/XMLSchema");

				if (!String.IsNullOrEmpty(appInfo))
				{
					xsd.WriteStartElement("xs", "appinfo", "http://www.w3.org/2001/XMLSchema");
					xsd.WriteString(appInfo);
					xsd.WriteEndElement();
				}

				if (!String.IsNullOrEmpty(documentation))
				{
					xsd.WriteStartElement("xs", "documentation", "http://www.w3.org/2001/XMLSchema");
					xsd.WriteString(documentation);
					xsd.WriteEndElement();
				}

				xsd.WriteEndElement();
			}
		}
		/// <summary>
		/// Overload for untyped attributes. A null type omits the type attribute, and under XSD
		/// rules the attribute then accepts any simple value.
		/// </summary>
		private static void __WriteAttribute(XmlTextWriter xsd, string name, string use, string documentation)
		{
			__WriteAttribute(xsd, name, use, null, documentation);
		}
		private static void __WriteAttribute(XmlTextWriter xsd, string name, string use, string type, string documentation)
		{
			xsd.WriteStartElement("xs", "attribute", "http://www.w3.org/2001/XMLSchema");
			xsd.WriteAttributeString("name", name);
			xsd.WriteAttributeString("use", use);
			if (type != null)
				xsd.WriteAttributeString("type", type);

			__WriteAnnotation(xsd, documentation, null);

			xsd.WriteEndElement();
		}
		/// <summary>
		/// Documents a field-backed attribute from the field's TemplateDocumentationAttribute; when
		/// that is absent the empty string makes __WriteAnnotation write nothing.
		/// </summary>
		private static void __WriteField(XmlTextWriter xsd, FieldInfo fieldInfo, string use, string type)
		{
			TemplateDocumentationAttribute td = (TemplateDocumentationAttribute)Attribute.GetCustomAttribute(fieldInfo, typeof(TemplateDocumentationAttribute));

			__WriteAttribute(xsd, fieldInfo.Name, use, type, td != null ? td.Documentation : "");
		}
		/// <summary>
		/// Property counterpart of __WriteField, following the same rules.
		/// </summary>
		private static void __WriteProperty(XmlTextWriter xsd, PropertyInfo propertyInfo, string use, string type)
		{
			TemplateDocumentationAttribute td = (TemplateDocumentationAttribute)Attribute.GetCustomAttribute(propertyInfo, typeof(TemplateDocumentationAttribute));

			__WriteAttribute(xsd, propertyInfo.Name, use, type, td != null ? td.Documentation : "");
		}
		/// <summary>
		/// Writes one named complexType for a template class. It first sorts members into required
		/// and optional lists and records option lists in enumeratedTypes, and only then writes the
		/// type, so each attribute can refer to an option type collected just before.
		/// </summary>
		private static void __WriteTemplate(XmlTextWriter xsd, Type type, List<Type> children, string appInfo, Dictionary<string, Attribute[]> enumeratedTypes)
		{
			TemplateAttribute template = (TemplateAttribute)Attribute.GetCustomAttribute(type, typeof(TemplateAttribute));
			List<FieldInfo> requiredFields = new List<FieldInfo>();
			List<FieldInfo> optionalFields = new List<FieldInfo>();
			List<PropertyInfo> requiredProperties = new List<PropertyInfo>();
			List<PropertyInfo> optionalProperties = new List<PropertyInfo>();
			
			bool hasInnerText = false;

			// Names a member's option type: GlobalName Foo.Bar and member Mode give
			// Foo.Bar.ModeType. That name is a key in enumeratedTypes and later a simpleType name,
			// so a second member producing the same key makes Dictionary.Add throw.
			Func<string, string> memberType = (string s) => template.GlobalName+"."+s+"Type";

			// Class-level name lists that override the per-member markers.
			RequiredTemplateAttributesAttribute required = (RequiredTemplateAttributesAttribute)Attribute.GetCustomAttribute(type, typeof(RequiredTemplateAttributesAttribute));
			OptionalTemplateAttributesAttribute optional = (OptionalTemplateAttributesAttribute)Attribute.GetCustomAttribute(type, typeof(OptionalTemplateAttributesAttribute));
			ProhibitedTemplateAttributesAttribute prohibited = (ProhibitedTemplateAttributesAttribute)Attribute.GetCustomAttribute(type, typeof(ProhibitedTemplateAttributesAttribute));

			foreach (FieldInfo fieldInfo in type.GetFields())
			{
				// A member is required when it is marked required or listed in the class's
				// required names, and is not listed as optional or prohibited at class level.
				// Example: a field marked RequiredTemplateAttributeAttribute but named in the
				// class's optional list is not required here, and the next test makes it optional.
				bool isRequired = (Attribute.GetCustomAttribute(fieldInfo, typeof(RequiredTemplateAttributeAttribute)) != null ||
					(required != null && Array.IndexOf(required.Names, fieldInfo.Name) != -1)) &&
					(optional == null || Array.IndexOf(optional.Names, fieldInfo.Name) == -1) &&
					(prohibited == null || Array.IndexOf(prohibited.Names, fieldInfo.Name) == -1);
				
				// Mirrors the required test with the lists swapped. If a member carries both
				// per-member markers and no class list names it, both flags are true and the
				// required branch wins. Members with neither a marker nor a listing are left out
				// of the schema.
				bool isOptional = (Attribute.GetCustomAttribute(fieldInfo, typeof(OptionalTemplateAttributeAttribute)) != null ||
					(optional != null && Array.IndexOf(optional.Names, fieldInfo.Name) != -1)) &&
					(required == null || Array.IndexOf(required.Names, fieldInfo.Name) == -1) &&
					(prohibited == null || Array.IndexOf(prohibited.Names, fieldInfo.Name) == -1);
				
				if (isRequired)
					requiredFields.Add(fieldInfo);
				else if (isOptional)
					optionalFields.Add(fieldInfo);

				// Once true it stays true: any non-prohibited member marked
				// TemplateInnerTextAttribute makes the type mixed.
				if (!hasInnerText)
					hasInnerText = (prohibited == null || Array.IndexOf(prohibited.Names, fieldInfo.Name) == -1) &&
						Attribute.GetCustomAttribute(fieldInfo, typeof(TemplateInnerTextAttribute)) != null;

				// Option attributes are recorded even for members that end up neither required nor
				// optional.
				Attribute[] enumeratedAttributes = Attribute.GetCustomAttributes(fieldInfo, typeof(TemplateAttributeOptionAttribute));
				if (enumeratedAttributes.Length > 0)
					enumeratedTypes.Add(memberType(fieldInfo.Name), enumeratedAttributes);
			}

			// Public properties follow the same rules as the fields above.
			foreach (PropertyInfo propertyInfo in type.GetProperties())
			{
				bool isRequired = (Attribute.GetCustomAttribute(propertyInfo, typeof(RequiredTemplateAttributeAttribute)) != null ||
					(required != null && Array.IndexOf(required.Names, propertyInfo.Name) != -1)) &&
					(optional == null || Array.IndexOf(optional.Names, propertyInfo.Name) == -1) &&
					(prohibited == null || Array.IndexOf(prohibited.Names, propertyInfo.Name) == -1);
				
				bool isOptional = (Attribute.GetCustomAttribute(propertyInfo, typeof(OptionalTemplateAttributeAttribute)) != null ||
					(optional != null && Array.IndexOf(optional.Names, propertyInfo.Name) != -1)) &&
					(required == null || Array.IndexOf(required.Names, propertyInfo.Name) == -1) &&
					(prohibited == null || Array.IndexOf(prohibited.Names, propertyInfo.Name) == -1);
				
				if (isRequired)
					requiredProperties.Add(propertyInfo);
				else if (isOptional)
					optionalProperties.Add(propertyInfo);

				if (!hasInnerText)
					hasInnerText = (prohibited == null || Array.IndexOf(prohibited.Names, propertyInfo.Name) == -1) &&
						Attribute.GetCustomAttribute(propertyInfo, typeof(TemplateInnerTextAttribute)) != null;
				
				Attribute[] enumeratedAttributes = Attribute.GetCustomAttributes(propertyInfo, typeof(TemplateAttributeOptionAttribute));
				if (enumeratedAttributes.Length > 0)
					enumeratedTypes.Add(memberType(propertyInfo.Name), enumeratedAttributes);
			}
			
			xsd.WriteStartElement("xs", "complexType", "http://www.w3.org/2001/XMLSchema");
			xsd.WriteAttributeString("name", template.GlobalName);
			
			#region xs:annotation
			{
				TemplateDocumentationAttribute documentationAttribute = (TemplateDocumentationAttribute)Attribute.GetCustomAttribute(type, typeof(TemplateDocumentationAttribute));
		
				// The annotation carries the class's documentation and its group label as appinfo.
				__WriteAnnotation(xsd, documentationAttribute != null ? documentationAttribute.Documentation : "", appInfo);
			}
			#endregion

			#region xs:complexContent
			{
				xsd.WriteStartElement("xs", "complexContent", "http://www.w3.org/2001/XMLSchema");

				#region xs:extension
				{
					xsd.WriteStartElement("xs", "extension", "http://www.w3.org/2001/XMLSchema");
					// Picks the base type: appInfo Root gives RootTemplate, otherwise inner text
					// gives MixedTemplate, and otherwise the empty prefix gives Template. Root
					// wins, so a root template with inner text still extends the non-mixed
					// RootTemplate.
					xsd.WriteAttributeString("base", (appInfo == "Root" ? "Root" : hasInnerText ? "Mixed" : "") + "Template");

					#region xs:sequence, children
					// Children add a further choice after the base type's content; with no
					// children this sequence is not written.
					if (children.Count > 0)
					{
						xsd.WriteStartElement("xs", "sequence", "http://www.w3.org/2001/XMLSchema");

						{
							xsd.WriteStartElement("xs", "choice", "http://www.w3.org/2001/XMLSchema");
							xsd.WriteAttributeString("minOccurs", "0");
							xsd.WriteAttributeString("maxOccurs", "unbounded");

							foreach (Type childType in children)
							{
								TemplateAttribute childTemplate = (TemplateAttribute)Attribute.GetCustomAttribute(childType, typeof(TemplateAttribute));

								xsd.WriteStartElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
								// Uses LocalName when set and GlobalName otherwise, so the element
								// name matches how the child is written inside its parent.
								xsd.WriteAttributeString("name", childTemplate.LocalName ?? childTemplate.GlobalName);
								xsd.WriteAttributeString("type", childTemplate.GlobalName);
								xsd.WriteEndElement();
							}

							xsd.WriteEndElement();
						}

						xsd.WriteEndElement();
					}
					#endregion


					// Attributes are written in this order: required fields, optional fields,
					// required properties, optional properties. Each gets its option type only if
					// enumeratedTypes holds one under its member type name.
					foreach (FieldInfo fieldInfo in requiredFields)
						__WriteField(xsd, fieldInfo, "required", enumeratedTypes.ContainsKey(memberType(fieldInfo.Name)) ? memberType(fieldInfo.Name) : null);

					foreach (FieldInfo fieldInfo in optionalFields)
						__WriteField(xsd, fieldInfo, "optional", enumeratedTypes.ContainsKey(memberType(fieldInfo.Name)) ? memberType(fieldInfo.Name) : null);

					foreach (PropertyInfo propertyInfo in requiredProperties)
						__WriteProperty(xsd, propertyInfo, "required", enumeratedTypes.ContainsKey(memberType(propertyInfo.Name)) ? memberType(propertyInfo.Name) : null);

					foreach (PropertyInfo propertyInfo in optionalProperties)
						__WriteProperty(xsd, propertyInfo, "optional", enumeratedTypes.ContainsKey(memberType(propertyInfo.Name)) ? memberType(propertyInfo.Name) : null);

					// AnyTemplateAttributesAttribute lets the template accept any extra attribute,
					// which the validator then skips without checking.
					AnyTemplateAttributesAttribute anyTemplateAttributes = (AnyTemplateAttributesAttribute)Attribute.GetCustomAttribute(type, typeof(AnyTemplateAttributesAttribute));
					if (anyTemplateAttributes != null)
					{
						xsd.WriteStartElement("xs", "anyAttribute", "http://www.w3.org/2001/XMLSchema");
						xsd.WriteAttributeString("processContents", "skip");
						xsd.WriteEndElement();
					}

					xsd.WriteEndElement();
				}
				#endregion

				xsd.WriteEndElement();
			}
			#endregion

			xsd.WriteEndElement();
		}
	}
	
	#endregion

	#region TemplateAttribute
	
	/// <summary>
	/// Marks a class as a template and supplies its schema names. Inherited is false, so
	/// GetCustomAttribute does not find it on a subclass unless the subclass carries its own.
	/// </summary>
	[Serializable()]
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class TemplateAttribute : Attribute
	{
		#region Properties

		/// <summary>
		/// GlobalName names the complexType and the top-level element; LocalName, when set, is the
		/// element name used inside other templates.
		/// </summary>
		public readonly string GlobalName;
		public readonly string LocalName;

		/// <summary>
		/// Kept out of serialization of the attribute.
		/// </summary>
		[NonSerialized()]
		public Type InterpreterType;
		
		#endregion
		#region Construction

		/// <summary>
		/// Splits at the first slash: Group/Item gives LocalName Item and GlobalName Group.Item.
		/// Without a slash GlobalName is the whole name and LocalName stays null. name must not be
		/// null, since IndexOf is called on it.
		/// </summary>
		public TemplateAttribute(string name)
		{
			if (name.IndexOf('/') != -1)
			{
				LocalName = name.Substring(name.IndexOf('/') + 1);
				GlobalName = name.Substring(0, name.IndexOf('/')) + "." + LocalName;
			}
			else
				GlobalName = name;
		}
		/// <summary>
		/// Sets both names directly, with no splitting.
		/// </summary>
		public TemplateAttribute(string globalName, string localName)
		{
			GlobalName = globalName;
			LocalName = localName;
		}
		#endregion
	}

	#endregion
}
