/*
 * Holds the string keys that name configuration properties; brokers are tagged with them through
 * ConfigurationBrokerAttribute, as ScriptConfigurationBroker is with Scripts, whose value is
 * "Script".
 */
using Dralenex.System._Configuration;

namespace Dralenex.System
{
  public sealed class ConfigurationProperty
  {
    public const string Scripts = "Script";
    public const string DataSources = "DataSource";
    public const string Settings = "Setting";
    public const string Resources = "Resource";
    public const string DynamicTypes = "DynamicType";
    public const string HttpHandlers = "HttpHandler";
    public const string UserExceptionHandlers = "UserExceptionHandlers";
    public const string DataProviders = "DataProvider";
    public const string Passwords = "Password";
    public const string Datasets = "Dataset";
  }
}
