/*
 * Wraps one file on disk as an IResource whose version is the file's UTC last write time taken at
 * construction, opened read-only while still letting others read it.
 */
using System.Collections.Specialized;
using System;
using System.IO;

namespace Dralenex.System._Resource
{
	internal class FileResource : IResource, IDralenexExceptionContext
	{
		private string _FilePathAndName;
		private DateTime _Version;


		internal FileResource(string filePathAndName)
		{
			_FilePathAndName = filePathAndName;
			_Version = File.GetLastWriteTimeUtc(filePathAndName);
		}

		public NameValueCollection GetExceptionContext()
		{
			NameValueCollection exceptionContext = new NameValueCollection();
			exceptionContext.Add("File", _FilePathAndName);
			return exceptionContext;
		}

		public ResourceStream Open()
		{
			return new ResourceStream(File.Open(_FilePathAndName, FileMode.Open, FileAccess.Read, FileShare.Read));
		}

		public DateTime Version
		{
			get { return _Version; }
		}
	}
}
