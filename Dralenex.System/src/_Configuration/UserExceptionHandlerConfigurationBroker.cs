/*
 * Collects user exception handler URLs from every Configuration.xml resource, grouped by the Type
 * attribute of each UserExceptionHandler element. The enclosing UserExceptionHandlers element's
 * own Url is filed under the key *. Each URL is wrapped with a Context that remembers its element
 * and resource, supplies error text, and decides precedence by comparing resource contexts.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker("UserExceptionHandlers")]
	internal sealed class UserExceptionHandlerConfigurationBroker : ConfigurationBroker, IConfigurationBroker<string>
	{
		/// <summary>
		/// Lists per type key, compared case-insensitively; a type gains one entry for each element
		/// naming it, across all resources.
		/// </summary>
		private Dictionary<string, List<ConfiguredObject<string>>> _UserExceptionHandlers;

		public UserExceptionHandlerConfigurationBroker(Configuration configuration): base(configuration)
		{
			this._UserExceptionHandlers = new Dictionary<string, List<ConfiguredObject<string>>>(StringComparer.OrdinalIgnoreCase);

			foreach (ConfiguredObject<IResource> configURIs in this.Configuration.Resources.GetConfiguredObjects("/Configuration.xml"))
			{
				XmlDocument document = configURIs.Object.ToXmlDocument();

				XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);

				nsmgr.AddNamespace("ss", "http://telvato.com/suite/configuration");

				XmlElement userExceptionHandlersNode = (XmlElement) document.DocumentElement.SelectSingleNode("ss:UserExceptionHandlers", nsmgr);

				if (userExceptionHandlersNode != null)
				{
					foreach (XmlElement userExceptionHandlerNode in userExceptionHandlersNode.SelectNodes("ss:UserExceptionHandler", nsmgr))
						try
						{
							string type = userExceptionHandlerNode.GetAttribute("Type");

							if (!this._UserExceptionHandlers.ContainsKey(type))
								this._UserExceptionHandlers.Add(type, new List<ConfiguredObject<string>>());

							string url = userExceptionHandlerNode.GetAttribute("Url").Trim();
							
							// A Url that is empty after trimming is stored as null.
							if (url == "")
								url = null;

							this._UserExceptionHandlers[type].Add(new ConfiguredObject<string>(new Context(userExceptionHandlerNode.OuterXml, configURIs.Context), url));
						}
						catch (Exception e)
						{
							throw new InvalidConfigurationException("Failed to initialize User Exception Handler from " + Context.GetSource(userExceptionHandlerNode.OuterXml, configURIs.Context) + ".",
								e);
						}

					try
					{
						// Each resource with a UserExceptionHandlers element adds one * entry,
						// even when that element's Url trims to empty, in which case the entry's
						// value is null.
						if (!this._UserExceptionHandlers.ContainsKey("*"))
							this._UserExceptionHandlers.Add("*", new List<ConfiguredObject<string>>());

						string url = userExceptionHandlersNode.GetAttribute("Url").Trim();
							
						if (url == "")
							url = null;

						// The fixed text <UserExceptionHandlers> is recorded as the element XML
						// for this default entry, so error and Source text name the container
						// element.
						this._UserExceptionHandlers["*"].Add(new ConfiguredObject<string>(new Context("<UserExceptionHandlers>", configURIs.Context), url));
					}
					catch (Exception e)
					{
						throw new InvalidConfigurationException("Failed to initialize User Exception Handler from " + Context.GetSource("<UserExceptionHandlers>", configURIs.Context) + ".",
							e);
					}
				}
			}
		}

		/// <summary>
		/// An unknown type yields an empty array rather than null, so callers can always enumerate
		/// the result.
		/// </summary>
		public IEnumerable<ConfiguredObject<string>> GetConfiguredObjects(string key)
		{
			if (this._UserExceptionHandlers.ContainsKey(key))
				return this._UserExceptionHandlers[key];
			else
				return new ConfiguredObject<string>[] {};
		}

		public IEnumerable<string> GetKeys()
		{
			// Returns the dictionary's live key collection, not a copy.
			return this._UserExceptionHandlers.Keys;
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly string UserExceptionHandlerElementXml;
			public readonly ConfiguredObjectContext ResourceContext;

			public Context(string userExceptionHandlerElementXml, ConfiguredObjectContext resourceContext): base(typeof(UserExceptionHandlerConfigurationBroker))
			{
				this.UserExceptionHandlerElementXml = userExceptionHandlerElementXml;
				this.ResourceContext                  = resourceContext;
			}

			public static string GetSource(string userExceptionHandlerElementXml, ConfiguredObjectContext context)
			{
				return "element '" + userExceptionHandlerElementXml + "' in " + context.Source;
			}

			public override bool Overrides(ConfiguredObjectContext context)
			{
				// Only another user exception handler context can be overridden, and the decision
				// is passed on to the two resource contexts.
				if (context.BrokerType == typeof(UserExceptionHandlerConfigurationBroker))
				{
					if (this.ResourceContext.Overrides(((Context) context).ResourceContext))
						return true;
					else
						return false;
				}
				else
					return false;
			}

			public override string Source
			{
				get
				{
					return Context.GetSource(this.UserExceptionHandlerElementXml, this.ResourceContext);
				}
			}
		}
	}
}
