using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;

namespace Dralenex.System._Configuration
{
  /// <summary>
  /// Collects every DataSource element from all Configuration.xml resources, grouped by name
  /// regardless of letter case.
  /// </summary>
  [ConfigurationBroker("DataSource")]
  internal sealed class DataSourceConfigurationBroker : ConfigurationBroker, IConfigurationBroker<DataSource>
  {
    private Dictionary<string, List<ConfiguredObject<DataSource>>> _DataSources;

    public DataSourceConfigurationBroker(Configuration configuration) : base(configuration)
    {
      this._DataSources = new Dictionary<string, List<ConfiguredObject<DataSource>>>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
      DataSource dataSource;
      // Several resources may define the same name; each definition is kept in its list in the
      // order the resources are enumerated.
      foreach (ConfiguredObject<IResource> configuredObject1 in this.Configuration.Resources.GetConfiguredObjects("/Configuration.xml"))
      {
        ConfiguredObject<IResource> configuredObject = configuredObject1;
        XmlDocument xmlDocument = ((IResource)configuredObject.Object).ToXmlDocument();
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
        nsmgr.AddNamespace("ss", "http://telvato.com/suite/configuration");
        XmlElement xmlElement1 = (XmlElement)xmlDocument.DocumentElement.SelectSingleNode("ss:DataSources", nsmgr);
        if (xmlElement1 != null)
        {
          foreach (XmlElement xmlElement2 in xmlElement1.SelectNodes("ss:DataSource", nsmgr))
          {
            string attribute1 = xmlElement2.GetAttribute("Name");
            // GetAttribute returns an empty string when Name is missing, so unnamed entries
            // collect under the empty key.
            if (!this._DataSources.ContainsKey(attribute1))
              this._DataSources.Add(attribute1, new List<ConfiguredObject<DataSource>>());
            string attribute2 = xmlElement2.GetAttribute("Type");
            string attribute3 = xmlElement2.GetAttribute("Provider");
            string attribute4 = xmlElement2.GetAttribute("ConnectionString");
            // An empty ConnectionString attribute falls back to the application's
            // connectionStrings entry with the same name, if one exists.
            if (attribute4 == null || attribute4.Length == 0)
            {
              if (ConfigurationManager.ConnectionStrings[attribute1] != null)
                attribute4 = ConfigurationManager.ConnectionStrings[attribute1].ConnectionString;
            }
            string attribute5 = xmlElement2.GetAttribute("TransactionIsolationLevel");
            string attribute6 = xmlElement2.GetAttribute("Access");
            // Type is compared case-insensitively; a missing or unknown Type throws
            // NotSupportedException and aborts loading the whole broker.
            if (attribute2.Equals("MySQL", StringComparison.OrdinalIgnoreCase))
              dataSource = (DataSource)new MySQLDataSource(configuration, attribute1, attribute4, attribute3, attribute5, attribute6);
            else if (attribute2.Equals("Odbc", StringComparison.OrdinalIgnoreCase))
              dataSource = (DataSource)new OdbcDataSource(configuration, attribute1, attribute4, attribute3, attribute5, attribute6);
            else if (attribute2.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
              dataSource = (DataSource)new OracleDataSource(configuration, attribute1, attribute4, attribute3, attribute5, attribute6);
            else if (attribute2.Equals("SQLServer", StringComparison.OrdinalIgnoreCase))
              dataSource = (DataSource)new SQLServerDataSource(configuration, attribute1, attribute4, attribute3, attribute5, attribute6);
            else if (attribute2.Equals("SQLServerDebug", StringComparison.OrdinalIgnoreCase))
              dataSource = (DataSource)new SQLServerDebugDataSource(configuration, attribute1, attribute4, attribute3, attribute5, attribute6);
            else
              throw new NotSupportedException();
            // The element's XML and its resource context are kept so errors can name the exact
            // source element and override order can be decided.
            this._DataSources[attribute1].Add(new ConfiguredObject<DataSource>((ConfiguredObjectContext)new DataSourceConfigurationBroker.Context(xmlElement2.OuterXml, configuredObject.Context), dataSource));
          }
        }
      }
    }

    public IEnumerable<ConfiguredObject<DataSource>> GetConfiguredObjects(string key)
    {
      if (!this._DataSources.ContainsKey(key))
        return (IEnumerable<ConfiguredObject<DataSource>>)new ConfiguredObject<DataSource>[0];
      return (IEnumerable<ConfiguredObject<DataSource>>)this._DataSources[key];
    }

    public IEnumerable<string> GetKeys()
    {
      return (IEnumerable<string>)this._DataSources.Keys;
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
        return "element '" + dataSourceElementXml + "' in " + context.Source;
      }

      public override bool Overrides(ConfiguredObjectContext context)
      {
        // Only contexts from this broker are comparable; precedence then follows the owning
        // resources' contexts.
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
