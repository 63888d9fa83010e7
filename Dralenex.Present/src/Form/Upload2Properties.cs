/*
 * Saves an uploaded file to a fixed Path and FileName, optionally unpacks a single-file .zip or a
 * .gz upload in place, then renders the file field. Saving happens before any markup, and only
 * when the request has both a value and a file under Identifier and the file is non-empty. Bodies
 * sent with the custom upload content type are Deflate streams and are inflated while being
 * written; any other body is saved as sent.
 */
using System;
using System.Web;
using System.IO;
using Dralenex;
using Dralenex.System;
using Dralenex.Select;
using Dralenex.Present;
using Dralenex.Present.Util;
using Ionic.Zip;
using System.IO.Compression;

namespace Dralenex.Present.Form
{
	[ProhibitedTemplateAttributes("InitialValue")]
	[Template("Present.Form/Upload2")]
	[TemplateChildren(typeof(HelpProperties))]
	public class Upload2Properties : InputProperties
	{
		[RequiredTemplateAttribute] public string Path;
		[RequiredTemplateAttribute] public string FileName;
		[OptionalTemplateAttribute] public int? Width;
		[OptionalTemplateAttribute] public bool Uncompress;
		
		/// <summary>
		/// The field is named by Identifier, the name the interpreter looks up in Request.Files;
		/// Width sets both the CSS width in em and the size attribute.
		/// </summary>
		public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, bool hiddenValue)
		{
			html.Input("id=?; name=?; type=file; class=-upload; input.$width=?em; size=?", id, Identifier, Width, Width);
		}
		
		public sealed class Interpreter: TemplateInterpreter<Upload2Properties>
		{
			public override Upload2Properties Execute(Template template, Upload2Properties upload, ITemplateContext context)
			{
				if (context[upload.Identifier] != null && context.HttpContext.Request.Files[upload.Identifier] != null)
				{
					int count;
					byte[] buffer;
					var file = context.HttpContext.Request.Files[upload.Identifier];
					if (file.ContentLength > 0)
					{
						string path = global::System.IO.Path.Combine(upload.Path, upload.FileName);
						string extension = global::System.IO.Path.GetExtension(file.FileName);
						
						bool needsDecompression = false;
						// With Uncompress set and a case-insensitive extension match, an upload
						// "x.zip" with Path "/data" and FileName "rates.csv" is first written to
						// "/data/rates.csv.zip".
						if (upload.Uncompress && extension != null && (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) || extension.Equals(".gz", StringComparison.OrdinalIgnoreCase)))
						{
							path += extension;
							needsDecompression = true;
						}
						
						Log.Message("Uploading " + path);
						if (file.ContentType == "application/vnd.telvato-upload")
						{
							//	If we're uploading from Simpl Uploader, our file is compressed with Deflate
							using (var destinationStream = File.Create(path))
							using (var deflateStream = new DeflateStream(file.InputStream, CompressionMode.Decompress))
							{
								buffer = new byte[4096];
								while ((count = deflateStream.Read(buffer, 0, buffer.Length)) != 0)
									destinationStream.Write(buffer, 0, count);
							}
						}
						else
							//	Not from Uploader, it's just a regular file (possibly zipped, but we got it sent like a regular file, not from Simpl Uploader)
							file.SaveAs(path);
						
						if (needsDecompression)
						{
							bool success = false;
							// Removing the appended extension gives the final target,
							// "/data/rates.csv" in that example.
							string originalPath = path.Substring(0, path.Length - extension.Length);
							
							if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
							{
								using (var zip = new Ionic.Zip.ZipFile(path))
								{
									// Only an archive with exactly one entry is accepted; any
									// other count raises a UserException after the archive is
									// already on disk.
									if (zip.Entries.Count == 1)
									{
										foreach (var entry in zip.Entries)
											using (var destinationStream = File.Create(originalPath))
												entry.Extract(destinationStream);
										success = true;
									}
									else
										throw new UserException("InvalidFileFormat", "Zipped uploads cannot contain more than one file.");
								}
							}
							else if (extension.Equals(".gz", StringComparison.OrdinalIgnoreCase))
							{
								using (var destinationStream = File.Create(originalPath))
								using (var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
								{
									buffer = new byte[4096];
									while ((count = gzip.Read(buffer, 0, buffer.Length)) != 0)
										destinationStream.Write(buffer, 0, count);
								}
								success = true;
							}
							
							// The compressed copy is deleted only after a successful extraction;
							// an exception leaves it in place.
							if (success)
								File.Delete(path);
						}
					}
				}
				
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				// The help child runs in both layouts but is passed on only in the non-YUI 2 path.
				var help = base.ExecuteChild<HelpProperties>(template, context);
				
				//	YUI 2 uses tables for layout
				if (html.YuiVersion == 2)
				{
					FormProperties form = (FormProperties) context["$Form"];
					
					string id = html.GetNextId();

					upload.WriteMargin(html, "form-input");
					html.TableCellBeg("td.class=form-input; td.component=Dralenex.Present.Form.Upload");
					html.TableBeg("class=form-input; cols=2; table.$margin-left=?em", upload.Indent);

					upload.WriteLabel(html, id);
					html.TableCellBeg("td.class=form-control");
					
					html.DivBeg("class=form-control");
					html.Input("id=?; name=?; type=file; class=upload; input.$width=?em; size=?", id, upload.Identifier, upload.Width, upload.Width);
					html.DivEnd();
				
					html.TableCellEnd();
					html.TableEnd();
					html.TableCellEnd();
				}
				else
					upload.Write(context, html, upload, upload.Width, false, null, null, help);
				
				return upload;
			}
			
			public string TemporaryFileName()
			{
				return Guid.NewGuid().ToString();
			}
		}
	}
}
