using System.Collections.Generic;
using System.IO;
using Dralenex.System.Frame;
namespace Dralenex.System
{
	/// <summary>
	/// Specifies a file whose contents are written to the response.
	/// </summary>
	[Template("File")]
	public sealed class FileProperties : RootTemplateProperties
	{
		[RequiredTemplate()]
		public string PathAndFileName;
		[OptionalTemplate()]
		public string ContentType;

		/// <summary>
		/// Implements <see cref="FileProperties"/>-specific features of a template interpreter.
		/// </summary>
		/// <seealso cref="TemplateInterpreter"/>
		public sealed class Interpreter : TemplateInterpreter<FileProperties>
		{
			//////////////////////////////////////////////////////////////////////
			// METHODS
			//////////////////////////////////////////////////////////////////////

			/// <summary>
			/// Executes the background processing of the <see cref="Template"/>.
			/// </summary>
			/// <param name="template">
			/// The template with which to execute the method.
			/// </param>
			/// <param name="file">
			/// The template properties with which to execute the method.
			/// </param>
			/// <param name="context">
			/// The current template context.
			/// </param>
			/// <returns>
			/// A template properties object that was modified or initialzed by the method.
			/// </returns>
			/// <remarks>
			/// <para>
			/// This method is called by the template processor immediately after the template's
			/// components are parsed into a template properties object and validated, and before
			/// the template view is generated.
			/// </para>
			/// <para>
			/// The method is analagous to the controller component in the MVC architecture.
			/// </para>
			/// </remarks>
			public override FileProperties Execute(Template template, FileProperties file, ITemplateContext context)
			{
				// The binary writer must exist before the loop casts file.Http to
				// HttpBinaryWriter.
				file.CreateHttpBinaryWriter(context, file.ContentType);
				// The file is opened read-only, and the using block closes it even when a write
				// throws.
				using (FileStream fs = File.OpenRead(file.PathAndFileName)) {
					byte[] buffer = new byte[4096];
					int bytesRead = 0;
					// Only bytesRead bytes of each chunk are written, so a 10000-byte file goes
					// out as 4096, 4096 and 1808 bytes.
					while (((bytesRead = fs.Read(buffer, 0, buffer.Length)) != 0)) {
						((HttpBinaryWriter)file.Http).Write(buffer, bytesRead);
					}
					return file;
				}
			}
			/// <summary>
			/// The single "*" entry lets this interpreter accept files of any extension.
			/// </summary>
			public override IEnumerable<string> Extensions {get {
				// Allow all files.
				return new string[] {"*"};
			}}
		}
	}
}
