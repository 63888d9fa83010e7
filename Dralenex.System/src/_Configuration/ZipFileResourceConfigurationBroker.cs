/*
 * Registers every non-directory entry of zip files as a configured IResource keyed by "/" plus its
 * path inside the archive. It scans zip files at any depth under the application directory, then
 * under the root path, with keys compared case-insensitively and several entries allowed per key.
 * Zip entries override embedded resources only.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Reflection;

using Ionic.Zip;
using Dralenex.System._Resource;

namespace Dralenex.System._Configuration
{
	[ConfigurationBroker("Resource")]
	internal sealed class ZipFileResourceConfigurationBroker : ConfigurationBroker, IConfigurationBroker<IResource>
	{
		private Dictionary<string, List<ConfiguredObject<IResource>>> _Resources;


		public ZipFileResourceConfigurationBroker(Configuration configuration) : base(configuration)
		{
			_Resources = new Dictionary<string, List<ConfiguredObject<IResource>>>(StringComparer.OrdinalIgnoreCase);
			// The application directory comes from the executing assembly's code base, turned into
			// a local file path.
			string applicationPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			foreach (FileInfo fileInfo in new DirectoryInfo(applicationPath).GetFiles("*.zip", SearchOption.AllDirectories))
			{
				_AddResources(fileInfo);
			}
			foreach (FileInfo fileInfo in new DirectoryInfo(Root.FilePath).GetFiles("*.zip", SearchOption.AllDirectories))
			{
				// Only zip files sitting directly in the application directory are skipped, since
				// they were already added by the first loop; those in its subfolders are not
				// excluded here.
				if (!fileInfo.DirectoryName.Equals(applicationPath, StringComparison.OrdinalIgnoreCase)) { _AddResources(fileInfo); }
			}
		}

		private void _AddResources(FileInfo fileInfo)
		{
			// The archive is opened only to list its entries; each ZipFileResource reopens it when
			// read.
			using (ZipFile zipFile = ZipFile.Read(fileInfo.FullName))
			{
				foreach (ZipEntry zipEntry in zipFile)
				{
					if (!zipEntry.IsDirectory)
					{
						// Directory separators become "/" so keys match the form used by the other
						// resource brokers.
						string zipEntryPathAndName = "/" + zipEntry.FileName.Replace(Path.DirectorySeparatorChar, '/');
						if (!_Resources.ContainsKey(zipEntryPathAndName)) { _Resources.Add(zipEntryPathAndName, new List<ConfiguredObject<IResource>>()); }
						_Resources[zipEntryPathAndName].Add(new ConfiguredObject<IResource>(new Context(fileInfo.FullName, zipEntry.FileName), new ZipFileResource(fileInfo.FullName, zipEntry.FileName)));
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

		public class Context : ConfiguredObjectContext
		{
			public readonly string ZipFilePathAndName;
			public readonly string ZipEntryPathAndName;


			public Context(string zipFilePathAndName, string zipEntryPathAndName) : base(typeof(ZipFileResourceConfigurationBroker))
			{
				this.ZipFilePathAndName = zipFilePathAndName;
				this.ZipEntryPathAndName = zipEntryPathAndName;
			}

			public static string GetSource(string zipFilePathAndName, string zipEntryPathAndName)
			{
				return "entry '" + zipEntryPathAndName + "' in zip file '" + zipFilePathAndName + "'";
			}

			public override bool Overrides(ConfiguredObjectContext context)
			{
				// Zip entries never override file resources or each other.
				if (context.BrokerType == typeof(EmbeddedResourceConfigurationBroker)) { return true; }
				else { return false; }
			}

			public override string Source
			{
				get { return GetSource(ZipFilePathAndName, ZipEntryPathAndName); }
			}
		}
	}
}
