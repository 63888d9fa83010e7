using System;
using System.Collections.Generic;
using System.Xml;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker ("DataProvider")]
	internal sealed class DataProviderConfigurationBroker
		: ConfigurationBroker, IConfigurationBroker <DataProvider>
	{
		private Dictionary <string, List <ConfiguredObject <DataProvider>>>
			_DataProviders;

		public DataProviderConfigurationBroker (Configuration configuration)
			: base (configuration)
		{
			_DataProviders = new Dictionary <string, List <ConfiguredObject <DataProvider>>>
				(StringComparer.OrdinalIgnoreCase);

			foreach (ConfiguredObject <IResource> configuredResource in Configuration.Resources.GetConfiguredObjects ("/Configuration.xml"))
			{
				DataProvider dataProvider;

				XmlDocument document = configuredResource.Object.ToXmlDocument();
				XmlNamespaceManager namespaces = new XmlNamespaceManager (document.NameTable);
				namespaces.AddNamespace ("ss", "http://telvato.com/suite/configuration");

				XmlElement dataProvidersElement = (XmlElement) document.DocumentElement.SelectSingleNode ("ss:DataProviders", namespaces);

				if (dataProvidersElement != null)
				{
					foreach (XmlElement dataProviderElement in dataProvidersElement.SelectNodes ("ss:DataProvider", namespaces))
					{
						string name = dataProviderElement.GetAttribute ("Name");

						if (! _DataProviders.ContainsKey (name))
							_DataProviders.Add (name, new List <ConfiguredObject <DataProvider>> ());

						string assemblyName = dataProviderElement.GetAttribute ("Assembly");
						string connectionType = dataProviderElement.GetAttribute ("ConnectionType");
						string connectionStringBuilderType = dataProviderElement.GetAttribute ("ConnectionStringBuilderType");

						dataProvider = new DataProvider
							(name, assemblyName, connectionType, connectionStringBuilderType);

						_DataProviders [name].Add (new ConfiguredObject <DataProvider>
							(new Context (dataProviderElement.OuterXml, configuredResource.Context), dataProvider));
					}
				}
			}
		}

		public IEnumerable <ConfiguredObject <DataProvider>> GetConfiguredObjects (string key)
		{
			if (_DataProviders.ContainsKey (key))
				return _DataProviders [key];
			else
				return new ConfiguredObject <DataProvider> [] { };
		}

		public IEnumerable <string> GetKeys ()
		{
			return _DataProviders.Keys;
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly string DataProviderElementXml;
			public readonly ConfiguredObjectContext ResourceContext;

			public Context (string dataProviderElementXml, ConfiguredObjectContext resourceContext)
				: base (typeof (DataProviderConfigurationBroker))
			{
				DataProviderElementXml = dataProviderElementXml;
				ResourceContext = resourceContext;
			}

			public static string GetSource (string dataProviderElementXml, ConfiguredObjectContext context)
			{
				return ("element '" + dataProviderElementXml + "' in " + context.Source);
			}

			public override bool Overrides (ConfiguredObjectContext context)
			{
				if (context.BrokerType == typeof (DataProviderConfigurationBroker))
				{
					if (ResourceContext.Overrides (((Context) context).ResourceContext))
						return true;

					return false;
				}

				return false;
			}

			public override string Source
			{
				get { return GetSource (DataProviderElementXml, ResourceContext); }
			}
		}
	}
}
