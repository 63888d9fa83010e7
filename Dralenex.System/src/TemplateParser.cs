using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Diagnostics;
using System.Xml;
using System.Xml.Schema;
using System.Diagnostics.CodeAnalysis;

namespace Dralenex.System
{
    /// <summary>
    /// Provides methods for creating and abstracting template XML parsing functionality.
    /// </summary>
    public static class TemplateParser
    {
        #region Fields - Private - Static

        /// <summary>The mapping type of each template.</summary>
        private static Dictionary<string, Type> __PropertiesTypes;
        /// <summary>The mapping creator of each template type.</summary>
        private static Dictionary<string, CreateProperties> __PropertiesCreators;
        /// <summary>The list of initializers of each template type.</summary>
        private static Dictionary<string, Dictionary<string, InitializePropertiesField>> __PropertiesInitializers;
        /// <summary>The mapping interpreter of each template type.</summary>
        private static Dictionary<string, ITemplateInterpreter> __Interpreters;

        #endregion

        #region Methods - Private - Static

        /// <summary>
        /// Generate a <see cref="CreateProperties"/> delegate for the supplied properties type.
        /// </summary>
        /// 
        /// <remarks>
        /// 
        /// This code generation function works by using the Reflection.Emit <see cref="DynamicMethod"/> class to generate and
        /// dynamically compile a <see cref="CreateProperties"/> delegate for the specific type passed.
        /// 
        /// </remarks>
        /// 
        /// <param name="propertiesType">Mapping type to which resulting delegate will instantiate.</param>
        /// 
        /// <returns>Generated <see cref="CreateProperties"/> delegate.</returns>
        private static CreateProperties __GeneratePropertiesCreator(Type propertiesType)
        {
            // prepare a dynamic method - this makes defining code easier to follow :)
            DynamicMethod method = new DynamicMethod("$Create$",
                propertiesType,
                new Type[] { typeof(Template), typeof(Configuration), typeof(TemplateProperties), typeof(Dictionary<FieldInfo, Exception>), typeof(bool) },
                propertiesType,
                true
            );

            // get the IL generator for our method
            ILGenerator generator = method.GetILGenerator();

            // instantiate our properties and store on the stack
            generator.Emit(OpCodes.Newobj, propertiesType.GetConstructor(Type.EmptyTypes));

            // duplicate since stfld will consume the instance value
            generator.Emit(OpCodes.Dup);
            // load the template instance
            generator.Emit(OpCodes.Ldarg_0); //, this._Template = Template;
            // store the template instance on the properties object; IL stack is now empty
            generator.Emit(OpCodes.Stfld, typeof(TemplateProperties).GetField("_Template", BindingFlags.NonPublic | BindingFlags.Instance));

            // apply the same pattern to store the configuration
            generator.Emit(OpCodes.Dup);
            // Argument 1 is the configuration; same dup/load/store pattern as the template.
            generator.Emit(OpCodes.Ldarg_1); //, this._Configuration = Configuration;
            generator.Emit(OpCodes.Stfld, typeof(TemplateProperties).GetField("_Configuration", BindingFlags.NonPublic | BindingFlags.Instance));

            // first, take care of any public fields on the properties
            foreach (FieldInfo field in propertiesType.GetFields())
            {
                // Inner-text members are copied too, so the "(Value)" result held on the prototype
                // carries over alongside the attribute values.
                if (Attribute.GetCustomAttribute(field, typeof(RequiredTemplateAttributeAttribute)) != null || Attribute.GetCustomAttribute(field, typeof(OptionalTemplateAttributeAttribute)) != null || Attribute.GetCustomAttribute(field, typeof(TemplateInnerTextAttribute)) != null)
                {
                    // copy the value of the field from the prototype properties
                    generator.Emit(OpCodes.Dup);
                    // Argument 2 is the prototype properties object. Each new instance starts from
                    // the prototype's values for every attributed member.
                    generator.Emit(OpCodes.Ldarg_2);
                    generator.Emit(OpCodes.Ldfld, field);
                    generator.Emit(OpCodes.Stfld, field);
                }
            }

            // second, take care of any public properties on the properties
            foreach (PropertyInfo property in propertiesType.GetProperties())
            {
                if (Attribute.GetCustomAttribute(property, typeof(RequiredTemplateAttributeAttribute)) != null || Attribute.GetCustomAttribute(property, typeof(OptionalTemplateAttributeAttribute)) != null || Attribute.GetCustomAttribute(property, typeof(TemplateInnerTextAttribute)) != null)
                {
                    // copy the value of the property from the prototype properties
                    generator.Emit(OpCodes.Dup);
                    generator.Emit(OpCodes.Ldarg_2);

                    // load the anonymously backing field 
                    FieldInfo backingField = null;
                    Type declaringTypeWalker = propertiesType;
                    while (backingField == null)
                    {
                        // Auto-property backing fields are private to the type that declares them,
                        // so a lookup on a derived type misses a field declared on a base. Walk up
                        // the base types until the compiler-named field turns up. Every attributed
                        // property must therefore be auto-implemented somewhere in the hierarchy,
                        // or the walk runs off the top of the chain.
                        backingField = declaringTypeWalker.GetField(String.Concat("<", property.Name, ">k__BackingField"), BindingFlags.NonPublic | BindingFlags.Instance);
                        declaringTypeWalker = declaringTypeWalker.BaseType;
                    }

                    // Load from the prototype and store into the new instance through the same
                    // field. The duplicated new instance sits beneath the prototype's value on the
                    // stack.
                    generator.Emit(OpCodes.Ldfld, backingField);
                    generator.Emit(OpCodes.Stfld, backingField);
                }
            }

            // copy the presence prototype instance to the properties object
            generator.Emit(OpCodes.Dup);
            // Stores the same dictionary reference, so every properties object created from one
            // prototype shares it.
            generator.Emit(OpCodes.Ldarg_3); //, this._PrototypeExceptions = PrototypeExceptions;
            generator.Emit(OpCodes.Stfld, typeof(TemplateProperties).GetField("_PrototypeExceptions", BindingFlags.NonPublic | BindingFlags.Instance));

            // copy the trace flag to the properties object
            generator.Emit(OpCodes.Dup);
            // Argument index 4 is the bool trace flag, the fifth parameter in the signature above.
            generator.Emit(OpCodes.Ldarg_S, 4); //, this._Trace = Trace;
            generator.Emit(OpCodes.Stfld, typeof(TemplateProperties).GetField("_Trace", BindingFlags.NonPublic | BindingFlags.Instance));

            // return the properties
            generator.Emit(OpCodes.Ret);

            // convert the method to a delegate and return
            return (CreateProperties) method.CreateDelegate(typeof(CreateProperties));
        }

        /// <summary>
        /// Reflect upon the supplied <paramref name="propertiesType"/> to generate an array of properties initializers.
        /// </summary>
        /// 
        /// <remarks>
        /// 
        /// For each public field or property marked as a template attribute or as inner text, this generates
        /// an initializer delegate used to transfer a calculated script on a template attribute into the properties object.
        /// 
        /// </remarks>
        /// 
        /// <param name="propertiesType">Mapping type for which method will generate initializers.</param>
        /// 
        /// <returns>Array of all generated initializers for supplied properties type.</returns>
        private static Dictionary<string, InitializePropertiesField> __GeneratePropertiesInitializers(Type propertiesType)
        {
            // create a new dictionary mapping attribute names to initializers
            Dictionary<string, InitializePropertiesField> initializers = new Dictionary<string, InitializePropertiesField>();

            // handle public fields first - we don't look for internal, private, or protected fields
            foreach (FieldInfo field in propertiesType.GetFields())
            {
                // Each required or optional member gets an initializer keyed by its own name,
                // which must match the XML attribute name looked up in __Parse.
                if (Attribute.GetCustomAttribute(field, typeof(RequiredTemplateAttributeAttribute)) != null || Attribute.GetCustomAttribute(field, typeof(OptionalTemplateAttributeAttribute)) != null)
                {
                    initializers[field.Name] = __GeneratePropertiesInitializer(propertiesType, field, field.FieldType);
                }

                if (Attribute.GetCustomAttribute(field, typeof(TemplateInnerTextAttribute)) != null)
                {
                    // Inner text is keyed by the fixed name "(Value)", the same key __Parse uses
                    // for text and CDATA content. If several members carry the inner-text
                    // attribute, the last one visited wins.
                    initializers["(Value)"] = __GeneratePropertiesInitializer(propertiesType, field, field.FieldType);
                }
            }

            // now handle public properties - we don't look for internal, private, or protected properties
            foreach (PropertyInfo field in propertiesType.GetProperties())
            {
                if (Attribute.GetCustomAttribute(field, typeof(RequiredTemplateAttributeAttribute)) != null || Attribute.GetCustomAttribute(field, typeof(OptionalTemplateAttributeAttribute)) != null)
                {
                    // Properties are visited after fields, so a property overwrites a field
                    // initializer registered under the same name.
                    initializers[field.Name] = __GeneratePropertiesInitializer(propertiesType, field, field.PropertyType);
                }
                
                if (Attribute.GetCustomAttribute(field, typeof(TemplateInnerTextAttribute)) != null)
                {
                    initializers["(Value)"] = __GeneratePropertiesInitializer(propertiesType, field, field.PropertyType);
                }
            }

            return initializers;
        }

        /// <summary>
        /// Generate an <see cref="InitializePropertiesField"/> delegate for the supplied properties type and field.
        /// </summary>
        /// 
        /// <remarks>
        /// 
        /// This code generation function works by using the Reflection.Emit <see cref="DynamicMethod"/> class to generate and
        /// dynamically compile a <see cref="InitializePropertiesField"/> delegate for the specific type and field passed.
        /// 
        /// </remarks>
        /// 
        /// <param name="propertiesType">Mapping type for which method will return delegate.</param>
        /// <param name="fieldOrPropertyInfo">Field or property info within the provided properties type being initialized.</param>
        /// <param name="fieldType">Type of field being initialized.</param>
        /// 
        /// <returns>Generated <see cref="InitializePropertiesField"/> delegate.</returns>
        private static InitializePropertiesField __GeneratePropertiesInitializer(Type propertiesType, MemberInfo fieldOrPropertyInfo, Type fieldType)
        {
            // prepare a dynamic method - this makes defining code easier to follow :)
            DynamicMethod method = new DynamicMethod("$Initialize$" + fieldOrPropertyInfo.Name + "$",
                null,
                new Type[] { typeof(TemplateProperties), typeof(Script), typeof(ITemplateContext) },
                propertiesType,
                true
            );

            // get the IL generator for our method
            ILGenerator generator = method.GetILGenerator();

            // initialize exception blocking - we only convert this type of exception
            generator.BeginExceptionBlock();

            // begin setting up the function to assign to the properties' field; we load the properties instance first
            generator.Emit(OpCodes.Ldarg_0);

            // set a reference to run upon depending on field type
            if (fieldType == typeof(Script))
            {
                // A Script member receives the compiled script itself, unevaluated, so it can be
                // run later.
                generator.Emit(OpCodes.Ldarg_1);
            }
            else if(fieldType == typeof(ScriptClosure))
            {
                // a script closure wraps both the script and the context
                generator.Emit(OpCodes.Ldarg_1);
                generator.Emit(OpCodes.Ldarg_2);
                // The closure captures the script together with the context of this call, for
                // deferred evaluation against that context.
                generator.Emit(OpCodes.Newobj, typeof(ScriptClosure).GetConstructor(new Type[] { typeof(Script), typeof(ITemplateContext) }));
            }
            else if (fieldType == typeof(Identifier) || fieldType == typeof(Identifier?))
            {
                // identifiers are the only types which do not take on the value of the script; they take on the associated string, instead
                generator.Emit(OpCodes.Ldarg_1);
                generator.Emit(OpCodes.Ldarg_2);
                // Evaluate takes the script and context already on the stack and leaves a
                // ScriptValue. The identifier is built from its string form.
                generator.Emit(OpCodes.Call, typeof(ScriptInterpreter).GetMethod("Evaluate"));
                generator.Emit(OpCodes.Call, typeof(ScriptValue).GetMethod("AsString"));
                generator.Emit(OpCodes.Newobj, typeof(Identifier).GetConstructor(new Type[] { typeof(string) }));

                // repeat the process for a nullable type, if applicable
                if (fieldType == typeof(Identifier?))
                {
                    // Wraps the Identifier just built into an Identifier? so the stack type
                    // matches the field.
                    generator.Emit(OpCodes.Newobj, typeof(Identifier?).GetConstructor(new Type[] { typeof(Identifier) }));
                }
            }
            else
            {
                // A) push the script onto the stack
                generator.Emit(OpCodes.Ldarg_1);
                // B) push our template context onto the stack
                generator.Emit(OpCodes.Ldarg_2);
                // C) call ScriptInterpreter's Evaluate function to execute the script and leave a return value on the stack
                generator.Emit(OpCodes.Call, typeof(ScriptInterpreter).GetMethod("Evaluate"));

                // update our target type if we are dealing with a nullable type, so that we properly handle conversions before null checking
                Type scriptValueTargetType = fieldType;
                // For a Nullable<T> member the conversion is chosen by T. For example, an int?
                // member uses AsInt, and its result is stored without the NullableHelper step
                // below.
                if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    scriptValueTargetType = fieldType.GetGenericArguments()[0];
                }

                // if the type is already a ScriptValue, we simply pass the script's evaluation result through
                if (scriptValueTargetType != typeof(ScriptValue))
                {
                    if (scriptValueTargetType == typeof(bool))
                    {
                        // D) call ScriptValue AsBool function to convert to a boolean and leave a converted boolean result
                        generator.Emit(OpCodes.Call, typeof(ScriptValue).GetMethod("AsBool"));
                    }
                    else if (scriptValueTargetType == typeof(DateTime))
                    {
                        // D) call ScriptValue AsDateTime function to convert to a date/time and leave a Date/Time result
                        generator.Emit(OpCodes.Call, typeof(ScriptValue).GetMethod("AsDateTime"));
                    }
                    else if (scriptValueTargetType == typeof(decimal))
                    {
                        // D) call ScriptValue AsDecimal function to convert to a decimal and leave a converted decimal result
                        generator.Emit(OpCodes.Call, typeof(ScriptValue).GetMethod("AsDecimal"));
                    }
                    else if (scriptValueTargetType == typeof(int))
                    {
                        // D) call ScriptValue AsInt function to convert to an integer and leave a converted integer result
                        generator.Emit(OpCodes.Call, typeof(ScriptValue).GetMethod("AsInt"));
                    }
                    else if (scriptValueTargetType == typeof(string))
                    {
                        // D) call ScriptValue AsString function to convert to a string and leave a converted string result
                        generator.Emit(OpCodes.Call, typeof(ScriptValue).GetMethod("AsString"));
                    }
                    else
                    {
                        // D) call ScriptValue AsType function to convert to a supplied type and leave a converted result
                        generator.Emit(OpCodes.Ldtoken, scriptValueTargetType);
                        // Ldtoken pushes a runtime handle. GetTypeFromHandle turns it into the
                        // Type object that AsType expects.
                        generator.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle"));
                        generator.Emit(OpCodes.Call, typeof(ScriptValue).GetMethod("AsType"));
                    }
                }

                // properly convert the return value, if it is a nullable type
                if (fieldType == typeof(bool))
                {
                    // This step runs only for the non-nullable member types. The helper takes a
                    // nullable argument, so an undefined result becomes a default value: false,
                    // DateTime.MinValue or zero.
                    generator.Emit(OpCodes.Call, typeof(NullableHelper).GetMethod("ToBool"));
                }
                else if (fieldType == typeof(DateTime))
                {
                    generator.Emit(OpCodes.Call, typeof(NullableHelper).GetMethod("ToDateTime"));
                }
                else if (fieldType == typeof(decimal))
                {
                    generator.Emit(OpCodes.Call, typeof(NullableHelper).GetMethod("ToDecimal"));
                }
                else if (fieldType == typeof(int))
                {
                    generator.Emit(OpCodes.Call, typeof(NullableHelper).GetMethod("ToInt"));
                }
            }

            // E) store the result on properties object, consuming both stack values above and clearing the stack
            if (fieldOrPropertyInfo is FieldInfo)
            {
                // Stfld consumes the properties instance pushed first and the converted value,
                // leaving the stack empty before the block is left.
                generator.Emit(OpCodes.Stfld, fieldOrPropertyInfo as FieldInfo);
            }
            else
            {
                // load the anonymously backing field 
                FieldInfo backingField = null;
                Type declaringTypeWalker = propertiesType;
                while (backingField == null)
                {
                    // Same base-type walk as in the creator: the private backing field of an
                    // inherited auto-property is visible only on its declaring type.
                    backingField = declaringTypeWalker.GetField(String.Concat("<", fieldOrPropertyInfo.Name, ">k__BackingField"), BindingFlags.NonPublic | BindingFlags.Instance);
                    declaringTypeWalker = declaringTypeWalker.BaseType;
                }

                // Storing straight into the backing field skips any property setter and writes to
                // properties whose setter is not public.
                generator.Emit(OpCodes.Stfld, backingField);
            }

            // handle exceptions that stem from incorrect scripts supplied by the user
            generator.BeginCatchBlock(typeof(ScriptException));

            // use a friendly-looking message that will be encapsulated into a TemplateException
            generator.Emit(OpCodes.Ldstr, "an invalid template attribute");
            // The first two strings are the descriptive texts passed to DralenexException.Throw,
            // followed by a null target.
            generator.Emit(OpCodes.Ldstr, "evaluating an attribute script");
            // no target is defined for this type of exception
            generator.Emit(OpCodes.Ldnull);
            // setup key/values to store on the exception being thrown, which may assist in further debugging
            generator.Emit(OpCodes.Ldc_I4_2);
            // Two parallel arrays are built: keys here and matching values below, index 0 for the
            // script and index 1 for the context.
            generator.Emit(OpCodes.Newarr, typeof(string));
            // script
            generator.Emit(OpCodes.Dup);
            generator.Emit(OpCodes.Ldc_I4_0);
            generator.Emit(OpCodes.Ldstr, "script");
            generator.Emit(OpCodes.Stelem, typeof(string));
            // context
            generator.Emit(OpCodes.Dup);
            generator.Emit(OpCodes.Ldc_I4_1);
            generator.Emit(OpCodes.Ldstr, "context");
            generator.Emit(OpCodes.Stelem, typeof(string));
            // setup values to fill in the keys set up above
            generator.Emit(OpCodes.Ldc_I4_2);
            generator.Emit(OpCodes.Newarr, typeof(object));
            // script
            generator.Emit(OpCodes.Dup);
            generator.Emit(OpCodes.Ldc_I4_0);
            generator.Emit(OpCodes.Ldarg_1);
            // The script and context are stored as the detail values, so the raised exception
            // carries the failing script and its context.
            generator.Emit(OpCodes.Stelem, typeof(Script));
            // context
            generator.Emit(OpCodes.Dup);
            generator.Emit(OpCodes.Ldc_I4_1);
            generator.Emit(OpCodes.Ldarg_2);
            generator.Emit(OpCodes.Stelem, typeof(ITemplateContext));
            // create the exception to throw, and throw it (not leaving anything on the stack - important)
            generator.Emit(OpCodes.Call, typeof(DralenexException).GetMethod("Throw"));

            // complete the catch block
            generator.EndExceptionBlock();

            // Both the protected and catch paths leave the block to reach this return, since the
            // method returns void.
            generator.Emit(OpCodes.Ret);

            // for extra speed exchange the dynamic method for a delegate
            return (InitializePropertiesField) method.CreateDelegate(typeof(InitializePropertiesField));
        }

        /// <summary>
        /// Initialize the template code generator static components.
        /// </summary>
        [InvokeDuringInitialization(typeof(TemplateInterpreter))]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void __Initialize()
        {
            // The maps are rebuilt from scratch on every initialization, so only types found in
            // this pass are registered.
            TemplateParser.__PropertiesTypes = new Dictionary<string, Type>();
            TemplateParser.__PropertiesCreators = new Dictionary<string, CreateProperties>();
            TemplateParser.__PropertiesInitializers = new Dictionary<string, Dictionary<string, InitializePropertiesField>>();
            TemplateParser.__Interpreters = new Dictionary<string, ITemplateInterpreter>();

            // Obtain all those properties types defined within the application that carry a template attribute
            foreach (Type type in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
            {
                TemplateAttribute attribute = (TemplateAttribute)Attribute.GetCustomAttribute(type, typeof(TemplateAttribute));
                // All four maps are keyed by GlobalName. __Parse looks them up by the element's
                // schema type name, so the two must match exactly.
                TemplateParser.__PropertiesTypes[attribute.GlobalName] = type;
                TemplateParser.__PropertiesCreators[attribute.GlobalName] = TemplateParser.__GeneratePropertiesCreator(type);
                TemplateParser.__PropertiesInitializers[attribute.GlobalName] = TemplateParser.__GeneratePropertiesInitializers(type);
                // Every template starts with a null interpreter entry. Because the key exists,
                // __Parse's ContainsKey check passes, and a template with no matched interpreter
                // gets a null Interpreter rather than the exception there.
                TemplateParser.__Interpreters[attribute.GlobalName] = null;
            }

            // map each interpreter to an array of target template types
            Dictionary<Type, ITemplateInterpreter> interpreters = new Dictionary<Type, ITemplateInterpreter>();

            // initialize our interpreters, the primary means by which actual template operations are carried out
            interpreters.Add(typeof(DataTemplateInterpreter), TemplateInterpreter.DataTemplateInterpreter);
            foreach (Type type in Configuration.GetApplicationTypes(typeof(ITemplateInterpreter)))
            {
                // skip generic type definitions, which cannot be instantiated
                if (!type.IsGenericTypeDefinition)
                {
                    // Each discovered interpreter needs a public parameterless constructor for
                    // Activator.CreateInstance.
                    interpreters[type] = (ITemplateInterpreter) Activator.CreateInstance(type);
                }
            }

            // create an "inverse" interpreter mapping in order to see which template types are handled by each interpreter
            foreach (Type type in Configuration.GetApplicationTypes(typeof(ITemplateInterpreter)))
            {
                // Only interpreters whose direct base is TemplateInterpreter<T> are matched. A
                // deeper hierarchy is not seen here and must be mapped through InterpreterType.
                if (type.BaseType.IsGenericType && type.BaseType.GetGenericTypeDefinition() == typeof(TemplateInterpreter<>))
                {
                    Type targetType = type.BaseType.GetGenericArguments()[0];

                    // The generic argument T must carry a TemplateAttribute, since its GlobalName
                    // is read straight away.
                    TemplateAttribute attribute = (TemplateAttribute) Attribute.GetCustomAttribute(targetType, typeof(TemplateAttribute));
                    TemplateParser.__Interpreters[attribute.GlobalName] = interpreters[type];
                }
            }

            // determine if any templates define a non-standard interpreter
            foreach (Type type in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
            {
                TemplateAttribute attribute = (TemplateAttribute) Attribute.GetCustomAttribute(type, typeof(TemplateAttribute));
                // This pass runs last, so an explicit InterpreterType overrides the generic-base
                // mapping. That type must be among the instances created above or the lookup
                // throws.
                if (attribute.InterpreterType != null)
                {
                    TemplateParser.__Interpreters[attribute.GlobalName] = interpreters[attribute.InterpreterType];
                }
            }
        }

        #endregion

        #region Methods - Public - Static

        /// <summary>
        /// Parse the supplied XML <paramref name="xml"/> template into a <see cref="Template"/> instance.
        /// </summary>
        /// 
        /// <remarks>
        /// 
        /// This method loads an XML string as a <see cref="Template"/> instance, performing the necessary schema
        /// validation along the way.
        /// 
        /// </remarks>
        /// 
        /// <param name="configuration">Configuration for client system.</param>
        /// <param name="xml">XML string template to parse.</param>
        /// 
        /// <returns><see cref="Template"/> instance.</returns>
        [DralenexException]
        public static Template Parse(Configuration configuration, string xml)
        {
            // A fresh document is used per call, so parses do not share state.
            XmlDocument templateDocument = new XmlDocument();

            // parse and validate the template
            TemplateParser.Parse__LoadTemplateFromString(xml, templateDocument);

            // parse into the nicer object graph
            return TemplateParser.__Parse(configuration, templateDocument.DocumentElement);
        }

        /// <summary>
        /// Parse the supplied <paramref name="resource"/> template into a <see cref="Template"/> instance.
        /// </summary>
        /// 
        /// <remarks>
        /// 
        /// This function is a convenience function for reading a XML template from a resource.
        /// 
        /// </remarks>
        /// 
        /// <param name="configuration">Configuration for client system.</param>
        /// <param name="resource">File resource to load as XML.</param>
        /// 
        /// <returns><see cref="Template"/> instance.</returns>
        [DralenexException]
        public static Template Parse(Configuration configuration, IResource resource)
        {
            XmlDocument templateDocument = new XmlDocument();

            // load the template from the file
            TemplateParser.Parse__LoadTemplateFromResource(resource, templateDocument);

            // parse into the nicer object graph
            return TemplateParser.__Parse(configuration, templateDocument.DocumentElement);
        }

        #endregion
    
        #region Methods - Private - Static

        /// <summary>
        /// Convert the supplied <paramref name="xml"/> XML string into a parsed template XML document.
        /// </summary>
        /// 
        /// <param name="xml">XML template string to parse.</param>
        /// <param name="templateDocument">Document to populate with results of parse.</param>
        [DralenexException]
        private static void Parse__LoadTemplateFromString(string xml, XmlDocument templateDocument)
        {
            // validate the template DOM against our template XSD schema
            XmlReaderSettings settings = new XmlReaderSettings();
            // Schema validation is what fills in SchemaInfo.SchemaType on each node. __Parse
            // relies on it for every map lookup and for the appInfo annotations.
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas = TemplateSchema.SchemaSet;

            // load the template XML string into a XML DOM reader
            XmlReader reader = XmlReader.Create(new StringReader(xml), settings);
            templateDocument.Load(reader);
        }

        /// <summary>
        /// Convert the supplied <paramref name="resource"/> file to an XML template DOM document.
        /// </summary>
        /// 
        /// <param name="resource">File resource to convert to XML template.</param>
        /// <param name="templateDocument">Document to populate with results of parse.</param>
        [DralenexException]
        private static void Parse__LoadTemplateFromResource(IResource resource, XmlDocument templateDocument)
        {
            // open the template resource
            using (ResourceStream resourceStream = resource.Open())
            {
                // validate the template DOM against our template XSD schema
                XmlReaderSettings settings = new XmlReaderSettings();
                // Same settings as the string path, so templates from resources are validated
                // against the same schema set.
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas = TemplateSchema.SchemaSet;

                // retrieve the template XML from the resource and load it into a XML DOM reader
                XmlReader reader = XmlReader.Create(resourceStream, settings);
                templateDocument.Load(reader);
            }
        }

        /// <summary>
        /// Parse the supplied XML element <paramref name="element"/> into a generic <see cref="Template"/> instance.
        /// </summary>
        /// 
        /// <remarks>
        /// 
        /// Each child node is inspected first: text and CDATA nodes become the inner value of the template, while child
        /// elements are sorted by the appInfo annotation of their schema type into script, watch, trace, check or child
        /// templates.
        /// 
        /// For any element other than the document element, a source string is built, the When, Access and Trace
        /// attributes are parsed as scripts, and every other attribute is parsed into a script paired with the initializer
        /// of the properties type registered for the element's schema type.
        /// 
        /// If no interpreter has been registered for the element's schema type, this function throws an exception in order
        /// to let the user know that something is incorrect. The document element itself passes through its first child.
        /// 
        /// </remarks>
        /// 
        /// <param name="configuration">Configuration for client system.</param>
        /// <param name="element">XML element to convert into a <see cref="Template"/>.</param>
        /// 
        /// <returns><see cref="Template"/> instance.</returns>
        [DralenexException]
        private static Template __Parse(Configuration configuration, XmlElement element)
        {
            Script when = null; Script scope = null; Script trace = null;
            Dictionary<string, TemplateAttributeValue> attributes = new Dictionary<string, TemplateAttributeValue>();
            List<Template> script_templates = new List<Template>();
            List<Template> watch_templates = new List<Template>();
            List<Template> trace_templates = new List<Template>();
            List<Template> check_templates = new List<Template>();
            List<Template> child_templates = new List<Template>();
            TemplateAttributeValue value = null;

            // obtain metadata for this type of XML element
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.CDATA)
                {
                    // Text is trimmed of its raw value and CDATA of its inner text, and neither
                    // splits on commas. If several text or CDATA nodes appear, the last one wins.
                    // The element's type must define a "(Value)" initializer or the lookup throws.
                    value = new TemplateAttributeValue(__Parse__ParseScript("(Value)", node.NodeType == XmlNodeType.Text ? node.Value.Trim() : node.InnerText.Trim(), false), TemplateParser.__PropertiesInitializers[element.SchemaInfo.SchemaType.Name]["(Value)"]);
                }
                else if (node.NodeType == XmlNodeType.Element)
                {
                    // The appInfo annotation on the child's schema type decides which list the
                    // child goes into.
                    string annotation = __Parse__GetAppInfo(node);

                    if (annotation == "Script")
                    {
                        script_templates.Add(__Parse(configuration, (XmlElement) node));
                    }
                    else if (annotation == "Watch")
                    {
                        watch_templates.Add(__Parse(configuration, (XmlElement) node));
                    }
                    else if (annotation == "Trace")
                    {
                        trace_templates.Add(__Parse(configuration, (XmlElement) node));
                    }
                    else if (annotation == "Check")
                    {
                        check_templates.Add(__Parse(configuration, (XmlElement) node));
                    }
                    else if (((XmlElement) node).SchemaInfo.SchemaType.Name != null || ((XmlElement) node).Name == "Template")
                    {
                        child_templates.Add(__Parse(configuration, (XmlElement) node));
                    }
                }
            }

            // calculcate the source for the template
            StringBuilder source = new StringBuilder();
            
            // only if we are not the <Template> element do we build a source element
            if (!Object.ReferenceEquals(element, element.OwnerDocument.DocumentElement))
            {
                // The source text is rebuilt from the element name, its attribute names and values
                // as they stand, and the original inner script text.
                source.Append("<" + element.Name);
                foreach (XmlAttribute attribute in element.Attributes)
                {
                    source.Append(" " + attribute.Name);
                    source.Append("=\"" + attribute.Value + "\"");
                }
                if (value == null)
                {
                    source.Append("/>");
                }
                else
                {
                    source.Append(">");
                    source.Append(value.Script.Quote(false));
                    source.Append("</" + element.Name + ">");
                }

                // determine the type of system we are dealing with
                Type propertiesType = TemplateParser.__PropertiesTypes[element.SchemaInfo.SchemaType.Name];

                // obtain metadata for each attribute
                foreach (XmlAttribute attribute in element.Attributes)
                {
                    // dispatch naive script templates first
                    if (attribute.Name == "When")
                    {
                        // When, Access and Trace are plain scripts with comma parsing on and no
                        // initializer. They never reach the properties object.
                        when = __Parse__ParseScript(attribute.Name, attribute.Value, true);
                    }
                    else if (attribute.Name == "Access")
                    {
                        scope = __Parse__ParseScript(attribute.Name, attribute.Value, true);
                    }
                    else if (attribute.Name == "Trace")
                    {
                        trace = __Parse__ParseScript(attribute.Name, attribute.Value, true);
                    }
                    else
                    {
                        // attempt to determine if we need to parse commas
                        bool parseCommas = true;
                        bool isNotStringType = false;

                        FieldInfo fieldInfo =  propertiesType.GetField(attribute.Name);
                        if (fieldInfo != null)
                        {
                            // Members marked StaticTemplateAttribute take the raw text as a
                            // literal instead of a script.
                            parseCommas = Attribute.GetCustomAttribute(fieldInfo, typeof(StaticTemplateAttributeAttribute)) == null;
                            isNotStringType = fieldInfo.FieldType != typeof(string);
                        }
                        else
                        {
                            PropertyInfo propertyInfo = propertiesType.GetProperty(attribute.Name);
                            if (propertyInfo != null)
                            {
                                parseCommas = Attribute.GetCustomAttribute(propertyInfo, typeof(StaticTemplateAttributeAttribute)) == null;
                                isNotStringType = propertyInfo.PropertyType != typeof(string);
                            }
                        }

                        // determine if the strongly typed properties type defines an initializer for this attribute
                        InitializePropertiesField initializer;
                        // TryGetValue leaves the initializer null when the properties type has no
                        // attributed member of this name. The script is still stored.
                        TemplateParser.__PropertiesInitializers[element.SchemaInfo.SchemaType.Name].TryGetValue(attribute.Name, out initializer);

                        // store the initialization script for this attribute
                        if (parseCommas)
                        {
                            // Add would throw on a duplicate name, but well-formed XML cannot
                            // repeat an attribute on one element.
                            attributes.Add(attribute.Name, new TemplateAttributeValue(__Parse__ParseScript(attribute.Name, attribute.Value, isNotStringType), initializer));
                        }
                        else
                        {
                            // The raw text is wrapped as a quoted literal with single quotes
                            // doubled. For example, O'Brien becomes {'O''Brien'}, so the value
                            // passes through verbatim.
                            attributes.Add(attribute.Name, new TemplateAttributeValue(__Parse__ParseScript(attribute.Name, "{'" + attribute.Value.Replace("'", "''") + "'}", false), initializer));
                        }
                    }
                }

                // now parse the object graph into a template
                Template template = new Template();

                Template.Initializer initialize = (Template.Initializer)template.CreateInitializer();
                initialize.Name = element.Name;
                initialize.When = when;
                initialize.Access = scope;
                initialize.Trace = trace;
                initialize.Attributes = attributes;
                initialize.ScriptTemplates = script_templates;
                initialize.WatchTemplates = watch_templates;
                initialize.TraceTemplates = trace_templates;
                initialize.CheckTemplates = check_templates;
                initialize.ChildTemplates = child_templates;
                initialize.Value = value;
                initialize.Source = source.ToString();

                // setup our template tag initializer instances
                initialize.PropertiesType = propertiesType;
                // The creator copies from the prototype properties, so each template execution
                // gets its own properties object.
                initialize.CreatePropertiesDelegate = TemplateParser.__PropertiesCreators[element.SchemaInfo.SchemaType.Name];

                // attempt to match this tempate up with an interpreter in order to execute the template
                if (TemplateParser.__Interpreters.ContainsKey(element.SchemaInfo.SchemaType.Name))
                {
                    initialize.Interpreter = TemplateParser.__Interpreters[element.SchemaInfo.SchemaType.Name];
                }
                else
                {
                    // Raised only for schema type names absent from the interpreter map.
                    throw new ApplicationException("No interpreter is defined for '" + element.SchemaInfo.SchemaType.Name + "' template");
                }

                // complete the parse
                template.Prepare(configuration);

                return template;
            }
            else
            {
                // the document itself simply gets a pass-through
                return child_templates[0];
            }
        }

        /// <summary>
        /// Obtain the appInfo annotation of the schema type of the supplied <paramref name="xmlNode"/> node.
        /// </summary>
        /// 
        /// <param name="xmlNode">XML node for which the appInfo annotation is being located.</param>
        /// 
        /// <returns>Value of the first appInfo markup, or null if there is none.</returns>
        private static string __Parse__GetAppInfo(XmlNode xmlNode)
        {
            // A schema type without an annotation yields null, which sends the child to the
            // general child-template branch.
            if (xmlNode.SchemaInfo.SchemaType.Annotation != null)
            {
                foreach (var item in xmlNode.SchemaInfo.SchemaType.Annotation.Items)
                {
                    if (item is XmlSchemaAppInfo)
                    {
                        // Only the first appInfo item is read, and only its first markup node's
                        // value.
                        return ((XmlSchemaAppInfo) item).Markup[0].Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parse and compile the supplied <paramref name="value"/> script.
        /// </summary>
        /// 
        /// <param name="attributeName">Name of attribute that <paramref name="value"/> represents.</param>
        /// <param name="value">Value of attribute or inner text of element to parse as script.</param>
        /// <param name="parseCommas">Whether to parse literal strings as a comma-delimited list.</param>
        /// 
        /// <returns>Parsed and compiled <see cref="Script"/> instance.</returns>
        [DralenexException]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static Script __Parse__ParseScript(string attributeName, string value, bool parseCommas)
        {
            // Compiling at parse time makes script syntax errors surface while loading rather than
            // when the template runs.
            Script script = new Script(value, parseCommas);
            script.ParseAndCompile();
            return script;
        }

        #endregion
    
        #region Type - Private

        /// <summary>
        /// Provides methods for handling conversion of nullable types.
        /// </summary>
        private static class NullableHelper
        {
            /// <summary>
            /// Convert the specified value to a boolean.
            /// </summary>
            /// 
            /// <param name="b">Value (if any) to use.</param>
            /// <returns>False if supplied value is undefined, supplied value if defined.</returns>
            public static bool ToBool(bool? b)
            {
                // An undefined value maps to false.
                return b.GetValueOrDefault(false);
            }

            /// <summary>
            /// Convert the specified value to a date/time.
            /// </summary>
            /// 
            /// <param name="d">Date/time (if any) to use.</param>
            /// 
            /// <returns>Date/time or system minimum (if undefined).</returns>
            public static DateTime ToDateTime(DateTime? d)
            {
                // An undefined value maps to DateTime.MinValue.
                return d.GetValueOrDefault(DateTime.MinValue);
            }

            /// <summary>
            /// Convert the specified value to a decimal amount.
            /// </summary>
            /// 
            /// <param name="n">Value (if any) to use.</param>
            /// 
            /// <returns>Value (if any) to use.</returns>
            public static decimal ToDecimal(decimal? n)
            {
                // An undefined value maps to zero.
                return n.GetValueOrDefault(0M);
            }

            /// <summary>
            /// Convert the specified value to an integer amount.
            /// </summary>
            /// 
            /// <param name="n">Value (if any) to use.</param>
            /// 
            /// <returns>Value (if any) to use.</returns>
            public static int ToInt(int? n)
            {
                // An undefined value maps to zero.
                return n.GetValueOrDefault(0);
            }
        }

        #endregion
    }
}
