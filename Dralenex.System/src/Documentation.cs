/*
 * Builds HTML documentation pages by reflecting over the application's template and
 * script-function types. ProcessRequest picks one of three pages from the resource path: a
 * template page (details or create), a function page (details or test), or an index that lists
 * every template and function. Configuration, HttpContext, ResourcePathAndName and QueryString are
 * all read by ProcessRequest, so the caller sets them first. On the function test page the query
 * string is copied into _Context, and this instance is passed to ScriptInterpreter.Evaluate as the
 * script context; the indexers then return those values. Every page is written into one
 * HttpHtmlWriter, which is returned to the caller.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Web;

namespace Dralenex.System
{
    /// <summary>
    /// Handles <see cref="HttpRequest"/>s to documentation resources.
    /// </summary>
    public class Documentation : IHttpResponse, IRequiresResourcePathAndName, IRequiresQueryString, IRequiresUser, IScriptContext
    {
        /// <summary>
        /// Supplies the types scanned by ProcessRequest through GetApplicationTypes; it must be set
        /// before a request is processed.
        /// </summary>
        private Configuration _Configuration;

        /// <summary>
        /// Gets or sets the configuration of the <see cref="Documentation"/> instance.
        /// </summary>
        public Configuration Configuration
        {
            get { return _Configuration; }
            set { _Configuration = value; }
        }

        /// <summary>
        /// Write-only context handed to the HttpHtmlWriter that ProcessRequest creates.
        /// </summary>
        HttpContext _HttpContext;

        /// <summary>
        /// Request path that selects the page; ProcessRequest calls StartsWith on it, so it must be
        /// set first.
        /// </summary>
        string _ResourcePathAndName;

        /// <summary>
        /// Returns <c>null</c>, as the version is not reported.
        /// </summary>
        /// <returns>Always <c>null</c>.</returns>
        public string GetVersion()
        {
            return null;
        }

        /// <summary>
        /// Sets the <see cref="HttpContext"/> for the http response.
        /// </summary>
        /// <param name="value">
        /// The current <see cref="HttpContext"/>
        /// </param>
        public HttpContext HttpContext
        {
            set { _HttpContext = value; }
        }

        /// <summary>
        /// Processes the request.
        /// </summary>
        /// <returns>
        /// A new instance of <see cref="HttpHtmlWriter"/> configured to handle the request.
        /// </returns>
        public HttpWriter ProcessRequest()
        {
            // A new writer is created on each call, so no page output carries over between
            // requests.
            HttpHtmlWriter writer = new HttpHtmlWriter(_HttpContext);

            writer.Description = "Documentation";

            if (_ResourcePathAndName.StartsWith("/documentation/template/"))
            {
                // Replace strips every occurrence, not only the prefix or suffix. For example,
                // "/documentation/template/Html/Table/create.html" becomes
                // "Html/Table/create.html", then "Html/Table", then the lookup name "Html.Table".
                string name = _ResourcePathAndName.
                    Replace("/documentation/template/", "").
                    Replace("/details.html", "").
                    Replace("/create.html", "").
                    Replace('/', '.');

                // Collects the names of documented fields in field order, so the sample XML lists
                // them in the same order as the rows.
                List<string> attributeNames = new List<string>();

                // Any path ending in "create.html" gives the editable create page; any other
                // template path gives the read-only details page.
                bool create = _ResourcePathAndName.EndsWith("create.html");
                // Set only when a child link is actually written; it later decides whether the
                // sample XML uses an end tag or a self-closing tag.
                bool hasChildren = false;
                bool hasParents = false;

                writer.AddLink("/dralenex-documentation.css", "stylesheet", "text/css");

                // Wraps the page in a GET form, so submitting sends the field inputs back to the
                // same page as query-string values, which then prefill the inputs and the sample
                // XML.
                if (create)
                {
                    writer.Write("<form method=\"get\">");
                }

                writer.Write("<table>");

                // Only a type whose GlobalName equals the derived name produces a page body. If
                // none matches, only the opening table (and form) is written; if several match,
                // each writes its own section.
                foreach (global::System.Type type in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
                {
                    TemplateAttribute classTemplateAttribute = (TemplateAttribute)global::System.Attribute.GetCustomAttribute(type, typeof(TemplateAttribute));

                    if (classTemplateAttribute.GlobalName == name)
                    {
                        writer.Write("<tr class=\"t\"><td>" + classTemplateAttribute.GlobalName);

                        TemplateDocumentationAttribute classTemplateDocumentationAttribute = (TemplateDocumentationAttribute)global::System.Attribute.GetCustomAttribute
                        (
                            type,
                            typeof(TemplateDocumentationAttribute)
                        );

                        writer.Write("<tr class=\"h\"><td>Description:");

                        writer.Write("<tr class=\"d\"><td class=\"d\">");

                        // A template without a documentation attribute shows "Unknown" instead of
                        // an empty description.
                        if (classTemplateDocumentationAttribute != null)
                        {
                            writer.Write(classTemplateDocumentationAttribute.Documentation);
                        }
                        else
                        {
                            writer.Write("Unknown");
                        }

                        writer.Write("<tr class=\"h\"><td>Children:");

                        // Each type listed by the children attribute is matched against every
                        // application template type, so naming a base class or interface here
                        // links every template that derives from or implements it.
                        TemplateChildrenAttribute classTemplateChildrenAttribute = (TemplateChildrenAttribute)global::System.Attribute.GetCustomAttribute(type, typeof(TemplateChildrenAttribute));

                        if (classTemplateChildrenAttribute != null)
                        {
                            foreach (global::System.Type childType in classTemplateChildrenAttribute.Types)
                            {
                                foreach (global::System.Type applicationType in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
                                {
                                    // A type counts as matching when it is the listed type, a
                                    // subclass of it, or implements it as an interface.
                                    if (applicationType == childType || applicationType.IsSubclassOf(childType) || global::System.Array.IndexOf(applicationType.GetInterfaces(), childType) != -1)
                                    {
                                        TemplateAttribute childTemplateAttribute = (TemplateAttribute)global::System.Attribute.GetCustomAttribute
                                        (
                                            applicationType,
                                            typeof(TemplateAttribute)
                                        );

                                        if (childTemplateAttribute != null)
                                        {
                                            hasChildren = true;

                                            // The link path turns the dotted global name into
                                            // folders, for example "Html.Row" becomes
                                            // "/documentation/template/Html/Row/details.html",
                                            // passed through Root.AppendPath. The link text is
                                            // LocalName when present, otherwise GlobalName.
                                            writer.Write
                                            (
                                                "<tr><td class=\"l\"><a href=\"" +
                                                Root.AppendPath("/documentation/template/" + childTemplateAttribute.GlobalName.Replace('.', '/') + "/details.html") +
                                                "\">" +
                                                (childTemplateAttribute.LocalName ?? childTemplateAttribute.GlobalName) +
                                                "</a><br>"
                                            );
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This message appears only when the children attribute is absent; if
                            // the attribute is present but no type matches, the section stays
                            // empty.
                            writer.Write("<tr><td class=\"d\">This template has no children.");
                        }

                        writer.Write("<tr class=\"h\"><td>Parents:");

                        // Parents are found the other way round: every template type's children
                        // attribute is scanned for an entry that the current type matches by the
                        // same three-way test. A parent listing several matching types is linked
                        // once for each match.
                        foreach (global::System.Type parentType in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
                        {
                            TemplateChildrenAttribute parentTemplateChildrenAttribute = (TemplateChildrenAttribute)
                            (
                                global::System.Attribute.GetCustomAttribute(parentType, typeof(TemplateChildrenAttribute))
                            );

                            if (parentTemplateChildrenAttribute != null)
                            {
                                foreach (global::System.Type childType in parentTemplateChildrenAttribute.Types)
                                {
                                    if (type == childType || type.IsSubclassOf(childType) || global::System.Array.IndexOf(type.GetInterfaces(), childType) != -1)
                                    {
                                        TemplateAttribute templateAttribute = (TemplateAttribute)global::System.Attribute.GetCustomAttribute
                                        (
                                            parentType,
                                            typeof(TemplateAttribute)
                                        );

                                        if (templateAttribute != null)
                                        {
                                            hasParents = true;

                                            writer.Write("<tr><td class=\"l\"><a href=\"" + Root.AppendPath("/documentation/template/" + templateAttribute.GlobalName.Replace('.', '/') + "/details.html") + "\">" + (templateAttribute.LocalName ?? templateAttribute.GlobalName) + "</a><br>");
                                        }
                                    }
                                }
                            }
                        }

                        if (!hasParents)
                        {
                            writer.Write("<tr><td class=\"d\">This template has no parents.");
                        }

                        // Closes the description table and starts a separate table for attributes
                        // and actions.
                        writer.Write("</table>");

						writer.Write("<table>");

                        writer.Write("<tr class=\"h\"><td>Attributes:");

                        // Only public fields marked as required or optional become template
                        // attributes; required ones get the extra CSS class "r".
                        foreach (FieldInfo field in type.GetFields())
                        {
                            RequiredTemplateAttributeAttribute requiredTemplateAttributeAttribute = (RequiredTemplateAttributeAttribute)global::System.Attribute.GetCustomAttribute(field, typeof(RequiredTemplateAttributeAttribute));
                            OptionalTemplateAttributeAttribute optionalTemplateAttributeAttribute = (OptionalTemplateAttributeAttribute)global::System.Attribute.GetCustomAttribute(field, typeof(OptionalTemplateAttributeAttribute));

                            if (requiredTemplateAttributeAttribute != null || optionalTemplateAttributeAttribute != null)
                            {
                                writer.Write("<tr>");

                                if (create)
                                {
                                    // The input is named after the field and prefilled with the
                                    // matching query-string value, attribute-encoded so quotes in
                                    // it cannot end the value attribute.
                                    writer.Write("<td class=\"a\"><input type=\"text\" style=\"width: 75px\" name=\"" + field.Name + "\" value=\"" + HttpUtility.HtmlAttributeEncode(_QueryString[field.Name]) + "\">");
                                }

                                writer.Write("<td class=\"" + (requiredTemplateAttributeAttribute != null ? "r " : "") + "a\">" + field.Name + "<td class=\"d\">");

                                attributeNames.Add(field.Name);

                                // Reuses the variable for the field's own documentation. Unlike
                                // the template description, a missing attribute leaves the cell
                                // empty instead of writing "Unknown".
                                classTemplateDocumentationAttribute = (TemplateDocumentationAttribute)global::System.Attribute.GetCustomAttribute
                                (
                                    field,
                                    typeof(TemplateDocumentationAttribute)
                                );

                                if (classTemplateDocumentationAttribute != null)
                                {
                                    writer.Write(classTemplateDocumentationAttribute.Documentation);
                                }
                            }
                        }

                        if (attributeNames.Count == 0)
                        {
                            writer.Write("<tr><td class=\"d\">This template has no attributes.");
                        }

                        // The sample XML goes into the value of the _Xml input. Its quotes are
                        // written as &quot; so they do not end that attribute. For example, with
                        // LocalName "row" and the query width=5&height=2, the value shows <row
                        // width="5" height="2"/>.
                        if (create)
                        {
                            writer.Write("<tr class=\"h\"><td colspan=\"3\">Xml:<tr><td class=\"a\" colspan=\"3\"><input type=\"text\" style=\"width: 300px\" name=\"_Xml\" value=\"");
                            writer.Write("<" + (classTemplateAttribute.LocalName ?? classTemplateAttribute.GlobalName));

                            foreach (string attributeName in attributeNames)
                            {
                                writer.Write(" " + attributeName + "=&quot;" + HttpUtility.HtmlAttributeEncode(_QueryString[attributeName]) + "&quot;");
                            }

                            // Templates that can have children get an open and close tag pair;
                            // others get a self-closing tag.
                            if (hasChildren)
                            {
                                writer.Write("></" + (classTemplateAttribute.LocalName ?? classTemplateAttribute.GlobalName) + ">");
                            }
                            else
                            {
                                writer.Write("/>");
                            }

                            writer.Write("\">");
                        }

                        writer.Write("<tr><td class=\"s\">");

                        // On the create page the submit button reloads the page with the entered
                        // values. On the details page the button goes to "create.html" relative to
                        // the current folder, for example from .../Html/Table/details.html to
                        // .../Html/Table/create.html.
                        if (create)
                        {
                            writer.Write("<tr><td><input type=\"submit\" value=\"Create\" style=\"width: 65px\">");
                        }
                        else
                        {
                            writer.Write("<tr><td><input type=\"button\" value=\"Create\" style=\"width: 65px\" onclick=\"window.location.href = 'create.html';\">");
                        }

						writer.Write("<tr><td class=\"s\">");

                        writer.Write("<tr><td class=\"l\"><a href=\"" + Root.AppendPath("/documentation.html") + "\">Back to Index</a><br>");

						writer.Write("</table>");

						if (create)
						{
							writer.Write("</form>");
						}
					}
				}
			}
			else if (_ResourcePathAndName.StartsWith("/documentation/function/"))
			{
				// The function name is derived the same way as template names:
				// "/documentation/function/Math/Add/test.html" becomes "Math.Add".
				string functionName =
					_ResourcePathAndName.
						Replace("/documentation/function/", "").
						Replace("/details.html", "").
						Replace("/test.html", "").
						Replace('/', '.');

				// Comma-separated parameter names, used to build the script call expression on the
				// test page.
				string argumentNames = "";
				bool test = _ResourcePathAndName.EndsWith("test.html");

				writer.AddLink("/dralenex-documentation.css", "stylesheet", "text/css");

				if (test)
				{
					writer.Write("<form method=\"get\">");
				}

				writer.Write("<table>");
				// The title is written before the search, so it appears even when no function
				// matches the name.
				writer.Write("<tr class=\"t\"><td colspan=\"3\">" + HttpUtility.HtmlEncode(functionName));

				// Functions are the public static methods of each scanned type, named by the
				// type's attribute Namespace plus "." plus the method name. Overloads sharing a
				// name each write their own section.
				foreach (global::System.Type type in Configuration.GetApplicationTypes(typeof(ScriptFunctionsAttribute)))
				{
					ScriptFunctionsAttribute scriptFunctionsAttribute = (ScriptFunctionsAttribute)global::System.Attribute.GetCustomAttribute(type, typeof(ScriptFunctionsAttribute));

					foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
					{
						if (scriptFunctionsAttribute.Namespace + "." + method.Name == functionName)
						{
							ScriptFunctionDocumentationAttribute scriptFunctionDocumentationAttribute = (ScriptFunctionDocumentationAttribute)global::System.Attribute.GetCustomAttribute(method, typeof(ScriptFunctionDocumentationAttribute));

							writer.Write("<tr class=\"h\"><td>Description:<tr class=\"d\"><td>");

							if (scriptFunctionDocumentationAttribute != null)
							{
								writer.Write(scriptFunctionDocumentationAttribute.Documentation);
							}
							else
							{
								writer.Write("Unknown");
							}

							writer.Write("</table>");

							writer.Write("<table>");
							writer.Write("<tr class=\"h\"><td colspan=\"3\">Parameters:");

							foreach (ParameterInfo parameter in method.GetParameters())
							{
								// Parameters of type Configuration are left out of the page and
								// out of the argument list.
								if (parameter.ParameterType != typeof(Configuration))
								{
									writer.Write("<tr>");

									if (test)
									{
										writer.Write("<td class=\"a\"><input type=\"text\" style=\"width: 75px\" name=\"" + parameter.Name + "\" value=\"" + HttpUtility.HtmlAttributeEncode(_QueryString[parameter.Name]) + "\">");
									}

									writer.Write("<td class=\"a\">" + parameter.Name + "<td class=\"d\">");

									// A comma is added only between names, giving for example
									// "a,b".
									if (argumentNames != "")
									{
										argumentNames += ",";
									}

									argumentNames += parameter.Name;

									scriptFunctionDocumentationAttribute = (ScriptFunctionDocumentationAttribute)global::System.Attribute.GetCustomAttribute(parameter, typeof(ScriptFunctionDocumentationAttribute));

									if (scriptFunctionDocumentationAttribute != null)
									{
										writer.Write(scriptFunctionDocumentationAttribute.Documentation);
									}
									else
									{
										writer.Write("Unknown");
									}
								}
							}

							writer.Write("<tr class=\"h\"><td colspan=\"3\">Return Value:");
							writer.Write("<tr class=\"d\"><td colspan=\"3\">");

							// The return value's documentation is read from the method's
							// ReturnParameter rather than from the method itself.
							scriptFunctionDocumentationAttribute = (ScriptFunctionDocumentationAttribute)global::System.Attribute.GetCustomAttribute(method.ReturnParameter, typeof(ScriptFunctionDocumentationAttribute));

							if (scriptFunctionDocumentationAttribute != null)
							{
								writer.Write(scriptFunctionDocumentationAttribute.Documentation);
							}
							else
							{
								writer.Write("Unknown");
							}

							if (test)
							{
								writer.Write("<tr><td class=\"a\" colspan=\"3\"><input type=\"text\" style=\"width: 150px\" name=\"_ReturnValue\" value=\"");

                                // Rebuilt on every test request from all query-string keys.
                                // NameValueCollection holds each key once and joins repeated
                                // values with commas, so Add sees each key only once.
                                _Context = new Dictionary<string, object>();

								for (int i = 0; i < _QueryString.Count; i++)
								{
									_Context.Add(_QueryString.Keys[i], _QueryString[i]);
								}

								try
								{
									// For "Math.Add" with parameters a and b, this evaluates
									// "{Math.Add(a,b)}", with this instance as the context whose
									// indexers return the query-string values. The result is
									// converted with AsString and encoded into the _ReturnValue
									// input. Any exception shows "Evaluation Error" instead.
									writer.Write(HttpUtility.HtmlAttributeEncode(ScriptInterpreter.Evaluate("{" + functionName + "(" + argumentNames + ")}", this).AsString()));
								}
								catch
								{
									writer.Write("Evaluation Error");
								}

								writer.Write("\">");
							}

                            writer.Write("<tr><td class=\"s\">");

                            if (test)
                            {
                                writer.Write("<tr><td><input type=\"submit\" value=\"Test\" style=\"width: 65px\">");
                            }
                            else
                            {
                                // Goes to "test.html" relative to the current folder, the function
                                // counterpart of the template create button.
                                writer.Write("<tr><td><input type=\"button\" value=\"Test\" style=\"width: 65px\" onclick=\"window.location.href = 'test.html';\">");
                            }
                        }
					}
				}

				// The footer and back link are written after the search, so every function page
				// gets them even when no method matched.
				writer.Write("<tr><td class=\"s\">");
				writer.Write("<tr><td class=\"l\"><a href=\"" + Root.AppendPath("/documentation.html") + "\">Back to Index</a><br>");
				writer.Write("</table>");

				if (test)
				{
					writer.Write("</form>");
				}
			}
			else
			{
                // Index page: a two-column outer table with templates on the left and functions on
                // the right.
                List<string> templateNames = new List<string>();

                writer.AddLink("/dralenex-documentation.css", "stylesheet", "text/css");

                writer.Write("<table>");

                writer.Write("<tr><td class=\"a\">");
                writer.Write("<table>");

                writer.Write("<tr class=\"t\"><td colspan=\"100\">Templates");

                foreach (global::System.Type type in Configuration.GetApplicationTypes(typeof(TemplateAttribute)))
                {
                    TemplateAttribute templateAttribute = (TemplateAttribute)global::System.Attribute.GetCustomAttribute(type, typeof(TemplateAttribute));

                    templateNames.Add(templateAttribute.GlobalName);
                }

                // Sorting puts names that share namespace parts next to each other, which the
                // indentation loop below depends on by comparing each name only with the one
                // before it.
                templateNames.Sort();

				for (int i = 0; i < templateNames.Count; i++)
				{
					string templateName = templateNames[i];
					string[] templateNamespaceParts = templateName.Split('.');
					// The first name is compared with an empty array, so it is always printed in
					// full without spacer cells.
					string[] previousTemplateNamespaceParts = (i != 0) ? templateNames[i - 1].Split('.') : new string[0];

					writer.Write("<tr>");

					int j = 0;

					// Each leading part shared with the previous name writes a spacer cell and
					// moves j past the next dot; the first differing part writes the link with the
					// rest of the name. For example, after "Html.Table", "Html.Row" gets one
					// spacer, j = 5, and link text "Row". A name identical to the previous one
					// gets only spacers and no link.
					for (int k = 0; k < global::System.Math.Max(templateNamespaceParts.Length, previousTemplateNamespaceParts.Length); k++)
					{
						if (k < templateNamespaceParts.Length && k < previousTemplateNamespaceParts.Length && templateNamespaceParts[k] == previousTemplateNamespaceParts[k])
						{
							writer.Write("<td class=\"s\">");
							// Math.Max keeps j from falling back to 0 when IndexOf finds no later
							// dot and returns -1.
							j = global::System.Math.Max(j, templateName.IndexOf('.', j) + 1);
						}
						else
						{
							writer.Write("<td class=\"l\" colspan=\"100\"><a href=\"" + Root.AppendPath("/documentation/template/" + templateName.Replace('.', '/') + "/details.html") + "\">" + templateName.Substring(j) + "</a>");
							break;
						}
					}
				}

                writer.Write("</table>");
				writer.Write("<td class=\"a\">");
				writer.Write("<table>");

				writer.Write("<tr class=\"t\"><td colspan=\"100\">Functions");

				// Functions are grouped under a header for their first name part and listed by
				// their second part.
				List<string> functionNames = new List<string>();

				foreach (global::System.Type type in Configuration.GetApplicationTypes(typeof(ScriptFunctionsAttribute)))
				{
					ScriptFunctionsAttribute scriptFunctionsAttribute = (ScriptFunctionsAttribute)global::System.Attribute.GetCustomAttribute(type, typeof(ScriptFunctionsAttribute));

					foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
					{
						functionNames.Add(scriptFunctionsAttribute.Namespace + "." + method.Name);
					}
				}

				functionNames.Sort();

				string previousNamespace = "";

				foreach (string functionName in functionNames)
				{
					string[] functionNamespaceParts = functionName.Split('.');

					// A header row is written only when the first part changes, which depends on
					// the list being sorted.
					if (functionNamespaceParts[0] != previousNamespace)
					{
						writer.Write("<tr class=\"h\"><td>" + functionNamespaceParts[0]);
					}

					previousNamespace = functionNamespaceParts[0];

					// "Math.Add" links to ".../documentation/function/Math/Add/details.html" with
					// text "Add". Only the second part of the name is shown.
					writer.Write("<tr><td class=\"l\"><a href=\"" + Root.AppendPath("/documentation/function/" + functionName.Replace('.', '/') + "/details.html") + "\">" + functionNamespaceParts[1] + "</a>");
				}

				writer.Write("</table>");

				writer.Write("</table>");
			}

			return writer;
		}

		User _User;

		/// <summary>
		/// Gets or sets the <see cref="User"/>.
		/// </summary>
		public User User
		{
			get { return _User; }
			set { _User = value; }
		}

		/// <summary>
		/// Sets the <see cref="HttpResponse"/> resource path and name.
		/// </summary>
		public string ResourcePathAndName
		{
			set { _ResourcePathAndName = value; }
		}

		/// <summary>
		/// Supplies the input prefills, the sample XML values and the script context values on the
		/// create and test pages.
		/// </summary>
		NameValueCollection _QueryString;

		/// <summary>
		/// Sets the <see cref="HttpResponse"/> query string.
		/// </summary>
		public NameValueCollection QueryString
		{
			set { _QueryString = value; }
		}

		/// <summary>
		/// Name-to-value map that is filled only by the test branch of ProcessRequest and read
		/// through the indexers.
		/// </summary>
		Dictionary<string, object> _Context;

		/// <summary>
        /// Gets a value with the specified name.
		/// </summary>
        public object this[string name]
		{
			get
			{
				// A name missing from the context yields null rather than throwing.
				if (_Context.ContainsKey(name))
				{
					return _Context[name];
				}

				return null;
			}
		}

		/// <summary>
		/// Gets a value with the specified <see cref="ReservedIdentifier"/>.
		/// </summary>
		public object this[ReservedIdentifier reservedIdentifier]
		{
			// Reserved identifiers are looked up by their Identifier string in the same context
			// map.
			get { return this[reservedIdentifier.Identifier]; }
		}
	}
}
