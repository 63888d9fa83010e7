/*
 * Renders a multi-page form and tracks which page is active across posts. Initialize reads the
 * posted _ActivePage; Interpreter.Execute then writes the wrapper markup, optionally loads an XML
 * backing document from a .tmp copy of the data file, seeds scope values from an initial-values
 * query, and runs the context and page children. Only afterwards does it move ActivePage by the
 * posted navigation fields, emitting the result as hidden inputs for the next post. NextPageNum
 * hands out sequential page numbers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using Dralenex.Present;
using Dralenex.Present.MultiPageForm;
using Dralenex.Present.Util;
using Dralenex.Select;
using Dralenex.System;
using Dralenex.Xml;
using Dralenex.Present.Form;

namespace Dralenex.Present
{
  [Template("Present/MultiPageForm")]
  [TemplateChildren(typeof(PagesElementProperties), typeof(ContextProperties))]
  [ProhibitedTemplateAttributes("NavigateUrl")]
  public class MultiPageFormProperties : FormProperties
  {
    public sealed class Interpreter : TemplateInterpreter<MultiPageFormProperties>
    {
      public override MultiPageFormProperties Execute(Template template, MultiPageFormProperties form, ITemplateContext context)
      {
        // File uploads need multipart encoding, so the enctype depends on whether any upload child
        // is present; otherwise null is passed.
        bool uploadPresent = template.ContainsChild(typeof(UploadProperties)) || template.ContainsChild(typeof(Upload2Properties));
        HtmlWriter writer = (HtmlWriter)context["$HtmlWriter"];

        form.Id = String.Concat("present-form-", context.Configuration.NextId);

        writer.DivBeg("id=?; class=?", form.Id, String.Concat("present-multipageform ", HttpRequestStatic.IFrame).Trim());

        // The form posts back to the same resource; the current query string is kept only when
        // ForwardQueryString is set.
        Url actionUrl = new Url(context.ResourcePathAndName, form.ForwardQueryString ? context.Url.QueryString : null);

        actionUrl.AddRootPath();

        writer.DivBeg("class=?", String.Concat("present-form ", HttpRequestStatic.IFrame, form.Style != null && form.Style.Equals("Dialog", StringComparison.OrdinalIgnoreCase) ? "present-form-dialog" : ""));
        writer.FormBeg("action=?; method=post; enctype=?", actionUrl.ToString(), uploadPresent ? "multipart/form-data" : null);

        // INDEX

        writer.DivBeg("class=-index-title");
        writer.DivBeg("class=?", String.Concat("present-form-header", HttpRequestStatic.IFrame).Trim());
        writer.DivBeg("class=-title");
        writer.DivBeg("class=-index-hide");
        writer.Image("src=~/images/arrow_up.gif");
        writer.DivEnd();
        writer.Span("Index", "class=-title");
        writer.DivEnd();
        writer.DivEnd();
        writer.DivEnd();

        // XML

        string xmlFilePath = null;
        string xmlTempFilePath = null;

        if (form.FileName != null && form.Path != null)
        {
          xmlFilePath = global::System.IO.Path.Combine(form.Path, form.FileName);
          // Edits go to a .tmp sibling; the real file is copied into it only when no .tmp exists
          // yet, so an existing .tmp keeps earlier in-progress data.
          xmlTempFilePath = String.Concat(xmlFilePath, ".tmp");

          if (!File.Exists(xmlTempFilePath) && File.Exists(xmlFilePath))
            File.Copy(xmlFilePath, xmlTempFilePath);

          form.XmlData = new XmlDocument();
          // A null resolver keeps Load from fetching external DTDs or entities.
          form.XmlData.XmlResolver = null;

          // With neither file present, a fresh .tmp is written holding only an empty root element
          // named by Identifier in Namespace, plus xsi:schemaLocation when Schema is set.
          if (!File.Exists(xmlTempFilePath))
          {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.CloseOutput = true;
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.OmitXmlDeclaration = false;

            XmlWriter writer2 = XmlWriter.Create(xmlTempFilePath, settings);

            writer2.WriteStartElement((string)form.Identifier, form.Namespace);

            if (form.Schema != null)
            {
              writer2.WriteAttributeString("xmlns", "xsi", null, @"http://www.w3.org/2001/XMLSchema-instance");
              writer2.WriteAttributeString("xsi", "schemaLocation", null, form.Schema);
            }

            writer2.WriteEndElement();
            writer2.Close();
          }

          form.XmlData.Load(xmlTempFilePath);
          form.XmlDataNamespace = new XmlNamespaceManager(form.XmlData.NameTable);
          // XPath queries can then address the root element's namespace through
          // DefaultNamespacePrefix, which is "d" unless the template overrides it.
          form.XmlDataNamespace.AddNamespace(form.DefaultNamespacePrefix, form.XmlData.DocumentElement.NamespaceURI);
        }

        // INITIAL VALUES

        DataCursor initialValues = null;

        if (form.InitialValuesUrl != null)
          initialValues = new DataCursor(ExecuteUrl<SelectProperties>(form.InitialValuesUrl, context).Results);

        // FORM CONTENT

        using (TemplateContextScope scope = context.BeginScope())
        {
          scope["$Form"] = form;

          if (initialValues != null)
          {
            initialValues.Reset();

            // Only the first row is used, and a column is copied only when the context lacks that
            // name, so posted values take precedence over initial ones.
            if (initialValues.MoveNext())
              foreach (IDataBufferColumn column in initialValues.Columns)
                if (!context.IsValueDefined(column.Name))
                  scope[column.Name] = initialValues[column.Name];
          }

          // Each context child becomes a hidden field, so its value travels with the post.
          foreach (ContextProperties ctx in ExecuteChildren<ContextProperties>(template, context))
            writer.Input("type=hidden; name=?; value=?", ctx.Identifier, HtmlAttributeValue.Create(ctx.Value));

          ExecuteChildren<PagesElementProperties>(template, context);
        }

        // INDEX

        if (context["_"] != null && context["_"] is Script)
        {
          // This runs after the pages were executed, so the new ActivePage reaches them only
          // through the hidden _ActivePage field on the next request. Going back always applies;
          // going forward needs a post without errors.
          string leaf = ((Script)context["_"]).Quote();

          if (leaf == "_Previous")
            form.ActivePage--;

          if (!form.HasErrors && leaf == "_Next")
            form.ActivePage++;
        }

        // A posted _JumpPageNum takes priority; the JumpPageNum property is consulted only when
        // nothing was posted, and both follow the same errors rule.
        if (context["_JumpPageNum"] != null && context["_JumpPageNum"] is Script)
        {
          // Non-numeric input makes Convert.ToInt32 throw.
          int jumpPageNum = Convert.ToInt32(((Script)context["_JumpPageNum"]).Quote());

          // With errors, only backward jumps apply: from page 3, a jump to 2 takes effect, while a
          // jump to 4 leaves page 3.
          if (!form.HasErrors || jumpPageNum < form.ActivePage)
            form.ActivePage = jumpPageNum;
        }
        else if (form.JumpPageNum != null && (!form.HasErrors || form.JumpPageNum < form.ActivePage))
          form.ActivePage = form.JumpPageNum ?? 1;

        // The jump fields are emitted empty; _ActivePage carries the page just computed, and
        // Initialize reads it back on the next post.
        writer.Input("name=_JumpPageNum; type=hidden");
        writer.Input("name=_JumpPageID; type=hidden");
        writer.Input("class=-active-page; name=_ActivePage; type=hidden; value=?", form.ActivePage);
        writer.Input("name=_; type=hidden");

        writer.FormEnd();

        // Closes the present-form and outer present-multipageform divs opened before the form tag.
        writer.DivEnd();
        writer.DivEnd();

        return form;
      }
    }

    [OptionalTemplateAttribute]
    public Identifier Identifier;
    [OptionalTemplateAttribute]
    public string Path;
    [OptionalTemplateAttribute]
    public string FileName;
    [OptionalTemplateAttribute]
    public string Namespace;
    [OptionalTemplateAttribute]
    public string Schema;
    [OptionalTemplateAttribute]
    public string DefaultNamespacePrefix = "d";

    // Runtime

    public bool HasErrors;
    /// <summary>
    /// Page index starting at 1; Initialize sets it from the post, then Execute adjusts it.
    /// </summary>
    public int ActivePage;
    public string JumpPageID;
    public int? JumpPageNum;

    public string Id;
    private int _pageNum = 1;
    public XmlDocument XmlData;
    public XmlNamespaceManager XmlDataNamespace;

    public override void Initialize(Template template, ITemplateContext context)
    {
      base.Initialize(template, context);

      // With no posted value the form starts on page 1; a value that is not a Script leaves
      // ActivePage unchanged.
      if (context["_ActivePage"] == null)
        ActivePage = 1;
      else if (context["_ActivePage"] is Script)
        ActivePage = Convert.ToInt32(((Script)context["_ActivePage"]).Quote());
    }

    public int NextPageNum()
    {
      // Post-increment, so successive calls on one instance return 1, 2, 3 and so on.
      return _pageNum++;
    }
  }
}
