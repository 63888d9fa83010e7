/*
 * Renders an HTML form whose fields are tied to an XML file on disk, and writes the submitted
 * values back into that file. Execute runs the template's children to build the document
 * description, controls, contexts, validators, elements and buttons, and writes the markup in one
 * of two layouts chosen by YuiVersion. Before the element children run, it seeds the template
 * context with attribute and text values read from the existing file. Save later loads the same
 * file, or starts a new one, and walks the same Document description recursively to create,
 * rename, fill or delete elements and attributes. Save reads the Document field that Execute
 * fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dralenex;
using Dralenex.System;
using Dralenex.Present.Util;
using Dralenex.Present.XmlForm;
using Dralenex.Present.XmlForm.Document.Element;

namespace Dralenex.Present
{
	[Template("Present/Form.Xml")]
	[TemplateChildren(
		typeof(Form.ElementProperties),
		typeof(Form.ButtonProperties),
		typeof(Form.ContextProperties),
		typeof(Form.ValidateProperties),
		typeof(XmlForm.DocumentProperties)
	)]
	[ProhibitedTemplateAttributes("NavigateUrl", "InitialValuesUrl")]
	public class XmlFormProperties : FormProperties
	{
		public sealed class Interpreter : TemplateInterpreter<XmlFormProperties>
		{
			/// <summary>
			/// Markup is written strictly in document order, so the open and close calls spread
			/// across this method must stay paired: the form and table (or div) opened here are
			/// closed near the end.
			/// </summary>
			public override XmlFormProperties Execute(Template template, XmlFormProperties form, ITemplateContext context)
			{
				// The form is exposed to child templates as "$Form" only while a scope is open,
				// which is why the same assignment is repeated in the later scopes.
				using (var contextScope = context.BeginScope())
				{
					contextScope["$Form"] = form;
	
					form.Document = ExecuteChild<XmlForm.DocumentProperties>(template, context);
	
					form.Controls = new List<Form.ControlProperties>(ExecuteChildren<Form.ControlProperties>(template, context, TemplateInterpreter.DataTemplateInterpreter));
					form.Contexts = new List<Form.ContextProperties>(ExecuteChildren<Form.ContextProperties>(template, context));
				}

				var writer = (HttpHtmlWriter) context["$HttpHtmlWriter"];
				var htmlWriter = (HtmlWriter) context["$HtmlWriter"];
				// The dialog lookup may yield null, and later branches check it; with no dialog
				// the form draws its own buttons.
				var dialog = (DialogProperties) context["$Dialog", true];

				if (writer.YuiVersion == 2)
				{
					writer.AddLink("/yui/build/container/assets/container.css", "stylesheet", "text/css");
					writer.AddLink("/dralenex-present-yui.css", "stylesheet", "text/css");

					writer.AddScript("/yui/build/container/container-min.js");
					writer.AddScript("/yui/build/selector/selector-min.js");
					writer.AddScript("/dralenex-present-form.js");

					writer.AddRelatedResource("/yui/build/container/assets/close12_1.gif");
					writer.AddRelatedResource("/yui/build/assets/skins/sam/sprite.png");
				}

				// A form holding either upload child is posted as multipart/form-data; otherwise a
				// null enctype is passed.
				bool containsUpload = template.ContainsChild(typeof(Form.UploadProperties)) || template.ContainsChild(typeof(Form.Upload2Properties));

				// A dialog title is prefixed to the form title: dialog "Edit" and form "Address"
				// give "Edit - Address", and a blank form title gives just "Edit".
				if (dialog != null && !string.IsNullOrWhiteSpace(dialog.Title))
				{
					if (!string.IsNullOrWhiteSpace(form.Title))
					{
						form.Title = dialog.Title + " - " + form.Title;
					}
					else
					{
						form.Title = dialog.Title;
					}
				}

				// The YUI 2 layout is a two-column table inside the form, whose cells are closed
				// one by one and whose table and form are closed at the end of Execute.
				if (htmlWriter.YuiVersion == 2)
				{
					form.Id = htmlWriter.GetNextId();

					htmlWriter.FormBeg("id=?; action=?; method=post; enctype=?; component=Dralenex.Present.Form", (HtmlAttributeValue) form.Id, Root.AppendPath(context.ResourcePathAndName), containsUpload ? "multipart/form-data" : null);
					htmlWriter.TableBeg("class=form; cols=2; border=0");

					htmlWriter.TableCellBeg("class=form-header; colspan=2");
					htmlWriter.DivBeg("class=form-header");
					htmlWriter.TableBeg("cols=1; width=100%");
					htmlWriter.TableCellBeg("td.$width=100%; td.$vertical-align=bottom");
					htmlWriter.Span(form.Title, "class=form-header");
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
					// Other layouts take the id from the configuration counter, e.g.
					// "present-form-7", and wrap the form in a div that is closed after FormEnd.
					form.Id = "present-form-" + context.Configuration.NextId;

					// Trim drops the trailing space when IFrame adds no class.
					htmlWriter.DivBeg("id=?; class=?", form.Id, ("present-form " + HttpRequestStatic.IFrame).Trim());
					htmlWriter.FormBeg("action=?; method=post; enctype=?", Root.AppendPath(context.ResourcePathAndName), containsUpload ? "multipart/form-data" : null);

					htmlWriter.DivBeg("class=?", ("present-form-header " + HttpRequestStatic.IFrame).Trim());
					htmlWriter.DivBeg("class=-title");
					htmlWriter.Span(form.Title, "class=-title");
					htmlWriter.DivEnd();
					htmlWriter.DivEnd();

					if (form.Help != null)
					{
						htmlWriter.DivBeg("class=?", ("present-form-help " + HttpRequestStatic.IFrame).Trim());
						// Help text is written as HTML, with each newline turned into a line
						// break.
						htmlWriter.SpanHtml(form.Help.Replace("\n", "<br>"), "?", ("present-form-help " + HttpRequestStatic.IFrame).Trim());
						htmlWriter.DivEnd();
					}
				}

				var validates = ExecuteChildren<Form.ValidateProperties>(template, context);

				// Valid starts true and is cleared by the first failed validator, whose message
				// alone is shown; later failures are not reported.
				form.Valid = true;

				foreach (var validator in validates)
				{
					if (validator.Failed)
					{
						htmlWriter.DivBeg("class=present-form-errors");
						htmlWriter.Span(validator.Message);
						htmlWriter.DivEnd();

						form.Valid = false;

						break;
					}
				}

				using (var contextScope = context.BeginScope())
				{
					contextScope["$Form"] = form;

					// The XML file is opened again here to seed field values; if it does not
					// exist, no values are seeded but the elements still render.
					string localPathAndName = Path.Combine(form.Document.Path, form.Document.FileName);
					var xmlDocument = new XmlDocument();
					// With no resolver, loading fetches no external DTDs or entities.
					xmlDocument.XmlResolver = null;

					if (File.Exists(localPathAndName))
					{
						xmlDocument.Load(localPathAndName);
						// Seeding starts at the root element with the document's own attribute,
						// value and element maps.
						_InitializeContext(context, contextScope, xmlDocument.DocumentElement, form.Document.Attributes.ConvertAll<XmlForm.NamedNodeProperties>(v => v), form.Document.Value, form.Document.Elements);
					}

					// Element children run inside this scope, so they can read the values seeded
					// from the file.
					ExecuteChildren<Form.ElementProperties>(template, context);
				}

				var buttons = new List<Form.ButtonProperties>(ExecuteChildren<Form.ButtonProperties>(template, context, TemplateInterpreter.DataTemplateInterpreter));

				// Without a dialog the form writes its own buttons; with one, the dialog writes
				// them and adds its context markup.
				if (dialog == null)
				{
					form.Buttons(buttons, context, htmlWriter);
				}
				else
				{
					dialog.Buttons(buttons, context, htmlWriter, form);
					dialog.Context(context, htmlWriter);
				}

				using (var currentScope = context.BeginScope())
				{
					currentScope["$Form"] = form;

					if (htmlWriter.YuiVersion == 2)
					{
						htmlWriter.TableCellBeg("colspan=2");

						foreach (var contextProperties in form.Contexts)
						{
							// Each context becomes a hidden field named by its Identifier, so its
							// value is posted back with the form.
							htmlWriter.Input("type=hidden; name=?; value=?", contextProperties.Identifier, HtmlAttributeValue.Create(contextProperties.Value));
						}

						htmlWriter.Input("type=hidden; name=RedirectUrl; value=?", HtmlAttributeValue.Create(form.RedirectUrl));

						htmlWriter.TableCellEnd();
					}
					else
					{
						foreach (var contextProperties in form.Contexts)
						{
							htmlWriter.Input("type=hidden; name=?; value=?", contextProperties.Identifier, HtmlAttributeValue.Create(contextProperties.Value));
						}

						htmlWriter.Input("type=hidden; name=RedirectUrl; value=?", HtmlAttributeValue.Create(form.RedirectUrl));
					}
				}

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
						htmlWriter.DivBeg("class=?", ("present-form-disclaimer " + HttpRequestStatic.IFrame).Trim());
						htmlWriter.SpanHtml(form.Disclaimer, "class=?", ("present-form-disclaimer " + HttpRequestStatic.IFrame).Trim());
						htmlWriter.DivEnd();
					}
				}

				if (htmlWriter.YuiVersion == 2)
				{
					htmlWriter.TableEnd();
					htmlWriter.FormEnd();
				}
				else
				{
					// The non-YUI-2 layout adds a hidden field named "_" before closing the form
					// and its wrapper div.
					htmlWriter.Input("name=_; type=hidden");

					htmlWriter.FormEnd();
					htmlWriter.DivEnd();
				}

				if (form.ShowErrors)
				{
					// The plug call targets the same present-form-errors divs written for a failed
					// validator.
					htmlWriter.Script("Y.Dralenex.plug('div.present-form-errors', 'PresentFormErrors');");
				}

				return form;
			}
			/// <summary>
			/// Walks the XML element tree alongside the element description. For each attribute map
			/// with a non-blank Identifier, it copies the attribute into the scope when the element
			/// has it. The text value is copied the same way. A name already defined in the context
			/// is never overwritten, so values present before seeding win over the file. A null
			/// element ends the walk for that branch, so a missing child skips its whole subtree.
			/// </summary>
			private void _InitializeContext(ITemplateContext context, TemplateContextScope scope, XmlElement xmlElement, List<XmlForm.NamedNodeProperties> attributes, XmlForm.NodeProperties value, List<XmlForm.Document.ElementProperties> childElements)
			{
				if (xmlElement == null)
				{
					return;
				}

				foreach (var attributeMap in attributes)
				{
					if (!string.IsNullOrWhiteSpace(attributeMap.Identifier) && xmlElement.HasAttribute(attributeMap.Name) && !context.IsValueDefined(attributeMap.Identifier))
					{
						scope[attributeMap.Identifier] = xmlElement.GetAttribute(attributeMap.Name);
					}
				}
				if (value != null && !string.IsNullOrWhiteSpace(value.Identifier) && !context.IsValueDefined(value.Identifier))
				{
					scope[value.Identifier] = xmlElement.InnerText;
				}
				foreach (var childElement in childElements)
				{
					// Each described child is located under the current element and recursed into
					// with its own maps.
					_InitializeContext(context, scope, childElement.FindChildXmlElement(xmlElement, context), childElement.Attributes.ConvertAll<NamedNodeProperties>(v => v), childElement.Value, childElement.Elements);
				}
			}
		}
		/// <summary>
		/// Optional target posted back as the hidden RedirectUrl field.
		/// </summary>
		[OptionalTemplateAttribute]
		public string RedirectUrl;

		/// <summary>
		/// Describes the backing file (path, name, namespace) and the tree of elements and
		/// attributes mapped to context values.
		/// </summary>
		public XmlForm.DocumentProperties Document;

		public List<Form.ControlProperties> Controls;
		/// <summary>
		/// Rendered as hidden inputs after the buttons.
		/// </summary>
		public List<Form.ContextProperties> Contexts;

		/// <summary>
		/// A missing file starts as a new document holding only an XML declaration; otherwise the
		/// file is loaded, updated in place and overwritten. The root has no id, keys or placement,
		/// and its element is null in a new document, so it is created and appended.
		/// </summary>
		public void Save(ITemplateContext context)
		{
			string localPathAndName = Path.Combine(Document.Path, Document.FileName);
			var xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;

			if (!File.Exists(localPathAndName))
			{
				xmlDocument.AppendChild(xmlDocument.CreateXmlDeclaration("1.0", null, null));
			}
			else
			{
				xmlDocument.Load(localPathAndName);
			}

			_UpdateElement(context, Document, xmlDocument, xmlDocument.DocumentElement, Document.Name, null, null, null, null, Document.Attributes.ConvertAll<NamedNodeProperties>(v => v), Document.Value, Document.Elements);

			xmlDocument.Save(localPathAndName);
		}

		/// <summary>
		/// Brings one element in line with its description, then recurses into child descriptions.
		/// parentXmlNode is the XmlDocument for the root and an element below it.
		/// </summary>
		private static void _UpdateElement(ITemplateContext context, XmlForm.DocumentProperties document, XmlNode parentXmlNode, XmlElement xmlElement, string name, string id, string before, string after, List<XmlForm.Document.Element.KeyProperties> keys, List<XmlForm.NamedNodeProperties> attributes, XmlForm.NodeProperties value, List<XmlForm.Document.ElementProperties> childElements)
		{
			XmlDocument ownerDocument;

			// XmlDocument.OwnerDocument is null, so the document itself must be used as the owner
			// when it is the parent.
			if (parentXmlNode is XmlDocument)
			{
				ownerDocument = (XmlDocument)parentXmlNode;
			}
			else
			{
				ownerDocument = parentXmlNode.OwnerDocument;
			}

			// A missing element is created in the default namespace when one is set, given its id
			// and key attributes, then placed.
			if (xmlElement == null)
			{
				if (!string.IsNullOrWhiteSpace(document.DefaultNamespaceUri))
				{
					xmlElement = ownerDocument.CreateElement(name, document.DefaultNamespaceUri);
				}
				else
				{
					xmlElement = ownerDocument.CreateElement(name);
				}

				if (!string.IsNullOrWhiteSpace(id))
				{
					xmlElement.SetAttribute("id", id);
				}

				if (keys != null)
				{
					foreach (var key in keys)
					{
						if (!string.IsNullOrWhiteSpace(key.NamespaceUri))
						{
							xmlElement.SetAttribute(key.Name, key.NamespaceUri, key.GetValue(context));
						}
						else
						{
							xmlElement.SetAttribute(key.Name, key.GetValue(context));
						}
					}
				}
				
				// before and after are XPath expressions evaluated relative to the parent. before
				// uses the first match and wins over after, which uses the last match; with no
				// match the element is appended. For example, after="item" with three item
				// children inserts after the third.
				var beforeNode = (XmlNode) null;
				var afterNode = (XmlNode) null;

				if (!string.IsNullOrWhiteSpace(before))
				{
					// XPath has no default namespace, so namespaced names in the expression must
					// use DefaultNamespacePrefix, bound here to DefaultNamespaceUri.
					if (!string.IsNullOrWhiteSpace(document.DefaultNamespaceUri))
					{
						var xmlNamespaceManager = new XmlNamespaceManager(parentXmlNode.OwnerDocument.NameTable);
						xmlNamespaceManager.AddNamespace(document.DefaultNamespacePrefix, document.DefaultNamespaceUri);
						var beforeNodeList = parentXmlNode.SelectNodes(before, xmlNamespaceManager);
						if (beforeNodeList.Count > 0)
						{
							beforeNode = beforeNodeList[0];
						}
					}
					else
					{
						var beforeNodeList = parentXmlNode.SelectNodes(before);
						if (beforeNodeList.Count > 0)
						{
							beforeNode = beforeNodeList[0];
						}
					}
				}
				if (!string.IsNullOrWhiteSpace(after))
				{
					if (!string.IsNullOrWhiteSpace(document.DefaultNamespaceUri))
					{
						var xmlNamespaceManager = new XmlNamespaceManager(parentXmlNode.OwnerDocument.NameTable);
						xmlNamespaceManager.AddNamespace(document.DefaultNamespacePrefix, document.DefaultNamespaceUri);
						var afterNodeList = parentXmlNode.SelectNodes(after, xmlNamespaceManager);
						if (afterNodeList.Count > 0)
						{
							afterNode = afterNodeList[afterNodeList.Count-1];
						}
					}
					else
					{
						var afterNodeList = parentXmlNode.SelectNodes(after);
						if (afterNodeList.Count > 0)
						{
							afterNode = afterNodeList[afterNodeList.Count-1];
						}
					}
				}

				if (beforeNode != null)
				{
					parentXmlNode.InsertBefore(xmlElement, beforeNode);
				}
				else if (afterNode != null)
				{
					parentXmlNode.InsertAfter(xmlElement, afterNode);
				}
				else
				{
					parentXmlNode.AppendChild(xmlElement);
				}
			}
			else if (xmlElement.Name != name)
			{
				XmlElement oldXmlElement = xmlElement;

				if (!string.IsNullOrWhiteSpace(document.DefaultNamespaceUri))
				{
					xmlElement = oldXmlElement.OwnerDocument.CreateElement(name, document.DefaultNamespaceUri);
				}
				else
				{
					xmlElement = oldXmlElement.OwnerDocument.CreateElement(name);
				}

				foreach (XmlAttribute oldXmlAttribute in oldXmlElement.Attributes)
				{
					if (!string.IsNullOrWhiteSpace(oldXmlAttribute.NamespaceURI))
					{
						xmlElement.SetAttribute(oldXmlAttribute.Name, oldXmlAttribute.NamespaceURI, oldXmlAttribute.Value);
					}
					else
					{
						xmlElement.SetAttribute(oldXmlAttribute.Name, oldXmlAttribute.Value);
					}
				}

				xmlElement.InnerXml = oldXmlElement.InnerXml;

				parentXmlNode.ReplaceChild(xmlElement, oldXmlElement);
			}

			// Create only adds an empty attribute when it is absent and never overwrites.
			// Otherwise a non-blank value, or any value when Required, is written unless Delete is
			// set. Every other case removes the attribute, so a blank optional value clears it.
			foreach (var attribute in attributes)
			{
				var strValue = attribute.GetValue(context);

				if (attribute.Create)
				{
					if (!string.IsNullOrWhiteSpace(attribute.NamespaceUri))
					{
						if (!xmlElement.HasAttribute(attribute.Name, attribute.NamespaceUri))
						{
							xmlElement.SetAttribute(attribute.Name, attribute.NamespaceUri, "");
						}
					}
					else
					{
						if (!xmlElement.HasAttribute(attribute.Name))
						{
							xmlElement.SetAttribute(attribute.Name, "");
						}
					}
				}
				else
				{
					if (!string.IsNullOrWhiteSpace(strValue) || attribute.Required)
					{
						if (!attribute.Delete)
						{
							if (!string.IsNullOrWhiteSpace(attribute.NamespaceUri))
							{
								xmlElement.SetAttribute(attribute.Name, attribute.NamespaceUri, strValue);
							}
							else
							{
								xmlElement.SetAttribute(attribute.Name, strValue);
							}

							continue;
						}
					}

					if (!string.IsNullOrWhiteSpace(attribute.NamespaceUri))
					{
						xmlElement.RemoveAttribute(attribute.Name, attribute.NamespaceUri);
					}
					else
					{
						xmlElement.RemoveAttribute(attribute.Name);
					}
				}
			}

			if (value != null)
			{
				// Setting InnerText replaces all existing child nodes of the element.
				xmlElement.InnerText = value.GetValue(context);
			}

			foreach (var childElementElement in childElements)
			{
				// Delete removes the matching child if one is found; otherwise the child is
				// updated, or created when not found.
				if (childElementElement.Delete)
				{
					var childXmlElement = childElementElement.FindChildXmlElement(xmlElement, context);

					if (childXmlElement != null)
					{
						xmlElement.RemoveChild(childXmlElement);
					}
				}
				else
				{
					_UpdateElement(context, document, xmlElement, childElementElement.FindChildXmlElement(xmlElement, context), childElementElement.Name, childElementElement.Id, childElementElement.Before, childElementElement.After, childElementElement.Keys, childElementElement.Attributes.ConvertAll<NamedNodeProperties>(v => v), childElementElement.Value, childElementElement.Elements);
				}
			}
		}
	}
}
