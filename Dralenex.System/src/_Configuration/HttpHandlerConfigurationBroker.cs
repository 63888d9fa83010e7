/*
 * Builds HTTP handler definitions from every Configuration.xml resource, merging HttpHandler
 * elements that share an ID into one handler. Resources are sorted first, and each element sets
 * only the attributes it carries, so for an attribute given more than once the last element in
 * that order decides. Each handler's Context keeps every contributing element and its resource
 * context, so errors and Source can name them all, and it decides precedence against
 * template-defined handlers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker("HttpHandler")]
	internal sealed class HttpHandlerConfigurationBroker : ConfigurationBroker, IConfigurationBroker<HttpHandler>
	{
		/// <summary>
		/// Handlers keyed by ID, compared case-insensitively.
		/// </summary>
		private Dictionary<string, ConfiguredObject<HttpHandler>> _HttpHandlers;

		public HttpHandlerConfigurationBroker(Configuration configuration): base(configuration)
		{
			this._HttpHandlers = new Dictionary<string, ConfiguredObject<HttpHandler>>(StringComparer.OrdinalIgnoreCase);

			List<ConfiguredObject<IResource>> configInfoResources = new List<ConfiguredObject<IResource>>(configuration.Resources.GetConfiguredObjects("/Configuration.xml"));
			
			configInfoResources.Sort(ConfiguredObject.Compare);

			// Keeps each handler's initializer by ID, so later elements with the same ID update
			// the handler already created.
			Dictionary<string, HttpHandler.Initializer> httpHandlerBuilder = new Dictionary<string, HttpHandler.Initializer>(StringComparer.OrdinalIgnoreCase);

			foreach (ConfiguredObject<IResource> configInfoResource in configInfoResources)
			{
				XmlDocument document = configInfoResource.Object.ToXmlDocument();

				XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);

				nsmgr.AddNamespace("ss", "http://telvato.com/suite/configuration");

				XmlElement httpHandlersNode  = (XmlElement) document.DocumentElement.SelectSingleNode("ss:HttpHandlers", nsmgr);

				if (httpHandlersNode != null)
					foreach (XmlElement httpHandlerNode in httpHandlersNode.SelectNodes("ss:HttpHandler", nsmgr))
						try
						{
							string id = httpHandlerNode.GetAttribute("ID");

							if (!this._HttpHandlers.ContainsKey(id))
							{
								// This broker sets all of the handler's properties through the
								// initializer returned in the out parameter.
								this._HttpHandlers.Add(id, new ConfiguredObject<HttpHandler>(new Context(), new HttpHandler(out HttpHandler.Initializer initializer)));
								initializer.ID = id;
								httpHandlerBuilder.Add(id, initializer);
							}

							HttpHandler.Initializer httpHandler = httpHandlerBuilder[id];
						
							if (httpHandlerNode.HasAttribute("Url"))
								httpHandler.Url = httpHandlerNode.GetAttribute("Url");

							// A ResponseType name is looked up among the configuration's dynamic
							// types first, and only then through Type.GetType, which returns null
							// rather than throwing for an unknown name.
							if (httpHandlerNode.HasAttribute("ResponseType"))
								if (configuration.DynamicTypes[httpHandlerNode.GetAttribute("ResponseType")] != null)
									httpHandler.ResponseType = configuration.DynamicTypes[httpHandlerNode.GetAttribute("ResponseType")];
								else
									httpHandler.ResponseType = Type.GetType(httpHandlerNode.GetAttribute("ResponseType"));

							if (httpHandlerNode.HasAttribute("Access"))
								httpHandler.AccessAttributes = HttpHandler.ParseAccess(httpHandlerNode.GetAttribute("Access"));

							if (httpHandlerNode.HasAttribute("Description"))
								httpHandler.Description = httpHandlerNode.GetAttribute("Description");

							// Only Y, in any case, gives true; any other value, including True,
							// gives false.
							if (httpHandlerNode.HasAttribute("Cacheable"))
								httpHandler.Cacheable = httpHandlerNode.GetAttribute("Cacheable").Equals("Y", StringComparison.OrdinalIgnoreCase);
						
							if (httpHandlerNode.HasAttribute("LogEnabled"))
								httpHandler.LogEnabled = httpHandlerNode.GetAttribute("LogEnabled").Equals("Y", StringComparison.OrdinalIgnoreCase);

							((Context) this._HttpHandlers[id].Context).Add(httpHandlerNode.OuterXml, configInfoResource.Context);
						}
						catch (Exception e)
						{
							// Any exception while applying an element is rethrown as
							// InvalidConfigurationException naming that element's XML and its
							// resource.
							throw new InvalidConfigurationException("Failed to initialize HttpHandler from " + Context.GetSource(httpHandlerNode.OuterXml, configInfoResource.Context) + ".",
								e);
						}
			}
		}

		/// <summary>
		/// Returns every handler whose Matches accepts the key, in dictionary enumeration order.
		/// </summary>
		public IEnumerable<ConfiguredObject<HttpHandler>> GetConfiguredObjects(string key)
		{
			foreach (ConfiguredObject<HttpHandler> httpHandler in this._HttpHandlers.Values)
				if (httpHandler.Object.Matches(key))
					yield return httpHandler;
		}

		public IEnumerable<string> GetKeys()
		{
			foreach (string key in this._HttpHandlers.Keys)
				yield return key;
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly List<string> HttpHandlerElementXml;
			public readonly List<ConfiguredObjectContext> ResourceContext;

			public Context(): base(typeof(HttpHandlerConfigurationBroker))
			{
				this.HttpHandlerElementXml = new List<string>();
				this.ResourceContext = new List<ConfiguredObjectContext>();
			}

			/// <summary>
			/// Appending to both lists together keeps element i of one paired with element i of the
			/// other, which GetSource relies on.
			/// </summary>
			public void Add(string httpHandlerElementXml, ConfiguredObjectContext resourceContext)
			{
				this.HttpHandlerElementXml.Add(httpHandlerElementXml);
				this.ResourceContext.Add(resourceContext);
			}

			public static string GetSource(string httpHandlerElementXml, ConfiguredObjectContext context)
			{
				return "element '" + httpHandlerElementXml + "' in " + context.Source;
			}

			/// <summary>
			/// Joins the entries with ' and '; for example, two elements give element 'A' in S1 and
			/// element 'B' in S2.
			/// </summary>
			public static string GetSource(List<string> httpHandlerElementXml, List<ConfiguredObjectContext> context)
			{
				StringBuilder s = new StringBuilder();

				for (int i = 0; i < httpHandlerElementXml.Count; i++)
				{
					if (s.Length > 0)
						s.Append(" and ");

					s.Append(Context.GetSource(httpHandlerElementXml[i], context[i]));
				}

				return s.ToString();
			}

			/// <summary>
			/// A configured handler wins over a template handler only when that template's Priority
			/// is negative; it never overrides another configured handler.
			/// </summary>
			public override bool Overrides(ConfiguredObjectContext context)
			{
				if (context is TemplateHttpHandlerConfigurationBroker.Context && ((TemplateHttpHandlerConfigurationBroker.Context) context).Priority < 0)
					return true;

				return false;
			}

			public override string Source
			{
				get
				{
					return Context.GetSource(this.HttpHandlerElementXml, this.ResourceContext);
				}
			}
		}
	}
}
