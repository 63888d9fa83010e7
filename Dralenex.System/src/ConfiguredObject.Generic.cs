/*
 * Typed view of a configured object: the constructors accept only a T, and Object casts the stored
 * untyped object back to T.
 */
using System;

namespace Dralenex.System
{
  public sealed class ConfiguredObject<T> : ConfiguredObject
  {
    public ConfiguredObject(ConfiguredObjectContext context, T @object) :
      base(context, @object)
    {}

    public ConfiguredObject(ConfiguredObjectContext context, T @object, bool cacheable) :
      base(context, @object, cacheable)
    {}

    public new T Object
    {
      get { return (T)base.UntypedObject; }
    }
  }
}
