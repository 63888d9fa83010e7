/*
 * Renders one page of a multi-page form as HTML and, on the active page, applies the page's
 * Delete, Update or Insert action to the form's XML data. Execute reads the writer and form from
 * the context, evaluates the Key and Attributes children and takes the next page number from the
 * form. It then writes the index entry, the header, check errors and hidden context inputs, and
 * executes the element children inside a scope whose $IDPrefix extends the outer prefix. Update
 * pages load the stored node's attributes into that scope before the elements run. After the
 * elements run, posted values are written back and the document is saved beside the form file.
 */
using Dralenex.Present.Form;
using Dralenex.Present.Util;
using Dralenex.System;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;

namespace Dralenex.Present.MultiPageForm
{
	public partial class PageProperties
	{
		public sealed class Interpreter : TemplateInterpreter<PageProperties>
		{
			/// <summary>
			/// Returns null for every check, so this interpreter never reports a check exception.
			/// </summary>
			public override Exception CheckException(CheckProperties checkProperties)
			{
				return null;
			}

			public override PageProperties Execute(Template template, PageProperties page, ITemplateContext context)
			{
				// The writer and form must already be in the script context under these keys; the
				// casts throw if the stored values have another type.
				HtmlWriter writer = (HtmlWriter)((IScriptContext) context)["$HtmlWriter"];
				MultiPageFormProperties form = (MultiPageFormProperties)((IScriptContext) context)["$Form"];

				// Key and Attributes are evaluated first because the XPath predicates and
				// attribute write-back below are built from them; later code treats null as
				// absent.
				page.Key = ExecuteChild<Page.KeyProperties>(template, context);
				page.Attributes = ExecuteChild<Page.AttributesProperties>(template, context);

				// One number per executed page, so numbering follows execution order and drives
				// the index entry, the default title, the Previous button and the active-page
				// test.
				int pageNum = form.NextPageNum();

				// The match ignores case; if several pages share the identifier, the last one
				// executed sets JumpPageNum.
				if (form.JumpPageID != null
					&& form.JumpPageID.Equals((string)page.Identifier, StringComparison.OrdinalIgnoreCase))
				{
					form.JumpPageNum = pageNum;
				}

				// Without a Title the text falls back to "Page " plus the number, for example
				// "Page 3".
				writer.DivBeg("class=-index-page; data-page-num=?",
					pageNum);
				writer.Span("•",
					"class=-caret");
				writer.Span(
					page.Title ?? ("Page " + pageNum));
				writer.DivEnd();

				writer.DivBeg("class=-page");

				writer.DivBeg("class=?",
					("present-form-header" + HttpRequestStatic.IFrame ?? "").Trim());

				writer.DivBeg("class=-title");
				writer.DivBeg("class=-index-show");
				writer.Image("src=~/images/arrow_down.gif");
				writer.DivEnd();
				writer.Span(
					page.Title ?? ("Page " + pageNum),
					"class=-title");
				writer.DivEnd();

				writer.DivEnd();

				CheckProperties check;
				// Checks run only on the active page; a failed check sets form.HasErrors, and
				// nothing here clears it again.
				if (form.ActivePage == pageNum)
				{
					if (template.CheckTemplateCount > 0)
					{
						foreach (Template checkTemplate in template.CheckTemplates)
						{
							check = (CheckProperties)checkTemplate.Interpreter.Execute(checkTemplate, context);

							if (check != null && check.Failed)
							{
								form.HasErrors = true;

								writer.DivBeg("class=-error");
								writer.Span(check.Message);
								writer.DivEnd();
							}
						}
					}
				}

				// AutoIDPrefix defaults to true, so the Identifier replaces any IDPrefix given in
				// the template unless the flag is turned off.
				if (page.AutoIDPrefix)
				{
					page.IDPrefix = page.Identifier;
				}

				// Scope entries are read back through the context, as the hidden-input names below
				// show, so they must be set before the children that use them are executed.
				using (TemplateContextScope scope = context.BeginScope())
				{
					IEnumerable<ContextProperties> contexts;

					if ((string)page.IDPrefix != null)
					{
						// Example: with outer prefix "Order." and page prefix "Line", a reset
						// gives "Line." and otherwise "Order.Line.".
						if (page.IDPrefixReset == true)
						{
							scope["$IDPrefix"] = (string)page.IDPrefix + ".";
						}
						else
						{
							scope["$IDPrefix"] = ((IScriptContext) context)["$IDPrefix"] + (string)page.IDPrefix + ".";
						}
					}

					// Each context child becomes a hidden input named prefix plus identifier, such
					// as "Order.Line.Mode".
					contexts = ExecuteChildren<ContextProperties>(template, context);
					foreach (ContextProperties context0 in contexts)
					{
						writer.Input("type=hidden; name=?; value=?",
							((IScriptContext) context)["$IDPrefix"] + (string)context0.Identifier,
							HtmlAttributeValue.Create(context0.Value));
					}

					// The lookup path is "/" + form id + "/" + page id, such as "/Order/Line",
					// narrowed by the key predicate when there is a key.
					if (page.Action != null && page.Action.Equals("Update", StringComparison.OrdinalIgnoreCase))
					{
						string xpath = "/" + (string)form.Identifier + "/" + (string)(page.Identifier);

						bool predicate = false;

						if (page.Key != null)
						{
							string keyPredicate = page.Key.XPathPredicate();
							xpath += "[" + keyPredicate + "]";

							// The previous predicate is posted back under prefix + form id +
							// "._Predicate". Stored attributes are loaded only when that value is
							// absent or differs from the current key, so a repost with the same
							// key keeps the posted control values.
							string predicateName = ((IScriptContext) context)["$IDPrefix"] + (string)form.Identifier + "._Predicate";
							if (((IScriptContext) context)[predicateName] != null)
							{
								if (!((Script)((IScriptContext) context)[predicateName]).Quote().Equals(keyPredicate))
								{
									predicate = true;
								}
							}
							else
							{
								predicate = true;
							}

							writer.Input("type=hidden; name=?; value=?",
								((IScriptContext) context)["$IDPrefix"] + (string)form.Identifier + "._Predicate",
								HtmlAttributeValue.Create(keyPredicate));
						}

						// Without a key the path matches every element with the page's name, so
						// two stored elements are enough to throw.
						XmlNodeList nodes = form.XmlData.SelectNodes(xpath, form.XmlDataNamespace);
						// More than one match means the key is not unique; zero matches leave
						// nothing to load.
						if (nodes.Count > 1)
						{
							throw new UserException("UniqueKey", "Update key returned more than one node.");
						}

						// Each attribute of the single match goes into the scope under its own
						// name; for example qty="3" gives scope["qty"] = "3" for a control named
						// qty.
						if (predicate && nodes.Count > 0)
						{
							foreach (XmlAttribute attribute in nodes[0].Attributes)
							{
								scope[attribute.Name] = attribute.Value;
							}
						}
					}

					// Elements run after the loaded values are in scope; their list is reused
					// below when the page has no Attributes child.
					IEnumerable<ElementProperties> elements = ExecuteChildren<ElementProperties>(template, context);
					if (page.Action != null)
					{
						// Writes happen only when this page is active and _ActivePage is present
						// in the context; other pages only render.
						if (form.ActivePage == pageNum && ((IScriptContext) context)["_ActivePage"] != null)
						{
							// Delete removes every matching node without a uniqueness check; with
							// no key, that is every element with the page's name.
							if (page.Action.Equals("Delete", StringComparison.OrdinalIgnoreCase))
							{
								string xpath = "/" + (string)form.Identifier + "/" + (string)(page.Identifier);
								if (page.Key != null)
								{
									xpath += "[" + page.Key.XPathPredicate() + "]";
								}

								XmlNodeList nodes = form.XmlData.SelectNodes(xpath, form.XmlDataNamespace);
								foreach (XmlNode node in nodes)
								{
									node.ParentNode.RemoveChild(node);
								}
							}
							else if (page.Action.Equals("Update", StringComparison.OrdinalIgnoreCase))
							{
								string xpath = "/" + (string)form.Identifier + "/" + (string)(page.Identifier);

								bool predicate = false;

								if (page.Key != null)
								{
									string keyPredicate = page.Key.XPathPredicate();
									xpath += "[" + keyPredicate + "]";
								}

								XmlNode node = form.XmlData.SelectSingleNode(xpath, form.XmlDataNamespace);
								if (node == null)
								{
									throw new UserException("UniqueKey", "Update key returned no node.");
								}

								// Only Updatable key and page attributes are written. A missing
								// attribute is created first so the indexer does not return null.
								// A null template value is replaced by the context variable of the
								// same name.
								if (page.Key != null)
								{
									foreach (Page.AttributeProperties keyAttribute in page.Key.Attributes)
									{
										if (keyAttribute.Updatable == true)
										{
											if (node.Attributes[keyAttribute.Name] == null)
											{
												node.Attributes.Append(form.XmlData.CreateAttribute(keyAttribute.Name));
											}
											else if (predicate)
											{
												scope[keyAttribute.Name] = node.Attributes[keyAttribute.Name].Value;
											}

											node.Attributes[keyAttribute.Name].Value = keyAttribute.Value ?? ((IScriptContext) context)[keyAttribute.Name].ToString();
										}
									}
								}

								if (page.Attributes != null)
								{
									foreach (Page.AttributeProperties attribute in page.Attributes.Attributes)
									{
										if (attribute.Updatable == true)
										{
											if (node.Attributes[attribute.Name] == null)
											{
												node.Attributes.Append(form.XmlData.CreateAttribute(attribute.Name));
											}
											else if (predicate)
											{
												scope[attribute.Name] = node.Attributes[attribute.Name].Value;
											}

											node.Attributes[attribute.Name].Value = attribute.Value ?? ((IScriptContext) context)[attribute.Name].ToString();
										}
									}
								}
								else
								{
									// Without an Attributes child, each control's identifier names
									// an attribute; it is assigned only when the context holds a
									// value, so an unposted control leaves the stored value in
									// place.
									foreach (ElementProperties element in elements)
									{
										if (element is ControlProperties)
										{
											ControlProperties control = (ControlProperties)element;

											if (node.Attributes[(string)control.Identifier] == null)
											{
												node.Attributes.Append(form.XmlData.CreateAttribute((string)control.Identifier));
											}
											else if (predicate)
											{
												scope[(string)control.Identifier] = node.Attributes[(string)control.Identifier].Value;
											}

											if (((IScriptContext) context)[(string)control.Identifier] != null)
											{
												node.Attributes[(string)control.Identifier].Value = ((IScriptContext) context)[(string)control.Identifier].ToString();
											}
										}
									}
								}
							}
							else if (page.Action.Equals("Insert", StringComparison.OrdinalIgnoreCase))
							{
								// Every path segment except the last is a parent element. Example:
								// identifier "Group/ss:Item" in form "Cfg" looks up "/Cfg/Group"
								// and appends a Group element to the document root if it is
								// missing.
								string[] keys = page.Identifier.Value.Split('/');

								XmlNode cur = form.XmlData.DocumentElement;

								for (int i = 0; i < keys.Length - 1; ++i)
								{
									string curPath = "/" + (string)form.Identifier;

									for (int j = 0; j <= i; ++j)
									{
										curPath += "/" + keys[j];
									}

									XmlNode node = form.XmlData.SelectSingleNode(curPath, form.XmlDataNamespace);
									if (node == null)
									{
										node = form.XmlData.CreateElement(keys[i]);
										cur.AppendChild(node);
									}

									cur = node;
								}

								// Only the form's DefaultNamespacePrefix maps to the root
								// element's namespace; any other prefix, or none, creates the
								// element with a null namespace URI.
								string[] parts = keys[keys.Length - 1].Split(':');

								string name, uri;
								if (parts.Length == 2)
								{
									string prefix = parts[0];
									name = parts[1];

									if (prefix.Equals(form.DefaultNamespacePrefix))
									{
										uri = form.XmlData.DocumentElement.NamespaceURI;
									}
									else
									{
										uri = null;
									}
								}
								else
								{
									name = parts[0];
									uri = null;
								}

								XmlElement newElement = form.XmlData.CreateElement(name, uri);

								// Unlike Update, Insert writes every listed attribute, whether it
								// is Updatable or not.
								if (page.Attributes != null)
								{
									foreach (Page.AttributeProperties attribute in page.Attributes.Attributes)
									{
										if (newElement.Attributes[attribute.Name] == null)
										{
											newElement.Attributes.Append(form.XmlData.CreateAttribute(attribute.Name));
										}

										newElement.Attributes[attribute.Name].Value = attribute.Value ?? ((IScriptContext) context)[attribute.Name].ToString();
									}
								}
								else
								{
									foreach (ElementProperties element in elements)
									{
										if (element is ControlProperties)
										{
											ControlProperties control = (ControlProperties)element;

											if (newElement.Attributes[(string)control.Identifier] == null)
											{
												newElement.Attributes.Append(form.XmlData.CreateAttribute((string)control.Identifier));
											}

											if (((IScriptContext) context)[(string)control.Identifier] != null)
											{
												newElement.Attributes[(string)control.Identifier].Value = ((IScriptContext) context)[(string)control.Identifier].ToString();
											}
										}
									}
								}

								cur.AppendChild(newElement);
							}

							// After any action the whole document is saved as the form file name
							// plus ".tmp" in form.Path; this code does not write the main file.
							form.XmlData.Save(Path.Combine(form.Path, form.FileName) + ".tmp");
						}
					}

					writer.DivBeg("class=-buttons");

					// Previous is disabled on page 1; each button's "?" placeholder takes an id
					// from writer.GetNextId.
					writer.Button(
						"Previous",
						"button.id=?; button.class=present-button; button.type=submit; button.data-identifier=_Previous; button.$min-width=6em" + (pageNum == 1 ? "; button.disabled=disabled" : ""),
						"present-button-" + writer.GetNextId());

					writer.DivBeg("div.$float=right");

					// Template buttons follow Next inside the right-floated div.
					if (page.ShowNext == true)
					{
						writer.Button(
							"Next",
							"button.id=?; button.class=present-button; button.type=submit; button.data-identifier=_Next; img.src=~/images/bullet_go.png; button.$min-width=6em",
							"present-button-" + writer.GetNextId());
					}

					ExecuteChildren<ButtonProperties>(template, context);

					writer.DivEnd();

					writer.DivEnd();
				}

				writer.DivEnd();

				// A one-item Pages list is how a parent Pages interpreter collects this page.
				page.Pages = new List<PageProperties>();
				page.Pages.Add(page);

				return page;
			}
		}
	}
}
