/*
 * Wraps one manifest resource of an assembly as an IResource, reporting the assembly file's last
 * write time as its version and opening a fresh manifest stream on every Open call.
 */
using System.Collections.Specialized;
using System;
using System.IO;
using System.Reflection;

namespace Dralenex.System._Resource
{
	internal class EmbeddedResource : IResource, IDralenexExceptionContext
	{
		private string _ResourceName;
		private Assembly _Assembly;
		private DateTime _Version;


		internal EmbeddedResource(string resourceName, Assembly assembly)
		{
			_ResourceName = resourceName;
			_Assembly = assembly;
			// Read once at construction, so later changes to the assembly file are not reflected.
			_Version = File.GetLastWriteTimeUtc(assembly.Location);
		}

		public NameValueCollection GetExceptionContext()
		{
			NameValueCollection exceptionContext = new NameValueCollection();
			exceptionContext.Add("Resource Name", _ResourceName);
			exceptionContext.Add("Assembly", _Assembly.CodeBase);
			return exceptionContext;
		}

		public ResourceStream Open()
		{
			return new ResourceStream(_Assembly.GetManifestResourceStream(_ResourceName));
		}

		public DateTime Version
		{
			get { return _Version; }
		}
	}
}
