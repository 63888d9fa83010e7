using System;

namespace Dralenex.System
{
  /// <summary>
  /// Specifies the name under which a class is made available for
  /// dynamic loading.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited=false)]
  public sealed class DynamicAttribute : Attribute
  {
    /// <summary>
    /// Gets the name of the dynamically loaded class.
    /// </summary>
    public readonly String Name;

    /// <summary>
    /// Initializes a new instance of the <see cref="DynamicAttribute"/> class.
    /// </summary>
    /// <param name="name">
    ///   The name of the dynamically loaded class.
    /// </param>
    public DynamicAttribute(String name)
    {
      // Null is rejected; an empty name is accepted.
      if (name == null) throw new ArgumentNullException("name");
      Name = name;
    }
  }
}
