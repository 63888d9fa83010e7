/*
 * Loads named scripts from every Configuration.xml resource into lists keyed by "@" plus the
 * element's Name, matched case-insensitively. Each Script element becomes a configured script
 * paired with a Context. That Context records the element XML and the resource context, and
 * Overrides ranks contexts by their resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Dralenex.System._Configuration
{
  [ConfigurationBroker(ConfigurationProperty.Scripts)]
  internal sealed class ScriptConfigurationBroker : ConfigurationBroker, IConfigurationBroker<Script>
  {
    private Dictionary<string, List<ConfiguredObject<Script>>> _Scripts;

    public ScriptConfigurationBroker(Configuration configuration) :
      base(configuration)
    {
      _Scripts = new Dictionary<string, List<ConfiguredObject<Script>>>(StringComparer.OrdinalIgnoreCase);

      foreach (ConfiguredObject<IResource> resourceObject in Configuration.Resources.GetConfiguredObjects("/Configuration.xml"))
      {
        var xmlDocument = resourceObject.Object.ToXmlDocument();
        var xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
        xmlNamespaceManager.AddNamespace("ss", "http://telvato.com/suite/configuration");

        var scripts = (XmlElement)xmlDocument.DocumentElement.SelectSingleNode("ss:Scripts", xmlNamespaceManager);
        if (scripts != null)
        {
          // One User instance is shared by every script read from this resource, so those scripts
          // skip the shared compile cache.
          User user = new User();
          foreach (XmlElement script in scripts.SelectNodes("ss:Script", xmlNamespaceManager))
          {
            try
            {
              var key = "@" + script.GetAttribute("Name");
              // Several resources or several elements may define the same name; each one adds
              // another entry to that name's list.
              if (!_Scripts.ContainsKey(key))
                _Scripts.Add(key, new List<ConfiguredObject<Script>>());

              var scriptValue = script.GetAttribute("Value").Trim();
              // A blank or whitespace-only Value is kept as an entry with a null Script rather
              // than skipped.
              if (scriptValue == "")
                scriptValue = null;

              Script scriptObject = scriptValue != null ? new Script(scriptValue, user, true) : null;
              _Scripts[key].Add(new ConfiguredObject<Script>(new Context(script.OuterXml, resourceObject.Context), scriptObject));
            }
            catch (Exception e)
            {
              // Any failure is rethrown with the element XML and the resource's source, so the
              // failing entry can be located.
              throw new InvalidConfigurationException("Failed to initialize Script from " + Context.GetSource(script.OuterXml, resourceObject.Context) + ".", e);
            }
          }
        }
      }
    }

    public IEnumerable<ConfiguredObject<Script>> GetConfiguredObjects(string key)
    {
      if (_Scripts.ContainsKey(key))
        return _Scripts[key];

      // Unknown keys give an empty sequence, never null.
      return new ConfiguredObject<Script>[0];
    }

    public IEnumerable<string> GetKeys()
    {
      return _Scripts.Keys;
    }

    public class Context : ConfiguredObjectContext
    {
      public readonly string ScriptElementXml;
      public readonly ConfiguredObjectContext ResourceContext;

      public Context(string scriptElementXml, ConfiguredObjectContext resourceContext) :
        base(typeof(ScriptConfigurationBroker))
      {
        ScriptElementXml = scriptElementXml;
        ResourceContext = resourceContext;
      }

      public static string GetSource(string scriptElementXml, ConfiguredObjectContext context)
      {
        return "element '" + scriptElementXml + "' in " + context.Source;
      }

      /// <summary>
      /// A script context overrides another script context only when its resource context overrides
      /// that one's; contexts from other brokers are never overridden.
      /// </summary>
      public override bool Overrides(ConfiguredObjectContext context)
      {
        if (context.BrokerType == typeof(ScriptConfigurationBroker))
        {
          if (ResourceContext.Overrides(((Context)context).ResourceContext))
            return true;

          return false;
        }

        return false;
      }

      public override string Source
      {
        get { return GetSource(ScriptElementXml, ResourceContext); }
      }
    }
  }
}
