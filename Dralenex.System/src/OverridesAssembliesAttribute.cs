using System;
using System.Reflection;

namespace Dralenex.System {

    /// <summary>Indicates that the assembly overrides all assemblies with the specified names.</summary>
    /// <example>
    /// [assembly: OverridesAssembliesAttribute("Dralenex.Net")]
    /// </example>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class OverridesAssembliesAttribute : Attribute {

        ///<summary>The assembly names overriden by this assembly.</summary>
        public readonly ImmutableList<string> AssemblyNames;

        /// <summary>
        /// With no arguments the list is empty, so the assembly overrides nothing.
        /// </summary>
        public OverridesAssembliesAttribute()
            : this(new string[0]) { }

        ///<param name="assemblyName">The name of the overriden assembly.</param>
        public OverridesAssembliesAttribute(string assemblyName)
            : this(new string[] { assemblyName }) { }

        ///<param name="assemblyName1">The first overriden assembly.</param>
        ///<param name="assemblyName2">The second overriden assembly.</param>
        public OverridesAssembliesAttribute(string assemblyName1, string assemblyName2)
            : this(new string[] { assemblyName1, assemblyName2 }) { }

        ///<param name="assemblyName1">The first overriden assembly.</param>
        ///<param name="assemblyName2">The second overriden assembly.</param>
        ///<param name="assemblyName3">The third overriden assembly.</param>
        public OverridesAssembliesAttribute(string assemblyName1, string assemblyName2, string assemblyName3)
            : this(new string[] { assemblyName1, assemblyName2, assemblyName3 }) { }

        ///<param name="assemblyNames">The names of the overriden assemblies.</param>
        public OverridesAssembliesAttribute(params string[] assemblyNames) {
            this.AssemblyNames = assemblyNames;
        }

        /// <summary>Compares assemblies by reference by determining the assembly that overrides the other assembly.</summary>
        /// <param name="assembly1">The assembly to compare with the other assembly.</param>
        /// <param name="assembly2">The assembly to compare with the other assembly.</param>
        /// <returns>-1 if <paramref name="assembly2"/> overrides <paramref name="assembly1"/>, otherwise +1 if <paramref name="assembly1"/> overrides <paramref name="assembly2"/>, otherwise 0.</returns>
        public static int Compare(Assembly assembly1, Assembly assembly2) {
            // A null on either side compares as 0, meaning neither overrides the other.
            if (assembly1 != null && assembly2 != null) {
                // Only the simple assembly name is matched; version and public key are ignored.
                string assemblyName1 = assembly1.GetName().Name;
                OverridesAssembliesAttribute overridesAssembliesAttribute1 =
                    (OverridesAssembliesAttribute)Attribute.GetCustomAttribute(assembly1, typeof(OverridesAssembliesAttribute));
                string assemblyName2 = assembly2.GetName().Name;
                OverridesAssembliesAttribute overridesAssembliesAttribute2 =
                    (OverridesAssembliesAttribute)Attribute.GetCustomAttribute(assembly2, typeof(OverridesAssembliesAttribute));
                // assembly2 is checked first, so -1 sorts assembly1 earlier. When used with
                // List.Sort, an overridden assembly is placed before the assembly that overrides
                // it.
                if (overridesAssembliesAttribute2 != null && overridesAssembliesAttribute2.AssemblyNames.IndexOf(assemblyName1) != -1) { return -1; }
                if (overridesAssembliesAttribute1 != null && overridesAssembliesAttribute1.AssemblyNames.IndexOf(assemblyName2) != -1) { return +1; }
            }
            // Assemblies that do not name each other compare as equal, so Sort gives them no fixed
            // relative order.
            return 0;
        }

        /// <summary>Indicates whether one assembly overrides another assembly.</summary>
        /// <param name="assembly1">The assembly to compare with the other assembly.</param>
        /// <param name="assembly2">The assembly to compare with the other assembly.</param>
        public static bool Overrides(Assembly assembly1, Assembly assembly2) {
            // True only when assembly1 names assembly2 and assembly2 does not name assembly1,
            // because assembly2's list is checked first.
            return Compare(assembly1, assembly2) > 0;
        }
    }
}
