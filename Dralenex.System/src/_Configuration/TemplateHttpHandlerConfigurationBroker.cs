/*
 * Turns every XML resource whose root element is Template into a template-backed HTTP handler. For
 * each such key it reads the root's attributes and an optional Parameters block with a
 * forward-only reader, then fills the handler through its initializer. It also records a Context
 * holding the resource context, whether the URL was derived, and a Priority that decides
 * precedence over other template handlers and configured handlers. When no Url is given, the
 * escaped resource key becomes a regular-expression URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker("HttpHandler")]
	internal sealed class TemplateHttpHandlerConfigurationBroker : ConfigurationBroker, IConfigurationBroker<HttpHandler>
	{
		private List<ConfiguredObject<HttpHandler>> _HttpHandlers;

		public TemplateHttpHandlerConfigurationBroker(Configuration configuration): base(configuration)
		{
			this._HttpHandlers = new List<ConfiguredObject<HttpHandler>>();

			int n = 0;

			foreach (string key in configuration.Resources.Keys)
				if (Path.GetExtension(key).Equals(".xml", StringComparison.OrdinalIgnoreCase))
				{
					ConfiguredObject<IResource> templateConfiguredResource = configuration.Resources.GetEffectiveConfiguredObject(key);

					using (ResourceStream stream = templateConfiguredResource.Object.Open())
					using (XmlReader reader = XmlReader.Create(stream))
						if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "Template")
						{
							n++;

							try
							{
								string url      = reader.GetAttribute("Url");
								string priority = reader.GetAttribute("Priority");
								string access   = reader.GetAttribute("Access");
								string description = reader.GetAttribute("Description");
								string frameTitle = reader.GetAttribute("FrameTitle");
								string cacheable = reader.GetAttribute("Cacheable");
						
								// Priority defaults to 0 and must parse as an integer; otherwise
								// Convert.ToInt32 throws and the error is wrapped below. A
								// template without a Url marks its context as generic.
								this._HttpHandlers.Add(new ConfiguredObject<HttpHandler>(new Context(templateConfiguredResource.Context, string.IsNullOrEmpty(url), !string.IsNullOrEmpty(priority) ? Convert.ToInt32(priority) : 0), new TemplateHttpHandler(
									out TemplateHttpHandler.Initializer templateHttpHandlerBuilder)));

								templateHttpHandlerBuilder.Configuration = configuration;
								templateHttpHandlerBuilder.ID = key;
								templateHttpHandlerBuilder.ConfiguredResource = templateConfiguredResource;
								// A derived URL escapes the key and swaps its extension for a
								// pattern; for example, /Pages/a+b.xml becomes /Pages/a\+b.(\w)*.
								templateHttpHandlerBuilder.Url = !string.IsNullOrEmpty(url) ? url : Path.ChangeExtension(_Escape(key), @".(\w)*");

								if (!string.IsNullOrEmpty(access))
									templateHttpHandlerBuilder.AccessAttributes = HttpHandler.ParseAccess(access);

								if (!string.IsNullOrEmpty(description))
									templateHttpHandlerBuilder.Description = description;

								if (!string.IsNullOrEmpty(frameTitle))
									templateHttpHandlerBuilder.FrameTitle = new List<Script>(ScriptParser.Parse(ScriptParser.Preprocess(frameTitle, false)))[0];

								if (!string.IsNullOrEmpty(cacheable))
									templateHttpHandlerBuilder.Cacheable = cacheable.Equals("True", StringComparison.OrdinalIgnoreCase) || cacheable.Equals("Y", StringComparison.OrdinalIgnoreCase);

								templateHttpHandlerBuilder.LogEnabled = true;
								templateHttpHandlerBuilder.ResponseType = typeof(TemplateContext);

								// ReadToDescendant moves the reader into the first Parameters
								// element under the root. AllowAny defaults to true unless it is
								// False or N, and the group Scalar defaults to false.
								if (reader.ReadToDescendant("Parameters"))
								{
									string allowAny = reader.GetAttribute("AllowAny");
									string parametersScalar = reader.GetAttribute("Scalar");
						
									List<TemplateHttpHandler.TemplateParameter> list = new List<TemplateHttpHandler.TemplateParameter>();

									// Only Parameter elements that are siblings of the first one
									// found are read, in document order; a parameter without its
									// own Scalar inherits the group's.
									if (reader.ReadToDescendant("Parameter"))
									{
										do
										{
											string parameterName   = reader.GetAttribute("Name");
											string parameterScalar = reader.GetAttribute("Scalar");
											
											if (string.IsNullOrEmpty(parameterScalar))
												parameterScalar = parametersScalar;

											list.Add(new TemplateHttpHandler.TemplateParameter(parameterName, !string.IsNullOrEmpty(parameterScalar) ? parameterScalar.Equals("True", StringComparison.OrdinalIgnoreCase) || parameterScalar.Equals("Y", StringComparison.OrdinalIgnoreCase) : false));
										}
										while (reader.ReadToNextSibling("Parameter"));
									}

									templateHttpHandlerBuilder.Parameters = new TemplateHttpHandler.TemplateParameters(!string.IsNullOrEmpty(allowAny) ? !allowAny.Equals("False", StringComparison.OrdinalIgnoreCase) && !allowAny.Equals("N", StringComparison.OrdinalIgnoreCase) : true, !string.IsNullOrEmpty(parametersScalar) ? parametersScalar.Equals("True", StringComparison.OrdinalIgnoreCase) || parametersScalar.Equals("Y", StringComparison.OrdinalIgnoreCase) : false, list);
								}
								else
									templateHttpHandlerBuilder.Parameters = new TemplateHttpHandler.TemplateParameters(true, false, null);
							}
							catch (Exception e)
							{
								// Failures while reading attributes or building the handler are
								// rethrown naming the resource; errors from opening the stream or
								// reading the root happen outside this try.
								throw new InvalidConfigurationException("Failed to initialize HttpHandler from " + Context.GetSource(templateConfiguredResource.Context) + ".",
									e);
							}
						}
				}
		}

		/// <summary>
		/// Puts a backslash before each of the ten listed regular-expression characters and copies
		/// every other character unchanged.
		/// </summary>
		private string _Escape(string key)
		{
			StringBuilder escapedKey = new StringBuilder();

			foreach (char c in key)
			{
				switch (c)
				{
				case '$':
				case '^':
				case '{':
				case '[':
				case '(':
				case '|':
				case ')':
				case '*':
				case '+':
				case '?': escapedKey.Append('\\');
					break;
				}

				escapedKey.Append(c);
			}

			return escapedKey.ToString();
		}

		public IEnumerable<ConfiguredObject<HttpHandler>> GetConfiguredObjects(string key)
		{
			foreach (ConfiguredObject<HttpHandler> httpHandler in this._HttpHandlers)
				if (httpHandler.Object.Matches(key))
					yield return httpHandler;
		}

		/// <summary>
		/// Keys are the resource keys assigned as IDs, in the order the handlers were added.
		/// </summary>
		public IEnumerable<string> GetKeys()
		{
			foreach (ConfiguredObject<HttpHandler> httpHandler in this._HttpHandlers)
				yield return httpHandler.Object.ID;
		}

		/// <summary>
		/// Rethrows the exception carried by a schema validation error; warnings pass silently.
		/// </summary>
		private void SchemaValidationEventHandler(object sender, global::System.Xml.Schema.ValidationEventArgs e)
		{
			if (e.Severity == global::System.Xml.Schema.XmlSeverityType.Error)
				throw e.Exception;
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly ConfiguredObjectContext ResourceContext;
			public readonly bool GenericUrl;
			public readonly int Priority;

			public Context(ConfiguredObjectContext resourceContext, bool genericUrl, int priority): base(typeof(TemplateHttpHandlerConfigurationBroker))
			{
				this.ResourceContext = resourceContext;
				this.GenericUrl = genericUrl;
				this.Priority = priority;
			}

			public static string GetSource(ConfiguredObjectContext context)
			{
				return context.Source;
			}

			/// <summary>
			/// A template handler with Priority 0 or more overrides configured handlers. It
			/// overrides another template handler only with a strictly higher Priority, so two at 5
			/// override neither.
			/// </summary>
			public override bool Overrides(ConfiguredObjectContext context)
			{
				if (context is HttpHandlerConfigurationBroker.Context && this.Priority >= 0)
					return true;

				if (context is TemplateHttpHandlerConfigurationBroker.Context && this.Priority > ((Context)context).Priority)
					return true;

				return false;
			}

			public override string Source
			{
				get
				{
					return Context.GetSource(this.ResourceContext);
				}
			}
		}
	}
}
