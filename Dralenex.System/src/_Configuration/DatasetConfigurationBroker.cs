using System;
using System.Collections.Generic;
using System.Xml;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker ("Dataset")]
	internal sealed class DatasetConfigurationBroker
		: ConfigurationBroker, IConfigurationBroker <Dataset>
	{
		private Dictionary <string, List <ConfiguredObject <Dataset>>>
			_Datasets;

		public DatasetConfigurationBroker (Configuration configuration)
			: base (configuration)
		{
			_Datasets = new Dictionary <string, List <ConfiguredObject <Dataset>>>
				(StringComparer.OrdinalIgnoreCase);

			foreach (ConfiguredObject <IResource> configuredResource in Configuration.Resources.GetConfiguredObjects ("/Configuration.xml"))
			{
				Dataset dataset;

				XmlDocument document = configuredResource.Object.ToXmlDocument();
				XmlNamespaceManager namespaces = new XmlNamespaceManager (document.NameTable);
				namespaces.AddNamespace ("ss", "http://telvato.com/suite/configuration");

				XmlElement datasetsElement = (XmlElement) document.DocumentElement.SelectSingleNode ("ss:Datasets", namespaces);

				if (datasetsElement != null)
				{
					foreach (XmlElement datasetElement in datasetsElement.SelectNodes ("ss:Dataset", namespaces))
					{
						string name = datasetElement.GetAttribute ("Name");

						if (! _Datasets.ContainsKey (name))
							_Datasets.Add (name, new List <ConfiguredObject <Dataset>> ());

						string title = datasetElement.GetAttribute ("Title");
						string path = datasetElement.GetAttribute ("Path");
						string fileName = datasetElement.GetAttribute ("FileName");
						string url = datasetElement.GetAttribute ("Url");
						int urlExpiration = Convert.ToInt32 (datasetElement.HasAttribute ("UrlExpiration") ?
							datasetElement.GetAttribute ("UrlExpiration") : "1");
						string urlPassword = datasetElement.GetAttribute ("UrlPassword");
						string synchronizeUrl = datasetElement.GetAttribute ("SynchronizeUrl");
						bool synchronized = String.Equals (datasetElement.GetAttribute ("Synchronized"), "Y", StringComparison.OrdinalIgnoreCase);

						dataset = new Dataset
							(name, title, path, fileName, url, urlExpiration, urlPassword, synchronizeUrl, synchronized);

						_Datasets [name].Add (new ConfiguredObject <Dataset>
							(new Context (datasetElement.OuterXml, configuredResource.Context), dataset));
					}
				}
			}
		}

		public IEnumerable <ConfiguredObject<Dataset>> GetConfiguredObjects (string key)
		{
			if (_Datasets.ContainsKey (key))
				return _Datasets [key];
			else
				return new ConfiguredObject <Dataset> [] { };
		}

		public IEnumerable <string> GetKeys ()
		{
			return _Datasets.Keys;
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly string DatasetElementXml;
			public readonly ConfiguredObjectContext ResourceContext;

			public Context (string datasetElementXml, ConfiguredObjectContext resourceContext)
				: base (typeof (DatasetConfigurationBroker))
			{
				DatasetElementXml = datasetElementXml;
				ResourceContext = resourceContext;
			}

			public static string GetSource (string datasetElementXml, ConfiguredObjectContext context)
			{
				return ("element '" + datasetElementXml + "' in " + context.Source);
			}

			public override bool Overrides (ConfiguredObjectContext context)
			{
				if (context.BrokerType == typeof (DatasetConfigurationBroker))
				{
					if (ResourceContext.Overrides (((Context) context).ResourceContext))
						return true;

					return false;
				}

				return false;
			}

			public override string Source
			{
				get { return GetSource (DatasetElementXml, ResourceContext); }
			}
		}
	}
}
