/*
 * Builds every configured DataSource from the DataSources element of each Configuration.xml
 * resource, grouped by name without regard to case. Each DataSource element's Type attribute picks
 * the subclass, and an empty ConnectionString attribute falls back to the application's
 * connectionStrings entry of the same name. Each object is stored with a Context holding its
 * element XML and its resource's context, and Context.Overrides defers to those resource contexts
 * to rank definitions of the same name. GetConfiguredObjects returns all definitions for a name in
 * the order they were read.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;

namespace Dralenex.System._Configuration
{
  [ConfigurationBroker("DataSource")]
  internal sealed class DataSourceConfigurationBroker : ConfigurationBroker, IConfigurationBroker<DataSource>
  {
    private Dictionary<string, List<ConfiguredObject<DataSource>>> _DataSources;

    public DataSourceConfigurationBroker(Configuration configuration) : base(configuration)
    {
      // Case-insensitive keys make "Main" and "main" the same data source name.
      this._DataSources = new Dictionary<string, List<ConfiguredObject<DataSource>>>(StringComparer.OrdinalIgnoreCase);
      DataSource dataSource;
      foreach (ConfiguredObject<IResource> configuredResource in this.Configuration.Resources.GetConfiguredObjects("/Configuration.xml"))
      {
        XmlDocument xmlDocument = configuredResource.Object.ToXmlDocument();
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
        // Elements are matched only in this namespace through the "ss" prefix; unqualified
        // elements are ignored.
        nsmgr.AddNamespace("ss", "http://telvato.com/suite/configuration");
        XmlElement dataSourcesElement = (XmlElement)xmlDocument.DocumentElement.SelectSingleNode("ss:DataSources", nsmgr);
        if (dataSourcesElement != null)
        {
          foreach (XmlElement dataSourceElement in dataSourcesElement.SelectNodes("ss:DataSource", nsmgr))
          {
            string name = dataSourceElement.GetAttribute("Name");
            // The list is created on first sight of a name, so later definitions with that name
            // are added beside earlier ones instead of replacing them.
            if (!this._DataSources.ContainsKey(name))
              this._DataSources.Add(name, new List<ConfiguredObject<DataSource>>());
            string type = dataSourceElement.GetAttribute("Type");
            string dataProviderName = dataSourceElement.GetAttribute("Provider");
            string connectionString = dataSourceElement.GetAttribute("ConnectionString");
            // GetAttribute returns an empty string for a missing attribute, so the fallback
            // applies when it is absent or empty; if there is no matching connectionStrings entry
            // either, it stays empty.
            if (connectionString == null || connectionString.Length == 0)
            {
              if (ConfigurationManager.ConnectionStrings[name] != null)
                connectionString = ConfigurationManager.ConnectionStrings[name].ConnectionString;
            }
            string transactionIsolationLevel = dataSourceElement.GetAttribute("TransactionIsolationLevel");
            string access = dataSourceElement.GetAttribute("Access");
            // Type matches case-insensitively; a missing or unknown Type throws
            // NotSupportedException and stops construction of the whole broker.
            if (type.Equals("MySQL", StringComparison.OrdinalIgnoreCase))
              dataSource = new MySQLDataSource(configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access);
            else if (type.Equals("Odbc", StringComparison.OrdinalIgnoreCase))
              dataSource = new OdbcDataSource(configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access);
            else if (type.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
              dataSource = new OracleDataSource(configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access);
            else if (type.Equals("SQLServer", StringComparison.OrdinalIgnoreCase))
              dataSource = new SQLServerDataSource(configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access);
            else if (type.Equals("SQLServerDebug", StringComparison.OrdinalIgnoreCase))
              dataSource = new SQLServerDebugDataSource(configuration, name, connectionString, dataProviderName, transactionIsolationLevel, access);
            else
              throw new NotSupportedException();
            this._DataSources[name].Add(new ConfiguredObject<DataSource>(new DataSourceConfigurationBroker.Context(dataSourceElement.OuterXml, configuredResource.Context), dataSource));
          }
        }
      }
    }

    public IEnumerable<ConfiguredObject<DataSource>> GetConfiguredObjects(string key)
    {
      // An unknown name yields an empty array rather than null.
      if (!this._DataSources.ContainsKey(key))
        return new ConfiguredObject<DataSource>[0];
      return this._DataSources[key];
    }

    public IEnumerable<string> GetKeys()
    {
      return this._DataSources.Keys;
    }

    public class Context : ConfiguredObjectContext
    {
      public readonly string DataSourceElementXml;
      public readonly ConfiguredObjectContext ResourceContext;

      public Context(string dataSourceElementXml, ConfiguredObjectContext resourceContext)
        : base(typeof(DataSourceConfigurationBroker))
      {
        this.DataSourceElementXml = dataSourceElementXml;
        this.ResourceContext = resourceContext;
      }

      public static string GetSource(string dataSourceElementXml, ConfiguredObjectContext context)
      {
        // Produces text such as element '<DataSource .../>' in followed by the resource's own
        // source description.
        return "element '" + dataSourceElementXml + "' in " + context.Source;
      }

      public override bool Overrides(ConfiguredObjectContext context)
      {
        // Contexts from another broker are never overridden; otherwise precedence is whatever the
        // resource contexts decide. The cast relies on the broker type check before it.
        if (!(context.BrokerType == typeof(DataSourceConfigurationBroker)) || !this.ResourceContext.Overrides(((DataSourceConfigurationBroker.Context)context).ResourceContext))
          return false;
        return true;
      }

      public override string Source
      {
        get
        {
          return GetSource(this.DataSourceElementXml, this.ResourceContext);
        }
      }
    }
  }
}
