/*
 * Renders a report's criteria parameters for one location on a chart page. Parameters whose own or
 * default location matches are collected. If the frame names a search URL, its handler is looked
 * up and, when there is a user, checked for authorization. Footer placement or unavailable search
 * yields one HTML-encoded text line. Otherwise the search page is executed and embedded as a
 * toolbar.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Web;
using Dralenex;
using DralenexSystem = Dralenex.System;
using Dralenex.Compose.RS.Report;

namespace Dralenex.Compose.RS
{
    public sealed partial class TableWriter
    {
        public static partial class Chart
        {
            #region Public methods

            /// <summary>
            /// Writes nothing when the report has no criteria or no parameter belongs to the
            /// requested location.
            /// </summary>
            public static void WriteCriteria(DralenexSystem.HttpHtmlWriter http, ReportProperties report, DralenexSystem.ITemplateContext context, string location)
            {
                CriteriaProperties criteria = report.Criteria;
                if (criteria == null)
                    return;

                List<Report.Criteria.ParameterProperties> displayParameters = new List<Report.Criteria.ParameterProperties>();
                foreach (Report.Criteria.ParameterProperties parameter in criteria.Parameters)
                {
                    // A parameter without its own Location uses the criteria's DefaultLocation,
                    // and the string comparison is case-sensitive.
                    if ((parameter.Location ?? criteria.DefaultLocation) == location)
                        displayParameters.Add(parameter);
                }

                if (displayParameters.Count == 0)
                    return;

                bool searchEnabled = criteria.SearchEnabled && http.Frame["SearchUrl"] != null;
                if (searchEnabled)
                {
                    // Search needs a handler registered for the URL's resource path. With a user
                    // present, that user must also be authorized; with no user, the handler's
                    // existence is enough.
                    DralenexSystem.HttpHandler searchHttpHandler = context.Configuration.HttpHandlers[new DralenexSystem.Url((string)http.Frame["SearchUrl"]).ResourcePathAndName];
                    searchEnabled = searchHttpHandler != null;
                    if (searchEnabled && context.User != null)
                        searchEnabled = context.Configuration.AccessControl.IsAuthorized(context.Configuration, searchHttpHandler, context.User);
                }

                if (location == "Footer" || !searchEnabled)
                {
                    StringBuilder value = new StringBuilder();
                    foreach (Report.Criteria.ParameterProperties parameter in displayParameters)
                    {
                        // A fixed parameter Value wins over the query string, and empty values are
                        // skipped. Region = West with an empty Status gives "Criteria: Region =
                        // West"; if nothing has a value, the result is "Criteria: None".
                        string parameterValue = parameter.Value ?? context.HttpContext.Request.QueryString[parameter.Name];
                        if (!string.IsNullOrEmpty(parameterValue))
                        {
                            if (value.Length > 0)
                                value.Append("; ");
                            value.Append((parameter.Label ?? parameter.Name) + " = " + parameterValue);
                        }
                    }
                    if (value.Length == 0)
                        value.Append("None");

                    http.Write("<div class=\"compose-chart-criteria\">" + DralenexSystem.HttpUtility.HtmlEncode((criteria.Label ?? "Criteria") + ": " + value.ToString()) + "</div>");
                }
                else
                {
                    // Lists the location's parameters that currently have a query-string value,
                    // comma-separated (e.g. "Region,Status"), or "0" when none do.
                    StringBuilder value = new StringBuilder();
                    foreach (Report.Criteria.ParameterProperties parameter in displayParameters)
                    {
                        if (!string.IsNullOrEmpty(context.HttpContext.Request.QueryString[parameter.Name]))
                        {
                            if (value.Length > 0)
                                value.Append(",");
                            value.Append(parameter.Name);
                        }
                    }
                    if (value.Length == 0)
                        value.Append("0");

                    // The search URL carries the current request's query, and Input and _Extension
                    // overwrite any same-named entries.
                    DralenexSystem.Url url = new DralenexSystem.Url((string)http.Frame["SearchUrl"], DralenexSystem.HttpUtility.ParseQueryString(context.HttpContext.Request.Url.Query));
                    url.QueryString["Input"] = value.ToString();
                    url.QueryString["_Extension"] = ".chart";

                    // NextId keeps each toolbar container's element id distinct.
                    string id = "compose-chart-toolbar-" + context.Configuration.NextId;
                    http.Write("<div class=\"compose-chart-criteria toolbar\">" + "<div id=\"" + http.NodeIndex.Add(id, "dock") + "\" class=\"dock dock-fill\">");
                    http.Write(new DralenexSystem.IFrame().ExecuteUrl(context.Configuration, url.ToString(false, true, true), "toolbar", context.HttpContext, context.User));
                    http.Write("</div></div>");
                }
            }
        }
        #endregion
    }
}
