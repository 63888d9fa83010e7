/*
 * Registers HTTP handlers for dynamically generated templates. Add runs the url's Xml template,
 * derives a "/temp/<hash>.xml" key, reads handler settings from the root element's attributes and
 * stores a TemplateHttpHandler under that key. GetConfiguredObjects and GetKeys serve lookups. The
 * handlers live in a static dictionary guarded by one lock and shared by all instances, and each
 * new broker replaces it, dropping every earlier registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml._Configuration
{
	[ConfigurationBroker("HttpHandler")]
	sealed class DynamicTemplateHttpHandlerConfigurationBroker : ConfigurationBroker, IConfigurationBroker<HttpHandler>
	{
		static object __Lock = new object();

		public DynamicTemplateHttpHandlerConfigurationBroker
			(
			Configuration configuration
			)
			:
			base(configuration)
		{
			lock (__Lock)
				__HttpHandlers = new Dictionary<string, ConfiguredObject<HttpHandler>>();
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly string Url;

			public Context
				(
				string url
				)
				:
				base(typeof(DynamicTemplateHttpHandlerConfigurationBroker))
			{
				Url = url;
			}

			public static string GetSource
				(
				ConfiguredObjectContext context
				)
			{
				return context.Source;
			}

			public override bool Overrides
				(
				ConfiguredObjectContext context
				)
			{
				return false;
			}

			public override string Source
			{
				get { return Url; }
			}
		}

		public static string Add
			(
			Configuration configuration,
			string url
			)
		{
			// The key is the SHA-1 of the url's UTF-8 bytes in Base64 with '/' turned into '_' and
			// '+' into '-', so it fits in a path. The 20 hash bytes give 28 characters ending in
			// '=', and one url always maps to the same key.
			string File = "/temp/" + Convert.ToBase64String(new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(url))).Replace('/', '_').Replace('+', '-') + ".xml";
			if (!__HttpHandlers.ContainsKey(File))
			{
				// The template runs outside the lock. Two first calls for one url can both run it,
				// so the key is checked again under the lock.
				XmlProperties xml = TemplateInterpreter.ExecuteUrl<XmlProperties>(url, new TemplateContext { Configuration = configuration });
				lock (__Lock)
				{
					if (__HttpHandlers.ContainsKey(File))
						return File;
					// The MemoryStream that XmlProperties wrote is still open, so it is rewound
					// and read again; MoveToContent stops on the root element, whose attributes
					// are read next.
					xml.Xml.BaseStream.Position = 0;
					XmlReader xmlReader = XmlReader.Create(xml.Xml.BaseStream);
					xmlReader.MoveToContent();
					string accessString = xmlReader.GetAttribute("Access");
					string description = xmlReader.GetAttribute("Description");
					string frameTitle = xmlReader.GetAttribute("FrameTitle");
					string cacheable = xmlReader.GetAttribute("Cacheable");
					TemplateHttpHandler.Initializer handler;
					// The handler is registered first and filled in through the Initializer
					// afterwards, all under the lock that GetConfiguredObjects also takes.
					__HttpHandlers.Add(File, new ConfiguredObject<HttpHandler>(new Context(url), new TemplateHttpHandler(out handler)));
					handler.Configuration = configuration;
					handler.ID = File;
					handler.Url = File;
					handler.Xml = xml.Http.ToString();
					if (!string.IsNullOrEmpty(accessString))
						handler.AccessAttributes = HttpHandler.ParseAccess(accessString);
					if (!string.IsNullOrEmpty(description))
						handler.Description = description;
					if (!string.IsNullOrEmpty(frameTitle))
						handler.FrameTitle = new List<Script>(ScriptParser.Parse(ScriptParser.Preprocess(frameTitle, false)))[0];
					// Only "True" or "Y", in any case, mean cacheable; e.g. "yes" sets false.
					if (!string.IsNullOrEmpty(cacheable))
						handler.Cacheable = cacheable.Equals("True", StringComparison.OrdinalIgnoreCase) || cacheable.Equals("Y", StringComparison.OrdinalIgnoreCase);
					handler.ResponseType = typeof(TemplateContext);
				}
			}
			return File;
		}

		public IEnumerable<ConfiguredObject<HttpHandler>> GetConfiguredObjects
			(
			string key
			)
		{
			lock (__Lock)
			{
				// A key with any extension maps to the ".xml" entry, e.g. "/temp/abc.aspx" to
				// "/temp/abc.xml". As an iterator, this holds the lock from the first MoveNext
				// until enumeration ends or is disposed.
				key = Path.ChangeExtension(key, ".xml");
				if (__HttpHandlers.ContainsKey(key))
					yield return __HttpHandlers[key];
			}
		}

		static Dictionary<string, ConfiguredObject<HttpHandler>> __HttpHandlers;

		public IEnumerable<string> GetKeys()
		{
			// Dictionary.Keys is a live view, not a copy, so later additions show through it after
			// the lock is released.
			lock (__Lock)
				return __HttpHandlers.Keys;
		}
	}
}
