/*
 * Base for configuration brokers, which hold the Configuration they read from; the attribute tags
 * a broker class with the ConfigurationProperty key it serves.
 */
using System;

namespace Dralenex.System
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ConfigurationBrokerAttribute : Attribute
  {
    public readonly string Property;

    public ConfigurationBrokerAttribute(string property)
    {
      Property = property;
    }
  }

  public class ConfigurationBroker
  {
    private Configuration _Configuration;

    public ConfigurationBroker(Configuration configuration)
    {
      _Configuration = configuration;
    }

    public Configuration Configuration
    {
      get { return _Configuration; }
    }
  }
}
