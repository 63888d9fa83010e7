using System;

namespace Dralenex.System
{
  /// <summary>
  /// Specifies that a method will be invoked during initialization.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class InvokeDuringInitializationAttribute : Attribute
  {
    /// <summary>
    /// Gets a collection of dependent types.
    /// </summary>
    public readonly ImmutableList<Type> Dependencies;

    /// <summary>
    /// Initializes a new instance of the <see cref="InvokeDuringInitializationAttribute"/> class.
    /// </summary>
    /// <param name="dependencies">
    ///   A collection of dependent types.
    /// </param>
    public InvokeDuringInitializationAttribute(params Type[] dependencies)
    {
      // With no arguments, params supplies an empty array, giving an empty list; the types are
      // copied through the implicit conversion.
      Dependencies = dependencies;
    }
  }
}
