using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Dralenex.System {
    /// <summary>Represents a configuration.</summary>
    public sealed class Configuration {

        #region Public Fields

        /// <summary>A string comparer that uses invariant en-US culture and ignores case.</summary>
        public static readonly StringComparer StringComparer = new DralenexStringComparer();

        /// <summary>The default options for all regular expressions.</summary>
        public static readonly global::System.Text.RegularExpressions.RegexOptions RegexOptions =
            global::System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            global::System.Text.RegularExpressions.RegexOptions.CultureInvariant;

        #endregion

        #region Private Fields

        private ConfigurationBrokerManager<DataProvider> _DataProviders;
        private ConfigurationBrokerManager<DataSource> _DataSources;
        private ConfigurationBrokerManager<Dataset> _Datasets;
        private ConfigurationBrokerManager<Type> _DynamicTypes;
        private ConfigurationBrokerManager<HttpHandler> _HttpHandlers;
        private ConfigurationBrokerManager<Password> _Passwords;
        private ConfigurationBrokerManager<IResource> _Resources;
        private ConfigurationBrokerManager<Script> _Scripts;
        private ConfigurationBrokerManager<string> _Settings;
        private ConfigurationBrokerManager<string> _UserExceptionHandlers;
        private IAccessControl _AccessControl;
        private ImmutableList<string> _LogAccessAttributes;
        private Dictionary<string, object> _Items;
        private static List<Assembly> __ApplicationAssemblies;
        private static List<Type> __ApplicationTypes;
        private static Dictionary<Type, List<Type>> __ApplicationTypesByType;
        private List<IConfigurationValidator> _Validators;

        #endregion

        /// <summary>Creates a new instance of this class.</summary>
        public static Configuration Create() {
            // DynamicTypes is built first because AccessControl is resolved through it. Settings
            // must also exist before the log check below.
            Configuration value = new Configuration();
            value._DynamicTypes = new ConfigurationBrokerManager<Type>("DynamicType", value);
            value._DynamicTypes.Validate(value);
            value._Resources = new ConfigurationBrokerManager<IResource>("Resource", value);
            value._Resources.Validate(value);
            value._Passwords = new ConfigurationBrokerManager<Password>("Password", value);
            value._Passwords.Validate(value);
            value._Settings = new ConfigurationBrokerManager<string>("Setting", value);
            value._Settings.Validate(value);
            value._Scripts = new ConfigurationBrokerManager<Script>("Script", value);
            value._Scripts.Validate(value);
            value._DataProviders = new ConfigurationBrokerManager<DataProvider>("DataProvider", value);
            value._DataProviders.Validate(value);
            value._DataSources = new ConfigurationBrokerManager<DataSource>("DataSource", value);
            value._DataSources.Validate(value);
            value._Datasets = new ConfigurationBrokerManager<Dataset>("Dataset", value);
            value._Datasets.Validate(value);
            value._HttpHandlers = new ConfigurationBrokerManager<HttpHandler>("HttpHandler", value);
            value._HttpHandlers.Validate(value);
            value._UserExceptionHandlers = new ConfigurationBrokerManager<string>("UserExceptionHandlers", value);
            value._UserExceptionHandlers.Validate(value);
            // No constructor arguments are passed, so the configured type needs a parameterless
            // constructor.
            value._AccessControl = value.CreateDynamicInstance<IAccessControl>("AccessControl");
            // Only "Y", in any case, turns logging on. "Yes" or "true" leave logging off and
            // LogAccessAttributes null.
            if (string.Equals(value.Settings["LogEnabled"], "Y", StringComparison.OrdinalIgnoreCase)) {
                // This default connection is used when LogConnections is not configured.
                Gurock.SmartInspect.SiAuto.Si.Connections = value.Settings["LogConnections"] ?? "tcp(async.enabled=true)";
                Gurock.SmartInspect.SiAuto.Si.Enabled = true;
                Log.Purge();
                Log.Message(Log.Main, "Configuration initialized");
                value._LogAccessAttributes = HttpHandler.ParseAccess(value.Settings["LogAccessAttributes"]);
            }
            // Items, and therefore NextId, is unusable until this line runs.
            value._Items = new Dictionary<string, object>();
            return value;
        }

        /// <summary>The configuration lock, used to make thread-safe updates to this configuration.</summary>
        public object Lock {
            get {
                return _Lock;
            }
        }

        private object _Lock = new object();

        /// <summary>
        /// Initialize must have run first; otherwise the type index is null and GetApplicationTypes
        /// throws. Each validator type needs a parameterless constructor.
        /// </summary>
        private Configuration() {
            _Validators = new List<IConfigurationValidator>();
            foreach (Type type in GetApplicationTypes(typeof(IConfigurationValidator))) {
                _Validators.Add((IConfigurationValidator)Activator.CreateInstance(type));
            }
        }

        /// <summary>Gets an IEnumerable(Of Assembly) containing the application assemblies, ordered by override priority.</summary>
        public static IEnumerable<Assembly> GetApplicationAssemblies() {
            // Null until Initialize runs.
            return __ApplicationAssemblies;
        }

        /// <summary>Gets the application types.</summary>
        public static IEnumerable<Type> GetApplicationTypes() {
            return __ApplicationTypes;
        }

        /// <summary>Gets the application types that implement the specified interface or are marked with the specified attribute.</summary>
        public static IEnumerable<Type> GetApplicationTypes(Type type) {
            List<Type> applicationTypes;
            __ApplicationTypesByType.TryGetValue(type, out applicationTypes);
            // An unknown type gets a new empty list. A known type gets the stored list itself, not
            // a copy.
            return applicationTypes != null ? applicationTypes : new List<Type>();
        }

        internal static void Initialize() {
            // Each call rebuilds all three indexes. Only assemblies already loaded into the
            // AppDomain at this point are seen.
            __ApplicationAssemblies = new List<Assembly>();
            __ApplicationTypes = new List<Type>();
            __ApplicationTypesByType = new Dictionary<Type, List<Type>>();

            // find application assemblies
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                // The prefix check is ordinal and case-sensitive, so an assembly named "dralenex.x"
                // is included only if it carries ApplicationAssemblyAttribute.
                if (assembly.GetName().Name.StartsWith("Dralenex.", StringComparison.Ordinal)) {
                    __ApplicationAssemblies.Add(assembly);
                }
                else if (Attribute.IsDefined(assembly, typeof(ApplicationAssemblyAttribute))) {
                    __ApplicationAssemblies.Add(assembly);
                }
            }
            // Types are indexed in this sorted order. Within each list, types from an overriding
            // assembly therefore follow those of the assembly it overrides.
            __ApplicationAssemblies.Sort(new Comparison<Assembly>(OverridesAssembliesAttribute.Compare));

            // find application types, depends on application assemblies
            string[] namespaces;
            Type applicationType;
            foreach (Assembly assembly in __ApplicationAssemblies) {
                namespaces = new string[0];
                if (Attribute.IsDefined(assembly, typeof(ApplicationAssemblyAttribute))) {
                    namespaces = ((ApplicationAssemblyAttribute)Attribute.GetCustomAttribute(assembly, typeof(ApplicationAssemblyAttribute))).Namespaces.ToArray();
                }
                // An attribute with no namespaces, or a "Dralenex." assembly without the attribute,
                // falls back to the "Dralenex" prefix.
                if (namespaces.Length == 0) {
                    namespaces = new string[] { "Dralenex" };
                }
                try {
                    foreach (Type type in assembly.GetTypes()) {
                        foreach (string @namespace in namespaces) {
                            // This is a plain ordinal prefix test, so "Dralenex" also matches a
                            // namespace such as "DralenexTools". Types with no namespace are never
                            // included.
                            if (type.Namespace != null && type.Namespace.StartsWith(@namespace, StringComparison.Ordinal)) {
                                __ApplicationTypes.Add(type);
                                // The index is keyed by each attribute's exact runtime type, with
                                // inherited attributes included. A type marked with a derived
                                // attribute class is listed under that class only, not under its
                                // base.
                                foreach (object attribute in type.GetCustomAttributes(true)) {
                                    applicationType = attribute.GetType();
                                    if (!__ApplicationTypesByType.ContainsKey(applicationType)) {
                                        __ApplicationTypesByType.Add(applicationType, new List<Type>());
                                    }
                                    __ApplicationTypesByType[applicationType].Add(type);
                                }
                                // GetInterfaces also returns interfaces inherited from base
                                // classes and other interfaces, so a type is indexed under each of
                                // them.
                                foreach (Type @interface in type.GetInterfaces()) {
                                    if (!__ApplicationTypesByType.ContainsKey(@interface)) {
                                        __ApplicationTypesByType.Add(@interface, new List<Type>());
                                    }
                                    __ApplicationTypesByType[@interface].Add(type);
                                }
                            }
                        }
                    }
                }
                catch (ReflectionTypeLoadException exception) {
                    // The first loader exception is thrown so the underlying load failure surfaces
                    // instead of the aggregate wrapper.
                    throw exception.LoaderExceptions[0];
                }
            }
        }

        #region Internal Properties

        internal IEnumerable<IConfigurationValidator> Validators {
            get {
                return _Validators;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>Gets the access control interface.</summary>
        public IAccessControl AccessControl {
            get {
                return _AccessControl;
            }
        }

        /// <summary>Gets a configuration broker manager for retrieving configured data providers.</summary>
        public ConfigurationBrokerManager<DataProvider> DataProviders {
            get {
                return _DataProviders;
            }
        }

        /// <summary>Gets a configuration broker manager for retrieving configured data sources.</summary>
        public ConfigurationBrokerManager<DataSource> DataSources {
            get {
                return _DataSources;
            }
        }

        /// <summary>Gets a configuration broker manager for retrieving configured datasets.</summary>
        public ConfigurationBrokerManager<Dataset> Datasets {
            get {
                return _Datasets;
            }
        }

        /// <summary>Gets a configuration broker manager for retrieving dynamic managed types.</summary>
        public ConfigurationBrokerManager<Type> DynamicTypes {
            get {
                return _DynamicTypes;
            }
        }

        /// <summary>Returns a new dynamic instance of a type.  If no dynamic type is configured, the default type is used.</summary>
        public T CreateDynamicInstance<T>(string dynamicTypeName, params object[] parameters) {
            // The parameters select the matching constructor of the resolved type. The result is
            // cast to T, so a configured type not assignable to T throws InvalidCastException.
            return (T)Activator.CreateInstance(this.DynamicTypes[dynamicTypeName], parameters);
        }

        /// <summary>Gets a configuration broker manager for retrieving configured HTTP handlers.</summary>
        public ConfigurationBrokerManager<HttpHandler> HttpHandlers {
            get {
                return _HttpHandlers;
            }
        }

        /// <summary>Gets a dictionary for configuration items.</summary>
        public Dictionary<string, object> Items {
            get {
                return _Items;
            }
        }

        /// <summary>Gets the HTTP handler access attributes that grant priviledges to log information.</summary>
        public ImmutableList<string> LogAccessAttributes {
            get {
                return _LogAccessAttributes;
            }
        }

        /// <summary>Gets a configuration broker manager for retrieving configured passwords.</summary>
        public ConfigurationBrokerManager<Password> Passwords {
            get {
                return _Passwords;
            }
        }

        /// <summary>Gets a configuration broker manager for retrieving registered resources.</summary>
        public ConfigurationBrokerManager<IResource> Resources {
            get {
                return _Resources;
            }
        }

        /// <summary>Gets a configuration broker manager for storing and retrieving settings.</summary>
        public ConfigurationBrokerManager<string> Settings {
            get {
                return _Settings;
            }
        }

        /// <summary>Gets a configuration broker manager for storing and retrieving scripts.</summary>
        public ConfigurationBrokerManager<Script> Scripts {
            get {
                return _Scripts;
            }
        }

        /// <summary>Gets a configuration broker manager for storing and retrieving user exception handlers.</summary>
        public ConfigurationBrokerManager<string> UserExceptionHandlers {
            get {
                return _UserExceptionHandlers;
            }
        }

        #endregion

        /// <summary>Gets the next automatic configuration item unique identifier.</summary>
        public string NextId {
            get {
                int id;
                // The lock keeps read, increment and write atomic. The first call returns "1", the
                // next "2", and so on.
                lock (_Lock) {
                    if (_Items.ContainsKey("NextId")) {
                        // The counter is stored as a boxed int; any other value under "NextId" in
                        // Items throws InvalidCastException here.
                        id = (int)_Items["NextId"];
                    }
                    else {
                        id = 1;
                    }
                    _Items["NextId"] = id + 1;
                    return id.ToString();
                }
            }
        }

        /// <summary>A string comparer that uses invariant en-US culture and ignores case.</summary>
        public class DralenexStringComparer : StringComparer {

            #region Private Fields

            private CompareInfo _CompareInfo;
            /// <summary>
            /// StringSort ranks hyphens and apostrophes as symbols instead of giving them the
            /// reduced weight used by word sort.
            /// </summary>
            private CompareOptions _CompareOptions = CompareOptions.IgnoreCase | CompareOptions.StringSort;

            #endregion

            public DralenexStringComparer() {
                // Passing false ignores user overrides of the culture, so results do not depend on
                // machine settings.
                _CompareInfo = new CultureInfo("en-US", false).CompareInfo;
            }

            public override int Compare(string x, string y) {
                return _CompareInfo.Compare(x, y, _CompareOptions);
            }

            public override bool Equals(string x, string y) {
                // Equality is defined through Compare so that equal and sorts-as-equal always
                // agree.
                return this.Compare(x, y) == 0;
            }

            public override int GetHashCode(string obj) {
                int hash = 17;
                // The hash is built from the same sort key Compare uses, so strings that compare
                // equal, such as "ABC" and "abc", hash alike. The arithmetic wraps on overflow in
                // the default unchecked context.
                byte[] keyData = _CompareInfo.GetSortKey(obj, _CompareOptions).KeyData;
                for (int i = 0; i < keyData.Length; i++) {
                    hash = (37 * hash) + keyData[i];
                }
                return hash;
            }
        }
    }
}
