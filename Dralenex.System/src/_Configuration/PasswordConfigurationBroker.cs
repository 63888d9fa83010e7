using System;
using System.Collections.Generic;
using System.Xml;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker ("Password")]
	internal sealed class PasswordConfigurationBroker
		: ConfigurationBroker, IConfigurationBroker <Password>
	{
		public PasswordConfigurationBroker (Configuration configuration)
			: base (configuration)
		{
		}

		public IEnumerable <ConfiguredObject <Password>> GetConfiguredObjects (string key)
		{
			List <ConfiguredObject <Password>> passwords = new List <ConfiguredObject <Password>> ();

			foreach (ConfiguredObject <IResource> configuredResource in Configuration.Resources.GetConfiguredObjects ("/Passwords.xml"))
			{
				Password password;

				XmlDocument document = configuredResource.Object.ToXmlDocument();
				XmlNamespaceManager namespaces = new XmlNamespaceManager (document.NameTable);
				namespaces.AddNamespace ("ss", "http://telvato.com/suite/passwords");

				string [] prefixes = { "", "Hashed", "Masked", "Protected", "OAuth2" };

				foreach (string prefix in prefixes)
				{
					string passwordName = prefix + "Password";

					foreach (XmlElement passwordElement in document.DocumentElement.SelectNodes ("ss:" + passwordName, namespaces))
					{
						if (passwordElement.GetAttribute ("Name").Equals (key, StringComparison.OrdinalIgnoreCase))
						{
							password = null;

							if (prefix == "")
								password = new PlainPassword (passwordElement.GetAttribute ("Value"));
							else if (prefix == "Hashed")
								password = new HashedPassword (passwordElement.GetAttribute ("Value"), passwordElement.GetAttribute ("Salt"));
							else if (prefix == "Masked")
								password = new MaskedPassword (passwordElement.GetAttribute ("Value"));
							else if (prefix == "Protected")
								password = new ProtectedPassword (passwordElement.GetAttribute ("Value"));
							else if (prefix == "OAuth2")
								password = new OAuth2Password
									(passwordElement.GetAttribute ("AccessToken"),
									passwordElement.GetAttribute ("ExpiresAt"),
									passwordElement.GetAttribute ("RefreshToken"),
									passwordElement.GetAttribute ("AccessCode"),
									passwordElement.GetAttribute ("AuthorizationServer"));

							// clear password value in passwordElement.OuterXml

							passwordElement.SetAttribute ("Value", "********");

							if (prefix == "OAuth2")
							{
								passwordElement.SetAttribute ("AccessToken", "********");
								passwordElement.SetAttribute ("RefreshToken", "********");
								passwordElement.SetAttribute ("AccessCode", "********");
							}

							// return ConfiguredObject

							passwords.Add (new ConfiguredObject <Password>
								(new Context (passwordElement.OuterXml, configuredResource.Context), password, false));

							goto nextResource;
						}
					}
				}

				nextResource: ;
			}

			return passwords;
		}

		public IEnumerable <string> GetKeys ()
		{
			List <string> passwords = new List <string> ();

			foreach (ConfiguredObject <IResource> configuredResource in Configuration.Resources.GetConfiguredObjects ("/Passwords.xml"))
			{
				XmlDocument document = configuredResource.Object.ToXmlDocument();
				XmlNamespaceManager namespaces = new XmlNamespaceManager (document.NameTable);
				namespaces.AddNamespace ("ss", "http://telvato.com/suite/passwords");

				foreach (XmlElement passwordElement in document.DocumentElement.SelectNodes ("ss:*", namespaces))
				{
					if (passwords.FindIndex (delegate (string n)
					{
						return n.Equals (passwordElement.GetAttribute ("Name"), StringComparison.OrdinalIgnoreCase);
					}) == -1)
						passwords.Add (passwordElement.GetAttribute ("Name"));
				}
			}

			return passwords;
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly string PasswordElementXml;
			public readonly ConfiguredObjectContext ResourceContext;

			public Context (string passwordElementXml, ConfiguredObjectContext resourceContext)
				: base (typeof (PasswordConfigurationBroker))
			{
				PasswordElementXml = passwordElementXml;
				ResourceContext = resourceContext;
			}

			public static string GetSource (string passwordElementXml, ConfiguredObjectContext context)
			{
				return ("element '" + passwordElementXml + "' in " + context.Source);
			}

			public override bool Overrides (ConfiguredObjectContext context)
			{
				if (context.BrokerType == typeof (PasswordConfigurationBroker))
				{
					if (ResourceContext.Overrides (((Context) context).ResourceContext))
						return true;

					return false;
				}

				return false;
			}

			public override string Source
			{
				get { return GetSource (PasswordElementXml, ResourceContext); }
			}
		}
	}
}
