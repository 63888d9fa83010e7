using System;

namespace Dralenex.System
{
  /// <summary>
  /// Applied to an assembly to indicate that it is a Dralenex Framework application assembly.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  public sealed class ApplicationAssemblyAttribute : Attribute
  {
    /// <summary>
    /// The list of namespaces labels.
    /// </summary>
    public readonly ImmutableList<string> Namespaces;

    /// <summary>
    /// Initializes a new instance of the <see cref="Dralenex.System.ApplicationAssemblyAttribute" /> class.
    /// </summary>
    public ApplicationAssemblyAttribute() : this(new string [] { })
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Dralenex.System.ApplicationAssemblyAttribute" /> class.
    /// </summary>
    /// <param name="namespace">
    /// The name of the namespace.
    /// </param>
    public ApplicationAssemblyAttribute(string @namespace) : this(new string [] { @namespace })
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationAssemblyAttribute" /> class.
    /// </summary>
    /// <param name="namespace1">
    /// The name of the first namespace.
    /// </param>
    /// <param name="namespace2">
    /// The name of the second namespace.
    /// </param>
    public ApplicationAssemblyAttribute(string namespace1, string namespace2) : this(new string [] { namespace1, namespace2 })
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationAssemblyAttribute" /> class.
    /// </summary>
    /// <param name="namespace1">
    /// The name of the first namespace.
    /// </param>
    /// <param name="namespace2">
    /// The name of the second namespace.
    /// </param>
    /// <param name="namespace3">
    /// The name of the third namespace.
    /// </param>
    public ApplicationAssemblyAttribute(string namespace1, string namespace2, string namespace3) : this(new string [] { namespace1, namespace2, namespace3 })
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Dralenex.System.ApplicationAssemblyAttribute" /> class.
    /// </summary>
    public ApplicationAssemblyAttribute(params string[] namespaces)
    {
      // The array is cast to ImmutableList through Array; this works only if ImmutableList accepts
      // that conversion. The list keeps the order of the arguments, including any null entries.
      Namespaces = (ImmutableList<string>)(Array)namespaces;
    }
  }
}
