/*
 * Runs requests through assemblies found by reflection. Every DLL beside the executing assembly is
 * loaded, then Dralenex.System's Initializer.Initialize builds an initialization object, and
 * HttpHandler.ProcessRequest handles the request with it. Failures in either call go to the
 * caller's HandleException callback instead of propagating. The class also caches whether the
 * Dralenex.License assembly can be loaded and writes the license banner through a WriteHelp
 * callback.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;

namespace Dralenex.Host
{
	public static class Host
	{
		/// <summary>
		/// Null until Licensed is first read, then holds the cached result; since the field is
		/// public, a caller can set it beforehand and skip the load.
		/// </summary>
		public static bool? __Licensed;

		/// <summary>
		/// Any failure here, including a missing type, is swallowed.
		/// </summary>
		public static void Dispose()
		{
			try
			{
				var dispose = Type.GetType("Dralenex.System.Initializer,Dralenex.System", true)
					.GetMethod("Dispose", BindingFlags.Public | BindingFlags.Static);
				dispose.Invoke(null, null);
			}
			catch (Exception) { }
		}

		public static bool Licensed
		{
			get
			{
				// The load is tried once; a failure is cached as false and not retried.
				if (__Licensed == null)
				{
					Assembly license = null;
					try { license = Assembly.Load("Dralenex.License"); }
					catch { }
					__Licensed = license != null;
				}
				return __Licensed.Value;
			}
		}

		public static bool ProcessRequest(
			string rootUrlPath,
			string rootFilePath,
			HttpContext context,
			HandleException handleException)
		{
			// A null writer and level -1 mean no help output.
			return ProcessRequest(rootUrlPath, rootFilePath, context, handleException, null, -1);
		}

		public static bool ProcessRequest(
			string rootUrlPath,
			string rootFilePath,
			HttpContext context,
			HandleException handleException,
			WriteHelp writeHelp,
			int helpLevel)
		{
			// Load extensions.
			var currentCodeBase = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
			currentCodeBase = Path.GetDirectoryName(currentCodeBase);

			// This runs on every request, and files are loaded by name without extension, so
			// normal assembly probing resolves them. A DLL that fails to load throws here, outside
			// the try blocks, and never reaches handleException.
			foreach (var assemblyFilePath in Directory.GetFiles(currentCodeBase))
			{
				if (Path.GetExtension(assemblyFilePath).Equals(".dll", StringComparison.OrdinalIgnoreCase))
					Assembly.Load(Path.GetFileNameWithoutExtension(assemblyFilePath));
			}

			const string directory = "dralenex/gov";

			object initialization;
			try
			{
				var init = Type.GetType("Dralenex.System.Initializer,Dralenex.System", true)
					.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static);
				initialization = init.Invoke(null, new Object[] { rootUrlPath, rootFilePath, writeHelp, helpLevel, directory });
			}
			catch (Exception exception)
			{
				// Reflection wraps thrown exceptions in TargetInvocationException; stripping every
				// layer lets the error page show the real exception and its Data.
				for (; exception is TargetInvocationException; exception = exception.InnerException) ;
				// A Reason already set by the thrown code is kept; only a missing one gets the
				// initialization default.
				if (exception.Data["Reason"] == null) exception.Data["Reason"] = "an error during initialization";
				handleException(exception);
				return false;
			}

			try
			{
				var processRequest = Type.GetType("Dralenex.System.HttpHandler,Dralenex.System", true)
					.GetMethod("ProcessRequest", BindingFlags.Public | BindingFlags.Static);
				processRequest.Invoke(null, new Object[] { initialization, context });
			}
			catch (Exception exception)
			{
				for (; exception is TargetInvocationException; exception = exception.InnerException) ;
				handleException(exception);
				return false;
			}
			// True only when both reflected calls completed without throwing.
			return true;
		}

		public static void WriteLicense(WriteHelp write)
		{
			write(Color.Default, "Copyright (c) 2007-2012 Contoso Ltd.", true);
			write(Color.Default, "", true);
			if (!Licensed)
			{
				write(Color.Yellow, "This is an evaluation version of dralenex/gov. It is provided to you solely", true);
				write(Color.Yellow, "to evaluate its suitability for licensing on a for-fee basis.", true);
				write(Color.Default, "", true);
				write(Color.Yellow, "THIS EVALUATION SOFTWARE is provided to you \"as is\" without warranty of", true);
				write(Color.Yellow, "any kind, whether express, implied, statutory, or otherwise. CONTOSO LTD.", true);
				write(Color.Yellow, "BEARS NO LIABILITY FOR ANY DAMAGES RESULTING FROM USE (OR ATTEMPTED USE)", true);
				write(Color.Yellow, "OF THIS EVALUATION SOFTWARE.", true);
				write(Color.Default, "", true);
			}
		}

		public delegate void HandleException(Exception exception);

		public delegate void WriteHelp(Color color, string message, bool newLine);

		/// <summary>
		/// Red 1, Green 2 and Blue 4 act as bits, and mixes are their sums: Yellow 3 = Red+Green,
		/// Magenta 5 = Red+Blue, Cyan 6 = Green+Blue; Default -1 lies outside that range.
		/// </summary>
		public enum Color
		{
			Default = -1,
			Red = 1,
			Green = 2,
			Blue = 4,
			Yellow = 3,
			Magenta = 5,
			Cyan = 6,
		}
	}
}
