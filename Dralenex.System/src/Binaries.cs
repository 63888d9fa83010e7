/*
 * Packages the deployed bin directory into a zip archive and streams it as the response body. The
 * bin directory comes from the executing assembly's location, and its parent is treated as the
 * site root. Bin files are filtered by extension, by name and by two configuration switches before
 * being added under a bin folder. Site-root extras and the template schema are then added at the
 * archive root, and the archive is saved straight to the writer's stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Ionic.Zip;
namespace Dralenex.System
{
	/// <summary>
	/// Provides a transactional method for retrieving the application's binaries
	/// from the server as a zip file.
	/// </summary>
	public sealed class Binaries : StaticResource
	{
		/// <summary>
		/// See <see cref="HttpHandler.ProcessRequest()"/> for more information.
		/// </summary>
		public override HttpWriter ProcessRequest()
		{
			HttpBinaryWriter http = new HttpBinaryWriter(this.HttpContext, "application/octet-stream");
			
			string binPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			// Cuts the path at its last separator, so the site root is the bin directory's parent;
			// either separator character is accepted.
			string sitePath = binPath.Substring(0, binPath.LastIndexOfAny(new char[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar}));
			string datappPath = Root.FilePath;
			
			// Base names of the zip packages shipped by default; a .zip file in bin is kept only
			// when its base name appears in this list, compared case-insensitively.
			List<string> includeFiles = new List<string>( new string[] {
				"About", "Build", "Configure", "Datapp", "Dynamic", "Error", "Source",
				"Start", "Toolkit"});
			if (!string.IsNullOrEmpty(this.HttpContext.Request.QueryString["Packages"])) {
				// Spaces are stripped before splitting, so Packages=Reports, Charts adds Reports
				// and Charts.
				includeFiles.AddRange(this.HttpContext.Request.QueryString["Packages"].Replace(" ", "").Split(','));
			}
			
			using (ZipFile zip = new ZipFile()) {
				foreach (string filePathAndName in Directory.GetFiles(binPath)) {
					// Never include custom or license assemblies, or .config files,
					// or PostSharp debug files.
					if (string.Equals(this.Configuration.Settings["DeployCustomAssembly"], "Y", StringComparison.OrdinalIgnoreCase) == false && Path.GetFileNameWithoutExtension(filePathAndName) == "Custom") {
						continue;
					} else if (string.Equals(this.Configuration.Settings["DeployLicenseAssembly"], "Y", StringComparison.OrdinalIgnoreCase) == false && Path.GetFileNameWithoutExtension(filePathAndName) == "Dralenex.License") {
						continue;
					} else if (Path.GetExtension(filePathAndName) == ".config" && Path.GetFileNameWithoutExtension(filePathAndName) != "ssupdate.exe") {
						continue;
					} else if (Path.GetExtension(filePathAndName) == ".pdb" || Path.GetExtension(filePathAndName) == ".pssym") {
						continue;
					} else if (Path.GetExtension(filePathAndName) == ".zip" && includeFiles.FindIndex(delegate(string s) {return s.Equals(Path.GetFileNameWithoutExtension(filePathAndName), StringComparison.OrdinalIgnoreCase);}) == -1) {
						continue;
					}
					if (!filePathAndName.Contains(".vshost.")) {
						zip.AddFile(filePathAndName, "\\bin");
					}
				}
				// A web.config.default is preferred and stored in the archive under the name
				// web.config; otherwise the site's live web.config is shipped.
				if (File.Exists(sitePath + "/web.config.default")) {
					string text = null;
					using (StreamReader file = File.OpenText(sitePath + "/web.config.default")) {
						text = file.ReadToEnd();
					}
					zip.AddEntry("\\web.config", text);
				} else {
					zip.AddFile(sitePath + "/web.config", "\\");
				}
				if (File.Exists(sitePath + "/" + Initializer.Version.ToLower().Replace("/", "") + ".exe")) {
					zip.AddFile(sitePath + "/" + Initializer.Version.ToLower().Replace("/", "") + ".exe", "\\");
				}
				if (File.Exists(datappPath + "/helloworld.xml")) {
					zip.AddFile(datappPath + "/helloworld.xml", "\\");
				}
				zip.AddEntry("\\Template.xsd", TemplateSchema.Xsd);
				zip.Save(http.GetStream());
			}
			
			return http;
		}
	}
}
