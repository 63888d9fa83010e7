/*
 * Registers every manifest resource of the application assemblies as a configured IResource. Each
 * resource name is split into a namespace and a slash path, and the resource is stored under both
 * its full name and that path, with lookups ignoring case. Several resources may share a key, so
 * each key maps to a list. Context ranks competing entries by assembly override attributes first
 * and namespace depth second.
 */
using System.Collections.Generic;
using System;
using System.Reflection;
using System.Text;
using Dralenex.System._Resource;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker("Resource")]
	internal sealed class EmbeddedResourceConfigurationBroker : ConfigurationBroker, IConfigurationBroker<IResource>
	{
		private Dictionary<string, List<ConfiguredObject<IResource>>> _Resources;


		public EmbeddedResourceConfigurationBroker(Configuration configuration) : base(configuration)
		{
			// Keys ignore case, so paths differing only in letter case collect into one list.
			_Resources = new Dictionary<string, List<ConfiguredObject<IResource>>>(StringComparer.OrdinalIgnoreCase);
			foreach (Assembly assembly in Dralenex.System.Configuration.GetApplicationAssemblies())
			{
				foreach (string resourceName in assembly.GetManifestResourceNames())
				{
					try
					{
						StringBuilder @namespace;
						StringBuilder filePathAndName;
						ParseResourceName(resourceName, out @namespace, out filePathAndName);
						// A length of 1 means only the leading "/" is there, which happens when
						// the name has fewer than three dot-separated parts; such resources are
						// skipped.
						if (filePathAndName.Length > 1)
						{
							if (!_Resources.ContainsKey(resourceName)) { _Resources.Add(resourceName, new List<ConfiguredObject<IResource>>()); }
							_Resources[resourceName].Add(new ConfiguredObject<IResource>(new Context(resourceName, assembly, @namespace.ToString()), new EmbeddedResource(resourceName, assembly)));
							if (!_Resources.ContainsKey(filePathAndName.ToString())) { _Resources.Add(filePathAndName.ToString(), new List<ConfiguredObject<IResource>>()); }
							// A second, separate Context and EmbeddedResource are created for the
							// path key, so the two keys do not share instances.
							_Resources[filePathAndName.ToString()].Add(new ConfiguredObject<IResource>(new Context(resourceName, assembly, @namespace.ToString()), new EmbeddedResource(resourceName, assembly)));
						}
					}
					catch (Exception exception)
					{
						// Any failure while parsing or registering one resource aborts the whole
						// constructor, reported with the resource and assembly in the message.
						throw new InvalidConfigurationException("Failed to initialize Resource from " + Context.GetSource(resourceName, assembly) + ".", exception);
					}
				}
			}
		}

		public IEnumerable<ConfiguredObject<IResource>> GetConfiguredObjects(string key)
		{
			if (_Resources.ContainsKey(key)) { return _Resources[key]; }
			else { return new ConfiguredObject<IResource>[0]; }
		}

		public IEnumerable<string> GetKeys()
		{
			return _Resources.Keys;
		}

		/// <summary>
		/// Tokens before the first one that starts with "_" form the namespace; that token, minus
		/// its underscore, and every later token except the last two become folders, and the last
		/// two form the file name. Example: "My.Lib._Content.Images.logo.png" gives namespace
		/// "My.Lib" and path "/Content/Images/logo.png"; "My.Lib.readme.txt" gives "My.Lib" and
		/// "/readme.txt".
		/// </summary>
		private static void ParseResourceName(string resourceName, out StringBuilder @namespace, out StringBuilder filePathAndName)
		{
			@namespace = new StringBuilder();
			filePathAndName = new StringBuilder("/");
			string[] tokens = resourceName.Split('.');
			if (tokens.Length >= 3)
			{
				for (int i = 0; i < tokens.Length - 2; i++)
				{
					if (filePathAndName.Length > 1) { filePathAndName.Append(tokens[i] + "/"); }
					else if (tokens[i][0] == '_') { filePathAndName.Append(tokens[i].Substring(1) + "/"); }
					else
					{
						if (@namespace.Length > 0) { @namespace.Append("."); }
						@namespace.Append(tokens[i]);
					}
				}
				filePathAndName.Append(tokens[tokens.Length - 2] + "." + tokens[tokens.Length - 1]);
			}
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly string ResourceName;
			public readonly string Namespace;
			public readonly Assembly Assembly;


			public Context(string resourceName, Assembly assembly, string @namespace) : base(typeof(EmbeddedResourceConfigurationBroker))
			{
				this.ResourceName = resourceName;
				this.Assembly = assembly;
				this.Namespace = @namespace;
			}

			public static string GetSource(string resourceName, Assembly assembly)
			{
				return "embedded resource '" + resourceName + "' in assembly '" + assembly.GetName().Name + "'";
			}

			/// <summary>
			/// Only other embedded contexts can be overridden. An assembly override attribute
			/// decides first in either direction; otherwise a deeper namespace wins, so
			/// "My.Lib.Sub" overrides "My.Lib", while equal namespaces override neither way.
			/// </summary>
			public override bool Overrides(ConfiguredObjectContext context)
			{
				if (context.BrokerType == typeof(EmbeddedResourceConfigurationBroker))
				{
					if (OverridesAssembliesAttribute.Overrides(Assembly, ((Context) context).Assembly)) { return true; }
					else if (OverridesAssembliesAttribute.Overrides(((Context) context).Assembly, Assembly)) { return false; }
					else { return Namespace.StartsWith(((Context) context).Namespace + ".", StringComparison.Ordinal); }
				}
				else { return false; }
			}

			public override string Source
			{
				get { return GetSource(ResourceName, Assembly); }
			}
		}
	}
}
