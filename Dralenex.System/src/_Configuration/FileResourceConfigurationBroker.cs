/*
 * Registers every file under the root path as a configured IResource, keyed by its path relative
 * to the root with "/" separators and looked up without regard to case. Only the first file per
 * key is kept, so a lookup yields at most one object. File entries override embedded and zip
 * entries.
 */
using System.Collections.Generic;
using System;
using System.IO;

using Dralenex.System._Resource;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker("Resource")]
	internal sealed class FileResourceConfigurationBroker : ConfigurationBroker, IConfigurationBroker<IResource>
	{
		private Dictionary<string, ConfiguredObject<IResource>> _Resources;


		public FileResourceConfigurationBroker(Configuration configuration) : base(configuration)
		{
			_Resources = new Dictionary<string, ConfiguredObject<IResource>>(StringComparer.OrdinalIgnoreCase);
			// Runs once at construction, so files added later are not picked up by this instance.
			_AddFiles(Root.FilePath);
		}

		private void _AddFile(string path, FileInfo fileInfo)
		{
			// The root prefix is cut off by length, so root "C:\App" and file
			// "C:\App\Content\site.css" give "/Content/site.css".
			string resourceName = fileInfo.FullName.Substring(path.Length).Replace(Path.DirectorySeparatorChar, '/');
			if (!_Resources.ContainsKey(resourceName)) { _Resources.Add(resourceName, new ConfiguredObject<IResource>(new Context(fileInfo.FullName), new FileResource(fileInfo.FullName))); }
		}

		private void _AddFiles(string path)
		{
			// The watch is registered on the root before the files are listed.
			Initializer.Watch(path, "");
			foreach (FileInfo fileInfo in new DirectoryInfo(path).GetFiles("*.*", SearchOption.AllDirectories))
			{
				_AddFile(path, fileInfo);
			}
		}

		public IEnumerable<ConfiguredObject<IResource>> GetConfiguredObjects(string key)
		{
			// An iterator, so the dictionary is read when the result is enumerated rather than
			// when this method is called.
			if (_Resources.ContainsKey(key)) { yield return _Resources[key]; }
		}

		public IEnumerable<string> GetKeys()
		{
			return _Resources.Keys;
		}

		public class Context : ConfiguredObjectContext
		{
			public readonly string FilePathAndName;


			public Context(string filePathAndName) : base(typeof(FileResourceConfigurationBroker))
			{
				this.FilePathAndName = filePathAndName;
			}

			public override object this[string attributeName]
			{
				get
				{
					if (attributeName == "FilePathAndName") { return FilePathAndName; }
					else { return base[attributeName]; }
				}
			}

			public static string GetSource(string filePathAndName)
			{
				return "file '" + filePathAndName + "'";
			}

			public override bool Overrides(ConfiguredObjectContext context)
			{
				// A file context never overrides another file context, only embedded or zip
				// resources.
				if (context.BrokerType == typeof(EmbeddedResourceConfigurationBroker) ||
						context.BrokerType == typeof(ZipFileResourceConfigurationBroker)) { return true; }
				else { return false; }
			}

			public override string Source
			{
				get { return GetSource(FilePathAndName); }
			}
		}
	}
}
