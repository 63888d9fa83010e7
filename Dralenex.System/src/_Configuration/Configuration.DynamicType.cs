/*
 * Collects application types marked with DynamicAttribute and groups them by the attribute's name,
 * case-insensitively, so configuration can list every type registered under a dynamic name. Each
 * entry gets a Context that records its type, assembly and namespace, plus the namespaces of base
 * classes that carry the same dynamic name. Overrides uses these records: one entry beats another
 * when its assembly overrides the other's assembly, or when one of its same-named base classes
 * lives in the other entry's namespace.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Dralenex.System._Configuration;

namespace Dralenex.System._Configuration {
    [ConfigurationBroker("DynamicType")]
    internal sealed class DynamicTypeConfigurationBroker : ConfigurationBroker, IConfigurationBroker<Type> {
        public DynamicTypeConfigurationBroker(Configuration configuration) : base(configuration) {
            _Types = new Dictionary<string, List<ConfiguredObject<Type>>>(StringComparer.OrdinalIgnoreCase);

            foreach (Type type in Dralenex.System.Configuration.GetApplicationTypes(typeof(DynamicAttribute))) {
                try {
                    // A failure on any one type is wrapped with the type and assembly names and
                    // aborts construction of the whole broker.
                    DynamicAttribute dynamicAttribute = (DynamicAttribute) Attribute.GetCustomAttribute(type, typeof(DynamicAttribute));

                    if (dynamicAttribute != null) {
                        string dynamicType = dynamicAttribute.Name;

                        // Several types may share a name, and they accumulate under one key in the
                        // order they are found.
                        if (!_Types.ContainsKey(dynamicType)) {
                            _Types.Add(dynamicType, new List<ConfiguredObject<Type>>());
                        }

                        _Types[dynamicType].Add(new ConfiguredObject<Type>(new Context(type, type.Assembly), type));
                    }
                } catch (Exception e) {
                    throw new InvalidConfigurationException("Failed to initialize Type from " + Context.GetSource(type, type.Assembly) + ".", e);
                }
            }
        }

        private Dictionary<string, List<ConfiguredObject<Type>>> _Types;

        public IEnumerable<ConfiguredObject<Type>> GetConfiguredObjects(string key) {
            if (_Types.ContainsKey(key)) {
                return _Types[key];
            }
            else {
                // An unknown key gives an empty sequence rather than null.
                return new ConfiguredObject<Type>[] {};
            }
        }

        public IEnumerable<string> GetKeys() {
            return _Types.Keys;
        }

        public class Context : ConfiguredObjectContext {
            public Context(Type type, Assembly assembly) : base(typeof(DynamicTypeConfigurationBroker)) {
                Type = type;
                Assembly = assembly;
                Namespace = type.Namespace;
                BaseNamespaces = new List<string>();

                // The cast relies on the type carrying DynamicAttribute, which the broker checks
                // before it builds a Context.
                string dynamicType = ((DynamicAttribute) Attribute.GetCustomAttribute(type, typeof(DynamicAttribute))).Name;

                Type baseType;
                // Walks the whole base chain. If C derives from B, which derives from A, and A and
                // C share the name "Widget" while B has none, only A's namespace is recorded. This
                // comparison is exact, unlike the case-insensitive grouping in the broker.
                while ((baseType = type.BaseType) != null) {
                    DynamicAttribute dynamicAttribute = (DynamicAttribute) Attribute.GetCustomAttribute(baseType, typeof(DynamicAttribute));

                    if (dynamicAttribute != null && dynamicAttribute.Name == dynamicType) {
                        BaseNamespaces.Add(baseType.Namespace);
                    }

                    type = baseType;
                }
            }

            public override bool Overrides(ConfiguredObjectContext context) {
                if (context.BrokerType == typeof(DynamicTypeConfigurationBroker)) {
                    // Contexts from other brokers are never overridden, and the casts are valid
                    // because the broker type has just been matched.
                    if (OverridesAssembliesAttribute.Overrides(Assembly, ((Context) context).Assembly)) {
                        return true;
                    }

                    return (BaseNamespaces.Find(s => s.Equals(((Context) context).Namespace, StringComparison.OrdinalIgnoreCase)) != null);
                }

                return false;
            }

            public readonly Type Type;

            public readonly Assembly Assembly;

            public readonly string Namespace;

            public readonly List<string> BaseNamespaces;

            public static string GetSource(Type type, Assembly assembly) {
                return "type '" + type.FullName + "' in assembly '" + assembly.GetName().Name + "'";
            }

            public override string Source {
                get {
                    return GetSource(Type, Assembly);
                }
            }
        }
    }
}
