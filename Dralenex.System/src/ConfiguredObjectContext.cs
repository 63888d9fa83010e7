/*
 * Describes where a configured object came from; subclasses supply Source and Overrides, which the
 * base leaves unsupported or false.
 */
using System;

namespace Dralenex.System
{
  public class ConfiguredObjectContext
  {
    private Type _BrokerType;
    public ConfiguredObjectContext(Type brokerType)
    {
      _BrokerType = brokerType;
    }

    public virtual object this[string attributeName]
    {
      get { throw new NotSupportedException(); }
    }

    public Type BrokerType
    {
      get { return _BrokerType; }
    }

    /// <summary>
    /// Returns -1 when context2 overrides context1 and 1 in the reverse case, so an overriding
    /// context sorts after the one it overrides; null on either side, or neither overriding, gives
    /// 0.
    /// </summary>
    public static int Compare(ConfiguredObjectContext context1, ConfiguredObjectContext context2)
    {
      if (context1 != null && context2 != null)
      {
        if (context2.Overrides(context1))
          return -1;

        if (context1.Overrides(context2))
          return 1;
      }

      return 0;
    }

    public virtual bool Overrides(ConfiguredObjectContext context)
    {
      return false;
    }

    public virtual string Source
    {
      get { throw new NotSupportedException(); }
    }
  }
}
