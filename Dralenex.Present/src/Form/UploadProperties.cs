/*
 * Handles a two-field upload. A file input is named SourceIdentifier, and a hidden field named
 * Identifier carries the target file name, so the name rendered with the form comes back with the
 * post. The interpreter saves the posted file under the evaluated Path before rendering. When no
 * FileName is configured, it assigns a new GUID name.
 */
using System;
using System.Web;
using System.IO;
using Dralenex;
using Dralenex.System;
using Dralenex.Select;
using Dralenex.Present;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	[ProhibitedTemplateAttributes("InitialValue")]
	[Template("Present.Form/Upload")]
	public class UploadProperties : InputProperties
	{
		[RequiredTemplateAttribute] public string Path;
		[OptionalTemplateAttribute] public string FileName;
		[OptionalTemplateAttribute] public Identifier SourceIdentifier;
		[OptionalTemplateAttribute] public int Width = 25;
		
		public override void WriteInput(ITemplateContext context, HtmlWriter html, string id, bool hiddenValue)
		{
			html.Input("id=?; name=?; type=file; class=-upload tab; input.$width=?em; size=?", id, SourceIdentifier, Width, Width);
			html.Input("type=hidden; name=?; value=?", Identifier, FileName);
		}
		
		public sealed class Interpreter: TemplateInterpreter<UploadProperties>
		{
			public override UploadProperties Execute(Template template, UploadProperties upload, ITemplateContext context)
			{
				// Without a SourceIdentifier, the file field is named Identifier plus ".Source",
				// so "Doc" gives "Doc.Source".
				if ((string) upload.SourceIdentifier == null)
					upload.SourceIdentifier = new Identifier((string) upload.Identifier + ".Source");
				
				if (context[upload.SourceIdentifier] != null)
				{
					// GetFileName drops any directory part of the posted hidden value; quotes are
					// then trimmed for the comparison below.
					string name = global::System.IO.Path.GetFileName(((Script) context[upload.Identifier]).Quote());
					string bare = name.Trim('"', '\'');
					Guid parsed;
					// The returned name is accepted only if it equals the configured FileName or,
					// when none is configured, parses as a GUID like those TemporaryFileName
					// produces.
					if (upload.FileName != null ? bare == upload.FileName : Guid.TryParse(bare, out parsed))
					{
						// Path is evaluated as a script in the current context, and the file is
						// written only for POST requests.
						string path = global::System.IO.Path.Combine(ScriptInterpreter.Evaluate((Script) upload.Path, context).AsString(), name);
						if (context.HttpContext.Request.HttpMethod == "POST")
							context.HttpContext.Request.Files[upload.SourceIdentifier].SaveAs(path);
					}
				}

				// This is assigned after the save step so that the hidden field written below
				// carries the generated name into the next post.
				if (upload.FileName == null)
					upload.FileName = TemporaryFileName();
				
				HtmlWriter html = (HtmlWriter) context["$HtmlWriter"];
				
				var help = base.ExecuteChild<HelpProperties>(template, context);
				
				//	YUI 2 uses tables for layout
				if (html.YuiVersion == 2)
				{
					FormProperties form = (FormProperties) context["$Form"];
					
					string id = html.GetNextId();

					upload.WriteMargin(html, "form-input");
					html.TableCellBeg("td.class=form-input; td.component=Dralenex.Present.Form.RadioButtonOptions");
					html.TableBeg("class=form-input; cols=2; table.$margin-left=?em", upload.Indent);

					upload.WriteLabel(html, id);
					html.TableCellBeg("td.class=form-control");
					
					html.DivBeg("class=form-control");
					html.Input("id=?; name=?; type=file; class=upload; input.$width=?em", id, upload.SourceIdentifier, upload.Width);
					html.Input("type=hidden; name=?; value=?", upload.Identifier, upload.FileName);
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
