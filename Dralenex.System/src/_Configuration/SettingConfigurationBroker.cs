/*
 * Builds named settings from the Setting elements inside the Settings element of every
 * "/Configuration.xml" resource the configuration's resource brokers return. Each name maps to a
 * list of configured string values, one per element found, with names compared case-insensitively.
 * Which value wins is decided by Context.Overrides, which defers entirely to the resource each
 * setting came from.
 */
using System.Collections.Generic;
using System;
using System.Xml;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker("Setting")]
	internal sealed class SettingConfigurationBroker : ConfigurationBroker, IConfigurationBroker<string>
	{
		private Dictionary<string, List<ConfiguredObject<string>>> _Settings;


		public SettingConfigurationBroker(Configuration configuration) : base(configuration)
		{
			_Settings = new Dictionary<string, List<ConfiguredObject<string>>>(StringComparer.OrdinalIgnoreCase);
			// This relies on Configuration.Resources being usable while this broker is built, so
			// resource brokers must be ready before settings are loaded.
			foreach (ConfiguredObject<IResource> configuredResource in Configuration.Resources.GetConfiguredObjects("/Configuration.xml"))
			{
				XmlDocument xmlDocument = configuredResource.Object.ToXmlDocument();
				XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
				// The "ss" prefix must be bound here for the XPath queries below to match the
				// namespaced elements.
				namespaceManager.AddNamespace("ss", "http://telvato.com/suite/configuration");
				XmlElement settingsElement = (XmlElement) xmlDocument.DocumentElement.SelectSingleNode("ss:Settings", namespaceManager);
				// A configuration document without a Settings element contributes nothing.
				if (settingsElement != null)
				{
					foreach (XmlElement settingElement in settingsElement.SelectNodes("ss:Setting", namespaceManager))
					{
						try
						{
							string name = settingElement.GetAttribute("Name");
							if (!_Settings.ContainsKey(name)) { _Settings.Add(name, new List<ConfiguredObject<string>>()); }
							// XmlElement.GetAttribute returns an empty string for a missing
							// attribute, so a missing or blank Value is stored as null.
							string value = settingElement.GetAttribute("Value").Trim();
							if (string.IsNullOrEmpty(value)) { value = null; }
							_Settings[name].Add(new ConfiguredObject<string>(new Context(settingElement.OuterXml, configuredResource.Context, settingElement.GetAttribute("Description").Trim()), value));
						}
						catch (Exception exception)
						{
							// An error in one Setting element aborts the whole load, with the
							// element's XML and its resource in the message.
							throw new InvalidConfigurationException("Failed to initialize Setting from " + Context.GetSource(settingElement.OuterXml, configuredResource.Context) + ".", exception);
						}
					}
				}
			}
		}

		public IEnumerable<ConfiguredObject<string>> GetConfiguredObjects(string key)
		{
			if (_Settings.ContainsKey(key)) { return _Settings[key]; }
			else { return new ConfiguredObject<string>[0]; }
		}

		public IEnumerable<string> GetKeys()
		{
			return _Settings.Keys;
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly string SettingElementXml;
			public readonly ConfiguredObjectContext ResourceContext;
			public readonly string Description;


			public Context(string settingElementXml, ConfiguredObjectContext resourceContext, string description) : base(typeof(SettingConfigurationBroker))
			{
				this.SettingElementXml = settingElementXml;
				this.ResourceContext = resourceContext;
				this.Description = description;
			}

			public override object this[string attributeName]
			{
				get
				{
					if (attributeName == "Xml") { return SettingElementXml; }
					else if (attributeName == "ResourceContext") { return ResourceContext; }
					else if (attributeName == "Description") { return Description; }
					else { return base[attributeName]; }
				}
			}

			public static string GetSource(string settingElementXml, ConfiguredObjectContext context)
			{
				return "element '" + settingElementXml + "' in " + context.Source;
			}

			/// <summary>
			/// A setting overrides another only when its source resource overrides the other's;
			/// settings from the same resource never override each other.
			/// </summary>
			public override bool Overrides(ConfiguredObjectContext context)
			{
				if (context.BrokerType == typeof(SettingConfigurationBroker))
				{
					if (ResourceContext.Overrides(((Context) context).ResourceContext)) { return true; }
					else { return false; }
				}
				else { return false; }
			}

			public override string Source
			{
				get { return GetSource(SettingElementXml, ResourceContext); }
			}
		}
	}
}
