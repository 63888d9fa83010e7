/*
 * Script functions under "Xml" that run XPath queries over cached XML documents and register
 * dynamic templates. Each query gets its document from __GetXmlDocument, which, under one lock,
 * looks up or loads it by configuration, path, file name and url and registers the wrapper with
 * LongLivedObjectManager. When the manager purges a wrapper, its Purge callback reaches
 * PurgeXmlDocument, which drops the cache entry so the next query reloads it. __Initialize must
 * run before any query, since the cache dictionary starts out null.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dralenex.System;

namespace Dralenex.Xml
{
	[ScriptFunctions("Xml")]
	public static class XmlFunctions
	{
		static object __CachedXmlDocumentsLock = new object();

		[ReturnType("String")]
		[Nonpublic]
		public static ScriptValue DynamicTemplate
			(
			Configuration configuration,
			ScriptValue url
			)
		{
			// The broker returns the generated "/temp/<hash>.xml" key for this url.
			return Xml._Configuration.DynamicTemplateHttpHandlerConfigurationBroker.Add(configuration, url.AsString());
		}

		private static XmlDocument __GetXmlDocument
			(
			ScriptFunctionContext context,
			string path,
			string fileName,
			Url url
			)
		{
			// Lookup and load both run under the lock, so a key is loaded at most once, and
			// callers for other documents wait while a load is in progress.
			lock (__CachedXmlDocumentsLock)
			{
				ConfigurationPathFileNameUrl configurationPathFileNameUrl = new ConfigurationPathFileNameUrl(context.Configuration, path, fileName, url);
				if (!__CachedXmlDocuments.ContainsKey(configurationPathFileNameUrl))
				{
					string xml;
					// A url wins over path and fileName: its template runs with this call's
					// configuration and user, and its script result is taken as the XML text.
					if (url != null)
						xml = Dralenex.System.TemplateInterpreter.ExecuteUrl<RootTemplateProperties>(url, new TemplateContext { Configuration = context.Configuration, User = context.User }).ScriptFunctionResult.AsString();
					else
					{
						string xmlPath = global::System.IO.Path.Combine(path, fileName);
						// A missing file yields an empty string and so an empty wrapper, whose
						// SelectNodes returns null and lets queries fall back instead of failing.
						if (global::System.IO.File.Exists(xmlPath))
						{
							global::System.Xml.XmlDocument document = new global::System.Xml.XmlDocument();
							document.Load(xmlPath);
							xml = document.OuterXml;
						}
						else
							xml = "";
					}
					XmlDocument xmlDocument = (XmlDocument)LongLivedObjectManager.Add(new XmlDocument(configurationPathFileNameUrl, path, fileName, url, xml, PurgeXmlDocument), 0);
					__CachedXmlDocuments.Add(configurationPathFileNameUrl, xmlDocument);
				}
				return __CachedXmlDocuments[configurationPathFileNameUrl];
			}
		}

		static Dictionary<ConfigurationPathFileNameUrl, XmlDocument> __CachedXmlDocuments;

		[InvokeDuringInitialization]
		public static void __Initialize()
		{
			lock (__CachedXmlDocumentsLock)
				__CachedXmlDocuments = new Dictionary<ConfigurationPathFileNameUrl, XmlDocument>();
		}

		/// <summary>
		/// Cache key whose hash is computed once in the constructor, which throws
		/// NullReferenceException for a null configuration. Null parts are left out of the hash:
		/// with only a path, the hash is 37 * (37 * 17 + configuration hash) + path hash.
		/// </summary>
		class ConfigurationPathFileNameUrl
		{
			Configuration _Configuration;
			string _Path;
			string _FileName;

			Url _Url;
			int _HashCode;

			public ConfigurationPathFileNameUrl
				(
				Configuration configuration,
				string path,
				string fileName,
				Url url
				)
			{
				_Configuration = configuration;
				_Path = path;
				_FileName = fileName;
				_Url = url;

				_HashCode = 17;

				_HashCode = 37 * _HashCode + _Configuration.GetHashCode();
				if (_Path != null)
					_HashCode = 37 * _HashCode + _Path.GetHashCode();
				if (_FileName != null)
					_HashCode = 37 * _HashCode + _FileName.GetHashCode();
				if (_Url != null)
					_HashCode = 37 * _HashCode + _Url.GetHashCode();
			}

			public override bool Equals(object o)
			{
				// Only an exact ConfigurationPathFileNameUrl is compared field by field; anything
				// else falls back to object reference equality.
				if (o != null && o.GetType() == typeof(ConfigurationPathFileNameUrl))
					return Equals((ConfigurationPathFileNameUrl)o);
				return base.Equals(o);
			}

			public bool Equals(ConfigurationPathFileNameUrl configurationUrl)
			{
				// Configuration is compared with the != operator, the strings with ordinal
				// string.Equals, where two nulls match, and urls with Url.Equals once both null
				// cases are settled.
				if (_Configuration != configurationUrl._Configuration)
					return false;
				if (!string.Equals(_Path, configurationUrl._Path))
					return false;
				if (!string.Equals(_FileName, configurationUrl._FileName))
					return false;
				if ((_Url == null && configurationUrl._Url != null) || (_Url != null && configurationUrl._Url == null) || (_Url != null && !_Url.Equals(configurationUrl._Url)))
					return false;
				return true;
			}

			public override int GetHashCode()
			{
				return _HashCode;
			}
		}

		/// <summary>
		/// Cache entry wrapping a parsed System.Xml.XmlDocument; its name hides that type inside
		/// XmlFunctions, which is why the framework type is written with global::.
		/// </summary>
		class XmlDocument : ILongLivedObject
		{
			ConfigurationPathFileNameUrl _ConfigurationUrl;
			string _Path;
			string _FileName;
			Url _Url;
			global::System.Xml.XmlDocument _Xml;
			PurgeLongLivedObject _Purge;

			public XmlDocument
				(
				ConfigurationPathFileNameUrl configurationUrl,
				string path,
				string fileName,
				Url url,
				string xml,
				PurgeLongLivedObject purge
				)
			{
				_ConfigurationUrl = configurationUrl;
				_Path = path;
				_FileName = fileName;
				_Url = url;
				_Xml = new global::System.Xml.XmlDocument();
				if (!string.IsNullOrWhiteSpace(xml))
					_Xml.LoadXml(xml);
				_Purge = purge;
			}

			public ConfigurationPathFileNameUrl ConfigurationUrl
			{
				get { return _ConfigurationUrl; }
			}

			public XmlNodeList SelectNodes
				(
				string xPath
				)
			{
				// Nodes are selected from the document element; an empty document gives null
				// rather than an empty list.
				if (_Xml.DocumentElement != null)
					return _Xml.DocumentElement.SelectNodes(xPath);
				return null;
			}

			public XmlNodeList SelectNodes
				(
				string xPath,
				List<string> namespacePrefixes,
				List<string> namespaceUris
				)
			{
				if (_Xml.DocumentElement != null)
				{
					XmlNamespaceManager namespaceManager = new XmlNamespaceManager(_Xml.NameTable);
					// Prefixes and uris are paired by index, so namespaceUris needs at least as
					// many entries as namespacePrefixes or ArgumentOutOfRangeException is thrown;
					// extra uris are ignored.
					for (int n = 0; n < namespacePrefixes.Count; n++)
						namespaceManager.AddNamespace(namespacePrefixes[n], namespaceUris[n]);
					return _Xml.DocumentElement.SelectNodes(xPath, namespaceManager);
				}
				return null;
			}

			public string GetName()
			{
				if (_Url != null)
					return _Url.ToString();
				return global::System.IO.Path.Combine(_Path, _FileName);
			}

			/// <summary>
			/// Hands itself to the callback given at construction, which is PurgeXmlDocument for
			/// each wrapper built in __GetXmlDocument.
			/// </summary>
			public void Purge()
			{
				_Purge(this);
			}
		}

		[Nonpublic]
		public static ScriptValue SelectNodes
			(
			ScriptFunctionContext context,
			ScriptValue path,
			ScriptValue fileName,
			ScriptValue url,
			ScriptValue xPath,
			ScriptValue namespacePrefixes,
			ScriptValue namespaceUris,
			ScriptValue defaultValue
			)
		{
			// A query needs an xPath and at least one of path, fileName or url; otherwise it
			// returns Null, not defaultValue. Namespaces apply only when both lists are given.
			if ((path.IsNull && fileName.IsNull && url.IsNull) || xPath.IsNull)
				return ScriptValue.Null;
			XmlDocument document = __GetXmlDocument(context, path.AsString(), fileName.AsString(), url.AsUrl());
			List<ScriptValue> nodes = new List<ScriptValue>();
			XmlNodeList xmlNodes;
			if (!namespacePrefixes.IsNull && !namespaceUris.IsNull)
				xmlNodes = document.SelectNodes(xPath.AsString(), namespacePrefixes.AsList().ConvertAll(v => v.AsString()), namespaceUris.AsList().ConvertAll(v => v.AsString()));
			else
				xmlNodes = document.SelectNodes(xPath.AsString());
			// XmlNode.Value is the text of attribute and text nodes but null for elements, so
			// "//item/@id" yields the id strings while "//item" yields null entries.
			if (xmlNodes != null)
				foreach (XmlNode xmlNode in xmlNodes)
					nodes.Add(xmlNode.Value);
			// defaultValue is returned only when the list wrapped in a ScriptValue reports IsNull.
			if (!new ScriptValue(nodes).IsNull)
				return nodes;
			return defaultValue;
		}

		[Nonpublic]
		public static ScriptValue SelectNodeNames
			(
			ScriptFunctionContext context,
			ScriptValue path,
			ScriptValue fileName,
			ScriptValue url,
			ScriptValue xPath,
			ScriptValue namespacePrefixes,
			ScriptValue namespaceUris
			)
		{
			if ((path.IsNull && fileName.IsNull && url.IsNull) || xPath.IsNull)
				return ScriptValue.Null;
			XmlDocument document = __GetXmlDocument(context, path.AsString(), fileName.AsString(), url.AsUrl());
			List<ScriptValue> nodeNames = new List<ScriptValue>();
			XmlNodeList xmlNodes;
			if (!namespacePrefixes.IsNull && !namespaceUris.IsNull)
				xmlNodes = document.SelectNodes(xPath.AsString(), namespacePrefixes.AsList().ConvertAll(v => v.AsString()), namespaceUris.AsList().ConvertAll(v => v.AsString()));
			else
				xmlNodes = document.SelectNodes(xPath.AsString());
			// Name is the qualified name, e.g. "ns:item" for a prefixed element, "id" for an
			// attribute and "#text" for a text node.
			if (xmlNodes != null)
				foreach (XmlNode xmlNode in xmlNodes)
					nodeNames.Add(xmlNode.Name);
			if (!new ScriptValue(nodeNames).IsNull)
				return nodeNames;
			// Unlike SelectNodes, this takes no defaultValue and returns Null instead.
			return ScriptValue.Null;
		}

		public static void PurgeXmlDocument
			(
			ILongLivedObject @object
			)
		{
			// The wrapper returned by LongLivedObjectManager.Remove supplies the ConfigurationUrl
			// under which it was cached.
			lock (__CachedXmlDocumentsLock)
				__CachedXmlDocuments.Remove(((XmlDocument)LongLivedObjectManager.Remove(@object, 0)).ConfigurationUrl);
		}
	}
}
