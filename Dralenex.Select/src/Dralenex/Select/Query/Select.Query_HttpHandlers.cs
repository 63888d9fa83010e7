/*
 * Lists the handlers in context.Configuration.HttpHandlers as rows of nine fixed columns. The
 * interpreter fixes the names and types and shows all nine when no child columns are given. It
 * builds a DataBufferBuilder and begins a load. Unless only the schema is wanted, each handler
 * becomes one row, in the order Keys returns the IDs. The template columns are filled only for
 * TemplateHttpHandler entries. EndLoadData then writes Results and ResultsIndex.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using Dralenex;
using Dralenex.System;
using Dralenex.Select.Query.HttpHandlers;
using Dralenex.Select.Util;


namespace Dralenex.Select.Query
{
    /// <summary>
    /// Lists the registered web handlers as rows. Note that the template name starts with
    /// "Dralenex.Query", unlike the other sources.
    /// </summary>
    [Template("Dralenex.Query/HttpHandlers")]
    [TemplateChildren(typeof(Dralenex.Select.Query.HttpHandlers.ColumnProperties))]
    public sealed class HttpHandlersProperties : QueryElementProperties
    {        
        public List<Dralenex.Select.Query.HttpHandlers.ColumnProperties> Columns;


        public sealed class Interpreter : TemplateInterpreter<HttpHandlersProperties>
        {
            public override HttpHandlersProperties Execute(Template template, HttpHandlersProperties httpHandlers, ITemplateContext context)
            {
                // Positions here match item indexes 0 to 8 below; Template is the one Boolean
                // column.
                List<string> columnNames = new List<string>(new string[] { "ID", "Description", "Access", "Url", "Template", "TemplatePath", "TemplateName", "TemplateFileName", "TemplateType" });
                List<DataType> columnTypes = new List<DataType>(new DataType[] { (DataType)"String", (DataType)"String", (DataType)"String", (DataType)"String", (DataType)"Boolean", (DataType)"String", (DataType)"String", (DataType)"String", (DataType)"String" });

                httpHandlers.Columns = new List<Dralenex.Select.Query.HttpHandlers.ColumnProperties>(ExecuteChildren<Dralenex.Select.Query.HttpHandlers.ColumnProperties>(template, context));

                if (httpHandlers.Columns.Count == 0)
                {
                    foreach (string name in columnNames)
                        httpHandlers.Columns.Add(new Dralenex.Select.Query.HttpHandlers.ColumnProperties { Name = name });
                }

                DataBufferBuilder dataBufferBuilder = new DataBufferBuilder(
                    columnNames,
                    columnTypes,
                    httpHandlers.Columns.ConvertAll(
                        delegate(Dralenex.Select.Query.HttpHandlers.ColumnProperties v)
                        {
                            return (ColumnProperties)v;
                        }
                        ),
                    httpHandlers.DefaultSelect,
                    httpHandlers.AutoSelect,
                    httpHandlers.AutoFilter,
                    httpHandlers.AutoSort,
                    httpHandlers.RowFilter,
                    httpHandlers.Group,
                    httpHandlers.TransposeColumns,
                    httpHandlers.UserAccessCriteriaType,
                    context);

                // The load begins before the SchemaOnly test, so EndLoadData always follows a
                // matching BeginLoadData.
                dataBufferBuilder.BeginLoadData(httpHandlers.SampleOnly, httpHandlers.SampleSize);

                if (!httpHandlers.SchemaOnly)
                {
                    foreach (string id in context.Configuration.HttpHandlers.Keys)
                    {
                        // One slot per column. Slots that are not assigned below stay null, such
                        // as indexes 5 to 8 for handlers that are not template handlers.
                        object[] item = new object[9];
                        HttpHandler httpHandler = context.Configuration.HttpHandlers[id];

                        item[0] = httpHandler.ID;
                        item[1] = httpHandler.Description;
                        // Access joins the attributes with commas and no spaces, so attributes a
                        // and b give "a,b".
                        item[2] = string.Join(",", httpHandler.AccessAttributes.ToArray());
                        item[3] = httpHandler.Url;
                        // True only for TemplateHttpHandler and its subclasses, which are the rows
                        // that get the template columns.
                        item[4] = httpHandler is TemplateHttpHandler;

                        if (httpHandler is TemplateHttpHandler)
                        {
                            TemplateHttpHandler templateHttpHandler = (TemplateHttpHandler)httpHandler;

                            // The handler ID is split as a path with forward slashes, so ID
                            // "admin/users/list" gives TemplatePath "admin/users" and TemplateName
                            // "list".
                            item[5] = Path.GetDirectoryName(httpHandler.ID).Replace('\\', '/');
                            item[6] = Path.GetFileName(httpHandler.ID);
                            item[7] = templateHttpHandler.FileName;

                            // TemplateType stays null when the handler's Template is null.
                            // Otherwise it is the GlobalName of the TemplateAttribute on the
                            // template's properties type.
                            if (templateHttpHandler.Template != null)
                            {
                                TemplateAttribute templateAttribute = (TemplateAttribute)Attribute.GetCustomAttribute(templateHttpHandler.Template.PropertiesType, typeof(TemplateAttribute));
                                item[8] = templateAttribute.GlobalName;
                            }
                        }

                        // A false return stops the loop, and the remaining handlers get no rows.
                        if (!dataBufferBuilder.LoadData(item))
                            break;
                    }
                }

                dataBufferBuilder.EndLoadData(out httpHandlers.Results, out httpHandlers.ResultsIndex);

                return httpHandlers;
            }
        }
    }
}
