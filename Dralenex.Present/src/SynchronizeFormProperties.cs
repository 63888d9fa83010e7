/*
 * Renders an HTML form that inserts, edits or deletes a single table row, and can write that
 * change back. Execute first runs the child templates to collect the key, attributes, controls and
 * contexts. If no attributes were given, it derives them from the controls and contexts. It then
 * fills in column types and descriptions and reads the row's current values, either from
 * InitialValuesUrl or from a SELECT on the key. Next it renders the form in a table layout
 * (YuiVersion 2) or a div layout. When Action is set, _Synchronize builds an XML Synchronize
 * template (a Query plus an Update with constraints), executes it and may redirect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dralenex.Select;
using Dralenex.Select.Update;
using Dralenex.System;
using Dralenex.Present.Util;
using Dralenex.Xml;

namespace Dralenex.Present
{
  /// <summary>
  /// The attributes bind the class to the template element, list the child template types it
  /// accepts and declare NavigateUrl as prohibited.
  /// </summary>
  [Template("Present/Form.Synchronize")]
  [TemplateChildren(new Type[] { typeof(Form.ElementProperties), typeof(Form.ButtonProperties), typeof(Form.ContextProperties), typeof(SynchronizeForm.KeyProperties), typeof(SynchronizeForm.AttributesProperties), typeof(Dralenex.Select.Update.BaseTable.ConstraintProperties) })]
  [ProhibitedTemplateAttributes("NavigateUrl")]
  public class SynchronizeFormProperties : FormProperties
  {
    // Used in the header ("New " or "Edit " plus this text) when Title is null, and in the name of
    // the executed Synchronize template.
    [RequiredTemplateAttribute()]
    public string Description;
    // Looked up in the configuration's data sources; an unknown name throws. It is also copied to
    // the Update element.
    [RequiredTemplateAttribute()]
    public string DataSource;
    // When set, it prefixes the table name in the SELECT and becomes the BaseTable Schema
    // attribute.
    [OptionalTemplateAttribute()]
    public string Schema;
    [RequiredTemplateAttribute()]
    public string Name;
    // Null means render only. Otherwise "Insert" maps to Append, any other value maps to Replace,
    // and "Delete" writes empty Values. All comparisons ignore case.
    [OptionalTemplateAttribute()]
    public string Action;
    [OptionalTemplateAttribute()]
    public string TimestampColumnName;
    // Rendered as a hidden input. After a synchronization it also makes _Synchronize throw a
    // redirect exception.
    [OptionalTemplateAttribute()]
    public string RedirectUrl;
    // Execute reads Key.Columns without a null check, so it expects a key child template.
    public SynchronizeForm.KeyProperties Key;
    // If the children supply no attributes, Execute derives this list from the controls and
    // contexts that are not key columns.
    public SynchronizeForm.AttributesProperties Attributes;
    // The control identifiers, in order, form the SELECT column list when no InitialValuesUrl is
    // given.
    public List<Form.ControlProperties> Controls;
    // Each context becomes a hidden input and, when attributes are derived, a non-updatable
    // attribute column.
    public List<Form.ContextProperties> Contexts;

    public sealed class Interpreter : TemplateInterpreter<SynchronizeFormProperties>
    {
      /// <summary>
      /// The order of phases matters. Children must run before attributes are derived. Types must
      /// be copied before the XML is built. Rendering happens before _Synchronize, which may end
      /// the request by throwing.
      /// </summary>
      public override SynchronizeFormProperties Execute(Template template, SynchronizeFormProperties form, ITemplateContext context)
      {
        // Execute.

        using (TemplateContextScope scope = context.BeginScope())
        {
          // $Form is set only for this block, so child interpreters can reach the form while their
          // properties are collected.
          scope["$Form"] = form;

          form.Key = ExecuteChild<SynchronizeForm.KeyProperties>(template, context);
          form.Attributes = ExecuteChild<SynchronizeForm.AttributesProperties>(template, context);
          // Controls are collected through DataTemplateInterpreter. Later, when the elements are
          // rendered, the default interpreter is used instead.
          form.Controls = new List<Form.ControlProperties>(ExecuteChildren<Form.ControlProperties>(template, context, DataTemplateInterpreter));
          form.Contexts = new List<Form.ContextProperties>(ExecuteChildren<Form.ContextProperties>(template, context));
        }

        // Complete form properties.

        if (form.Attributes == null)
        {
          // Example: key [Id], controls [Id, Name, Email], contexts [OwnerId]. This gives
          // attributes Name and Email, plus OwnerId with Updatable false. Matching ignores case,
          // so a control named "ID" counts as the key column Id.
          form.Attributes = new SynchronizeForm.AttributesProperties();
          form.Attributes.Columns = new List<SynchronizeForm.Attributes.ColumnProperties>();

          // Each form contol not referenced by the key is an attribute.

          foreach (Form.ControlProperties control in form.Controls)
          {
            // FindIndex returns -1 when no key column has the control's name, and only then is the
            // control added as an attribute.
            if (form.Key.Columns.FindIndex(delegate(SynchronizeForm.Key.ColumnProperties c)
            {
              return c.Name.Equals((string)control.Identifier, StringComparison.OrdinalIgnoreCase);
            }) == -1) 
            {
              form.Attributes.Columns.Add(new SynchronizeForm.Attributes.ColumnProperties() { Name = (string)control.Identifier });
            }
          }

          // Each context value not referenced by the key is an attribute.

          foreach (Form.ContextProperties formContext in form.Contexts)
          {
            if (form.Key.Columns.FindIndex(delegate(SynchronizeForm.Key.ColumnProperties c)
            {
              return c.Name.Equals((string)formContext.Identifier, StringComparison.OrdinalIgnoreCase);
            }) == -1) 
            {
              // Context columns are flagged non-updatable. _Synchronize turns this into
              // Updatable="N", except when the Action is Insert.
              form.Attributes.Columns.Add(new SynchronizeForm.Attributes.ColumnProperties() { Name = (string)formContext.Identifier, Updatable = false });
            }
          }
        }

        // Complete form key and attribute elements with properties from form
        // controls and contexts.

        foreach (Form.ControlProperties control in form.Controls)
        { 
          // A key match wins. Only controls that match no key column are looked up among the
          // attributes, and controls matching neither are ignored. Type and Description are
          // overwritten, even with null.
          int i = form.Key.Columns.FindIndex(delegate(SynchronizeForm.Key.ColumnProperties c) 
          {
            return c.Name.Equals((string)control.Identifier, StringComparison.OrdinalIgnoreCase);
          });
          if (i != -1) 
          {
            form.Key.Columns[i].Type = control.Type;
            form.Key.Columns[i].Description = control.Description;
          }
          else
          {
            int j = form.Attributes.Columns.FindIndex(delegate(SynchronizeForm.Attributes.ColumnProperties c) 
            {
              return c.Name.Equals((string)control.Identifier, StringComparison.OrdinalIgnoreCase);
            });
            if (j != -1) 
            {
              form.Attributes.Columns[j].Type = control.Type;
              form.Attributes.Columns[j].Description = control.Description;
            }
          }
        }

        // Contexts run after controls, so when a context shares an identifier with a control, the
        // context's Type and Description are the ones kept.
        foreach (Form.ContextProperties formContext in form.Contexts)
        { 
          int i = form.Key.Columns.FindIndex(delegate(SynchronizeForm.Key.ColumnProperties c) 
          {
            return c.Name.Equals((string)formContext.Identifier, StringComparison.OrdinalIgnoreCase);
          });
          if (i != -1) 
          {
            form.Key.Columns[i].Type = formContext.Type;
            form.Key.Columns[i].Description = formContext.Description;
          }
          else
          {
            int j = form.Attributes.Columns.FindIndex(delegate(SynchronizeForm.Attributes.ColumnProperties c) 
            {
              return c.Name.Equals((string)formContext.Identifier, StringComparison.OrdinalIgnoreCase);
            });
            if (j != -1) 
            {
              form.Attributes.Columns[j].Type = formContext.Type;
              form.Attributes.Columns[j].Description = formContext.Description;
            }
          }
        }

        // Create initial values cursor.

        DataSource dataSource = ((IScriptContext)context).Configuration.DataSources[form.DataSource];
        if (dataSource == null) throw new ApplicationException("Data source '" + form.DataSource + "' is not defined.");

        // The data context supplies identifier delimiting and runs the SELECT in the branch below.
        DataContext dataContext = dataSource.CreateContext();
        NativeSqlStatement sql = new NativeSqlStatement();

        DataCursor cursor;
        // With InitialValuesUrl, the results of that Select template supply the initial values,
        // and no SQL is built.
        if (form.InitialValuesUrl != null)
        {
          cursor = new DataCursor(ExecuteUrl<SelectProperties>(form.InitialValuesUrl, context).Results);
        }
        else
        {
          // Only control identifiers are selected; context columns are not read from the table.
          List<String> list = new List<String>();
          foreach (Form.ControlProperties control in form.Controls) list.Add((string)control.Identifier);

          // For example, with double-quote delimiters and controls Id and Name, this gives SELECT
          // "Id", "Name" FROM "Sales"."Customer".
          sql.Sql("SELECT ", dataContext.DataSource.DelimitIdentifiers(list));
          sql.Sql(" FROM ", form.Schema != null ? dataContext.DataSource.DelimitIdentifier(form.Schema) + "." : "", dataContext.DataSource.DelimitIdentifier(form.Name));

          string keyword = " WHERE ";
          foreach (SynchronizeForm.Key.ColumnProperties k in form.Key.Columns)
          {
            // Each predicate matches either an equal value or a NULL parameter against a NULL
            // column. For key Id: ("Id" = :Id: OR (:Id: IS NULL AND "Id" IS NULL)). The parameter
            // value comes from evaluating the script expression {"Id"} in the current context.
            sql.Sql(keyword, "(", dataContext.DataSource.DelimitIdentifier(k.Name), " = :", k.Name, ": OR (:", k.Name, ": IS NULL AND ", dataContext.DataSource.DelimitIdentifier(k.Name), " IS NULL))");
            sql.SetParameter(k.Name, Dralenex.System.ScriptInterpreter.Evaluate("{\"" + k.Name + "\"}", context).AsObject());
            // The first key predicate is introduced by WHERE and every later one by AND.
            keyword = "   AND ";
          }

          DataBuffer buffer;
          dataContext.Execute(sql, out buffer);

          cursor = new DataCursor(buffer);
        }
        // No matching row means a new record. This picks the "New " or "Edit " header and is
        // exposed to buttons as $NullKey.
        bool nullKey = cursor.RowCount == 0;

        // Include reference to stylesheet, script and resources
        // in HTTP response.

        HttpHtmlWriter httpHtmlWriter = (HttpHtmlWriter)context["$HttpHtmlWriter"];
        HtmlWriter htmlWriter = (HtmlWriter)context["$HtmlWriter"];

        // The HTTP writer's YuiVersion decides whether the YUI 2 stylesheets, scripts and images
        // are added. Rendering itself checks the HTML writer's YuiVersion.
        if (httpHtmlWriter.YuiVersion == 2)
        {
          httpHtmlWriter.AddLink("/yui/build/container/assets/container.css", "stylesheet", "text/css");
          httpHtmlWriter.AddLink("/dralenex-present-yui.css", "stylesheet", "text/css");
          httpHtmlWriter.AddScript("/yui/build/container/container-min.js");
          httpHtmlWriter.AddScript("/yui/build/selector/selector-min.js");
          httpHtmlWriter.AddScript("/dralenex-present-form.js");
          httpHtmlWriter.AddRelatedResource("/yui/build/container/assets/close12_1.gif");
          httpHtmlWriter.AddRelatedResource("/yui/build/assets/skins/sam/sprite.png");
        }

        // Render.

        bool multipartData = template.ContainsChild(typeof(Form.UploadProperties)) || template.ContainsChild(typeof(Form.Upload2Properties));

        // Version 2 renders a two-column table inside the form. Other versions render nested divs
        // with present-form classes.
        if (htmlWriter.YuiVersion == 2)
        {
          // The Id comes from the HTML writer here. The div layout takes it from the
          // configuration's NextId instead.
          form.Id = htmlWriter.GetNextId();
          htmlWriter.FormBeg("id=?; action=?; method=post; enctype=?; component=Dralenex.Present.Form", form.Id, Root.AppendPath(context.ResourcePathAndName), multipartData ? "multipart/form-data" : null);
          htmlWriter.TableBeg("class=form; cols=2; border=0");
          htmlWriter.TableCellBeg("class=form-header; colspan=2");
          htmlWriter.DivBeg("class=form-header");
          htmlWriter.TableBeg("cols=1; width=100%");
          htmlWriter.TableCellBeg("td.$width=100%; td.$vertical-align=bottom");
          // Title overrides the generated text. With Description "Customer" and no row found, the
          // header reads "New Customer".
          htmlWriter.Span(form.Title ?? ((nullKey ? "New " : "Edit ") + form.Description), "class=form-header");
          htmlWriter.TableCellEnd();
          htmlWriter.TableEnd();
          htmlWriter.DivEnd();
          htmlWriter.TableCellEnd();

          if (form.Help != null)
          {
            htmlWriter.TableCellBeg("class=form-help; colspan=2");
            htmlWriter.DivBeg("class=form-help");
            htmlWriter.Write(form.Help);
            htmlWriter.DivEnd();
            htmlWriter.TableCellEnd();
          }
        }
        else
        {
          form.Id = "present-form-" + ((IScriptContext)context).Configuration.NextId;
          // Trim drops the trailing space when IFrame is null, leaving just "present-form".
          htmlWriter.DivBeg("id=?; class=?", form.Id, ("present-form " + (HttpRequestStatic.IFrame ?? "")).Trim());
          htmlWriter.FormBeg("action=?; method=post; enctype=?", Root.AppendPath(context.ResourcePathAndName), multipartData ? "multipart/form-data" : null);
          htmlWriter.DivBeg("class=?", ("present-form-header " + (HttpRequestStatic.IFrame ?? "")).Trim());
          htmlWriter.DivBeg("class=-title");
          htmlWriter.Span(form.Title ?? ((nullKey ? "New " : "Edit ") + form.Description), "class=-title");
          htmlWriter.DivEnd();
          htmlWriter.DivEnd();

          if (form.Help != null)
          {
            htmlWriter.DivBeg("class=?", ("present-form-help " + (HttpRequestStatic.IFrame ?? "")).Trim());
            // Help text is written as HTML, with each newline turned into a <br> tag.
            htmlWriter.SpanHtml(form.Help.Replace("\n", "<br>"), "?", ("present-form-help " + (HttpRequestStatic.IFrame ?? "")).Trim());
            htmlWriter.DivEnd();
          }
        }

        if (htmlWriter.YuiVersion == 2)
        {
          htmlWriter.TableCellBeg("colspan=2");
          // Each key value is written under a "$"-prefixed name. That name matches what the
          // Filters expression in _Synchronize reads, so the update can target the row the key had
          // when the form was rendered.
          foreach (SynchronizeForm.Key.ColumnProperties k in form.Key.Columns) htmlWriter.Input("type=hidden; name=?; value=?", "$" + k.Name, HtmlAttributeValue.Create(((IScriptContext)context)[k.Name]));
          htmlWriter.TableCellEnd();
        }
        else
        {
          foreach (SynchronizeForm.Key.ColumnProperties k in form.Key.Columns) htmlWriter.Input("type=hidden; name=?; value=?", "$" + k.Name, HtmlAttributeValue.Create(((IScriptContext)context)[k.Name]));
        }

        // The elements render while the columns of the first row are in scope. When no row was
        // found, no column values are set.
        using (TemplateContextScope scope = context.BeginScope()) // Elements within form.
        {
          scope["$Form"] = form;

          // Reset positions the cursor before its first row, so MoveNext lands on that row.
          cursor.Reset();
          if (cursor.MoveNext())
          {
            foreach (IDataBufferColumn column in cursor.Columns)
            {
              scope[column.Name] = cursor[column.Name];
            }
          }

          ExecuteChildren<Form.ElementProperties>(template, context);
        }
 
        if (htmlWriter.YuiVersion == 2)
        {
          // The buttons run twice. The first pass, through DataTemplateInterpreter, only collects
          // their properties for the count and identifiers. The second pass renders them with
          // $NullKey in scope.
          IList<Form.ButtonProperties> buttons = new List<Form.ButtonProperties>(ExecuteChildren<Form.ButtonProperties>(template, context, DataTemplateInterpreter));
          if (buttons.Count > 0)
          { 
            htmlWriter.TableCellBeg("class=form-footer; colspan=2");
            htmlWriter.DivBeg("class=form-footer");
            // The footer table gets one column per collected button.
            htmlWriter.TableBeg("cols=?", buttons.Count);
            using (TemplateContextScope scope = context.BeginScope()) // Buttons within form.
            {
              scope["$Form"] = form;
              scope["$NullKey"] = nullKey;
              ExecuteChildren<Form.ButtonProperties>(template, context);
            }
            htmlWriter.TableEnd();
            htmlWriter.DivEnd();
            htmlWriter.TableCellEnd();

            // Maintain HTTP state for buttons not rendered as input elements.

            List<string> identifiers = new List<string>();
            // Identifiers are deduplicated ignoring case. Buttons Save, save and Delete give
            // hidden inputs Save and Delete, each without a value.
            foreach (Form.ButtonProperties button in buttons) 
            {
              if (identifiers.FindIndex(delegate(string s) { return s.Equals((string)button.Identifier, StringComparison.OrdinalIgnoreCase); }) == -1) identifiers.Add((string)button.Identifier);
            }

            htmlWriter.TableCellBeg("colspan=2");
            foreach (string identifier in identifiers) htmlWriter.Input("type=hidden; name=?", identifier);
            htmlWriter.TableCellEnd();
          }
        }
        else
        {
          // Same two-pass button handling as the table layout, but inside a footer div with no
          // cell wrappers.
          IList<Form.ButtonProperties> buttons = new List<Form.ButtonProperties>(ExecuteChildren<Form.ButtonProperties>(template, context, DataTemplateInterpreter));
          if (buttons.Count > 0)
          { 
            htmlWriter.DivBeg("class=present-form-footer");
            using (TemplateContextScope scope = context.BeginScope()) // Buttons within form.
            {
              scope["$Form"] = form;
              scope["$NullKey"] = nullKey;
              ExecuteChildren<Form.ButtonProperties>(template, context);
            }
            htmlWriter.DivEnd();

            // Maintain HTTP state for buttons not rendered as input elements.

            List<string> identifiers = new List<string>();
            foreach (Form.ButtonProperties button in buttons) 
            {
              if (identifiers.FindIndex(delegate(string s) { return s.Equals((string)button.Identifier, StringComparison.OrdinalIgnoreCase); }) == -1) identifiers.Add((string)button.Identifier);
            }

            foreach (string identifier in identifiers) htmlWriter.Input("type=hidden; name=?", identifier);
          }
        }

        // Each context is posted back with its value, next to the RedirectUrl, so both reach the
        // next request.
        using (TemplateContextScope scope = context.BeginScope()) // Contexts within form.
        {
          scope["$Form"] = form;

          if (htmlWriter.YuiVersion == 2)
          {
            htmlWriter.TableCellBeg("colspan=2");
            foreach (Form.ContextProperties formContext in form.Contexts) htmlWriter.Input("type=hidden; name=?; value=?", formContext.Identifier, HtmlAttributeValue.Create(formContext.Value));
            htmlWriter.Input("type=hidden; name=RedirectUrl; value=?", HtmlAttributeValue.Create(form.RedirectUrl));
            htmlWriter.TableCellEnd();
          }
          else
          {
            foreach (Form.ContextProperties formContext in form.Contexts) htmlWriter.Input("type=hidden; name=?; value=?", formContext.Identifier, HtmlAttributeValue.Create(formContext.Value));
            htmlWriter.Input("type=hidden; name=RedirectUrl; value=?", HtmlAttributeValue.Create(form.RedirectUrl));
          }                
        }

        // The table layout writes the disclaimer directly, while the div layout writes it as HTML
        // inside a span.
        if (form.Disclaimer != null)
        {
          if (htmlWriter.YuiVersion == 2)
          {
            htmlWriter.TableCellBeg("class=form-disclaimer; colspan=2");
            htmlWriter.DivBeg("class=form-disclaimer");
            htmlWriter.Write(form.Disclaimer);
            htmlWriter.DivEnd();
            htmlWriter.TableCellEnd();
          }
          else
          {
            htmlWriter.DivBeg("class=?", ("present-form-disclaimer " + (HttpRequestStatic.IFrame ?? "")).Trim());
            htmlWriter.SpanHtml(form.Disclaimer, "class=?", ("present-form-disclaimer " + (HttpRequestStatic.IFrame ?? "")).Trim());
            htmlWriter.DivEnd();
          }
        }

        // Closes the elements opened at the start: the table and form for version 2, or the form
        // and outer div otherwise.
        if (htmlWriter.YuiVersion == 2)
        {
          htmlWriter.TableEnd();
          htmlWriter.FormEnd();
        }
        else
        {
          htmlWriter.Input("name=_; type=hidden");
          htmlWriter.FormEnd();
          htmlWriter.DivEnd();
        }

        // Synchronization runs only after the whole form is rendered, and only when an Action is
        // configured.
        if (form.Action != null)
        {
          _Synchronize(template, form, context);
        }
          
        return form;
      }

      /// <summary>
      /// Builds a Synchronize document. Its Query lists the key and attribute columns with their
      /// value expressions. Its Update lists the BaseTable with constraints and column flags. The
      /// document is then executed as a template against the current context.
      /// </summary>
      private void _Synchronize(Template template, SynchronizeFormProperties form, ITemplateContext context)
      {
        // StartTemplate supplies the writer that later goes to EndTemplate and ExecuteTemplate.
        XmlTextWriter xmlWriter = (XmlTextWriter)Dralenex.Xml.DynamicInterpreter.StartTemplate();

        xmlWriter.WriteStartElement("Synchronize");

        xmlWriter.WriteStartElement("Query");
        xmlWriter.WriteStartElement("Table");
        foreach (SynchronizeForm.Key.ColumnProperties column in form.Key.Columns)
        {
          xmlWriter.WriteStartElement("Column");
          xmlWriter.WriteAttributeString("Name", column.Name);
          if (column.Type != null) xmlWriter.WriteAttributeString("Type", column.Type);
          if (form.Action.Equals("Delete", StringComparison.OrdinalIgnoreCase)) xmlWriter.WriteAttributeString("Values", "{}"); // Default to SQL NULL to re-select the row to get timestamp for key errors.
          else xmlWriter.WriteAttributeString("Values", "{%\"" + column.Name + "\"}");
          xmlWriter.WriteEndElement();
        }
        // A fixed attribute Value is written as a quoted literal with single quotes doubled.
        // O'Brien becomes {'O''Brien'}. Without a Value, the column reads %"Name" from the
        // context.
        foreach (SynchronizeForm.Attributes.ColumnProperties column in form.Attributes.Columns)
        {
          xmlWriter.WriteStartElement("Column");
          xmlWriter.WriteAttributeString("Name", column.Name);
          if (column.Type != null) xmlWriter.WriteAttributeString("Type", column.Type);
          if (form.Action.Equals("Delete", StringComparison.OrdinalIgnoreCase)) xmlWriter.WriteAttributeString("Values", "{}");
          else if (column.Value == null) xmlWriter.WriteAttributeString("Values", "{%\"" + column.Name + "\"}");
          else xmlWriter.WriteAttributeString("Value", "{'" + column.Value.Replace("'", "''") + "'}");
          xmlWriter.WriteEndElement();
        }
        xmlWriter.WriteEndElement();
        xmlWriter.WriteEndElement();

        xmlWriter.WriteStartElement("Update");
        // DataSource and Schema are written only when set. Name and Action are always written.
        if (form.DataSource != null) xmlWriter.WriteAttributeString("DataSource", form.DataSource);
        xmlWriter.WriteStartElement("BaseTable");
        if (form.Schema != null) xmlWriter.WriteAttributeString("Schema", form.Schema);
        xmlWriter.WriteAttributeString("Name", form.Name);
        // Only Insert maps to Append. Update, Delete and any other Action map to Replace.
        xmlWriter.WriteAttributeString("Action", form.Action.Equals("Insert", StringComparison.OrdinalIgnoreCase) ? "Append" : "Replace");
        if (form.TimestampColumnName != null) xmlWriter.WriteAttributeString("TimestampColumnName", form.TimestampColumnName);

        // The constraint holds a Unique over all key columns, a NotNull for each key column, and
        // any constraint child template.
        xmlWriter.WriteStartElement("Constraint");

        xmlWriter.WriteStartElement("Unique");
        // The key's Message, when set, becomes the message of the Unique constraint.
        if (form.Key.Message != null) xmlWriter.WriteAttributeString("Message", form.Key.Message);
        foreach (SynchronizeForm.Key.ColumnProperties column in form.Key.Columns)
        {
          xmlWriter.WriteStartElement("Column");
          xmlWriter.WriteAttributeString("Name", column.Name);
          xmlWriter.WriteEndElement();
        }
        xmlWriter.WriteEndElement();

        foreach (SynchronizeForm.Key.ColumnProperties column in form.Key.Columns)
        {
          xmlWriter.WriteStartElement("NotNull");
          xmlWriter.WriteAttributeString("Name", column.Name);
          xmlWriter.WriteEndElement();
        }

        // The constraint child is serialized straight into the open Constraint element, so it must
        // run before that element is closed.
        ExecuteChild<Dralenex.Select.Update.BaseTable.ConstraintProperties>(template, context, new SerializeTemplateInterpreter(xmlWriter, false));

        xmlWriter.WriteEndElement();

        // Key columns are marked Key="Y" and are the only columns that get Filters.
        foreach (SynchronizeForm.Key.ColumnProperties column in form.Key.Columns)
        {
          xmlWriter.WriteStartElement("Column");
          xmlWriter.WriteAttributeString("Name", column.Name);
          if (column.Description != null) xmlWriter.WriteAttributeString("Description", column.Description);
          xmlWriter.WriteAttributeString("Key", "Y");
          // The filter escapes the posted "$"-prefixed key value. It falls back to the literal
          // '!*' when that value is null.
          if (!form.Action.Equals("Insert", StringComparison.OrdinalIgnoreCase)) xmlWriter.WriteAttributeString("Filters", "{Coalesce(String.EscapeFilter(%\"$" + column.Name + "\"), '!*')}"); // Do not apply filters on Insert.
          if (!form.Action.Equals("Insert", StringComparison.OrdinalIgnoreCase) && column.Updatable == false) xmlWriter.WriteAttributeString("Updatable", "N");
          xmlWriter.WriteEndElement();
        }
        // Attribute columns carry only a name, a description and an optional Updatable="N".
        foreach (SynchronizeForm.Attributes.ColumnProperties column in form.Attributes.Columns)
        {
          xmlWriter.WriteStartElement("Column");
          xmlWriter.WriteAttributeString("Name", column.Name);
          if (column.Description != null) xmlWriter.WriteAttributeString("Description", column.Description);
          // Important that updatable flag is not set for insert columns.
          if (!form.Action.Equals("Insert", StringComparison.OrdinalIgnoreCase) && column.Updatable == false) xmlWriter.WriteAttributeString("Updatable", "N");
          xmlWriter.WriteEndElement();
        }
        
        // These close BaseTable, Update and Synchronize, in that order.
        xmlWriter.WriteEndElement();
        xmlWriter.WriteEndElement();
        xmlWriter.WriteEndElement();

        Dralenex.Xml.DynamicInterpreter.EndTemplate(xmlWriter);
        // The template is named after the form's Description and given the resource path with an
        // .xml extension.
        Dralenex.Xml.DynamicInterpreter.ExecuteTemplate("Synchronize " + form.Description, xmlWriter, context, Path.ChangeExtension(context.ResourcePathAndName, ".xml"));

        // Redirect the context.

        if (form.RedirectUrl != null)
        {
          // The redirect is thrown as an exception, so it leaves Execute before form is returned.
          throw new Dralenex.System.HttpRedirectException(Root.AppendPath(form.RedirectUrl));
        }
      }
    }
  }
}
