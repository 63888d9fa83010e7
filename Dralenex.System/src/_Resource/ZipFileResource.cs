/*
 * Wraps one entry of a zip archive as an IResource, using the archive file's UTC last write time
 * as the version and reopening the archive on every Open.
 */
using System.Collections.Specialized;
using System;
using System.IO;

using Ionic.Zip;

namespace Dralenex.System._Resource
{
	internal class ZipFileResource : IResource, IDralenexExceptionContext
	{
		private string _ZipFilePathAndName;
		private string _ZipEntryPathAndName;
		private DateTime _Version;


		internal ZipFileResource(string zipFilePathAndName, string zipEntryPathAndName)
		{
			_ZipFilePathAndName = zipFilePathAndName;
			_ZipEntryPathAndName = zipEntryPathAndName;
			_Version = File.GetLastWriteTimeUtc(zipFilePathAndName);
		}

		public NameValueCollection GetExceptionContext()
		{
			NameValueCollection exceptionContext = new NameValueCollection();
			exceptionContext.Add("Zip Entry", _ZipEntryPathAndName);
			exceptionContext.Add("Zip File", _ZipFilePathAndName);
			return exceptionContext;
		}

		public ResourceStream Open()
		{
			ZipFile zipFile = ZipFile.Read(_ZipFilePathAndName);
			ZipEntry zipEntry = zipFile[_ZipEntryPathAndName];
			// The ZipFile is not disposed here; it is passed to ResourceStream with the entry
			// reader, because the reader reads from that open archive.
			return new ResourceStream(zipEntry.OpenReader(), new IDisposable[] { zipFile });
		}

		public DateTime Version
		{
			get { return _Version; }
		}
	}
}
