using System;
using System.Collections.Generic;
using Dralenex.System;


namespace Dralenex.Present.Util
{
    /// <summary>
    /// Writes HTML to the response one tag at a time. While a table is open, tag helpers wrap their
    /// output in table cells and start or close rows by the table's column count. Event and inline
    /// scripts are held back until Scripts() writes them out.
    /// </summary>
    public class HtmlWriter
    {


        //==============================================================
        /// <summary>
        /// Used for generating attribute list descriptions and verifying
        /// they are passed in the proper order.
        /// </summary>
        public sealed class AttributesAttribute : Attribute
        {
            /// <summary>
            /// Only kept by the constructor. No member shown here reads these names.
            /// </summary>
            private string[] _AttributeNames;
            public AttributesAttribute(params string[] attributeNames)
            {
                _AttributeNames = attributeNames;
            }
        }


        //==============================================================
        private sealed class HtmlTable
        {
            public int ColumnCount;
            public int CurrentRowColumnCount;
            /// <summary>
            /// Stack of states with one entry per open element inside the table. The top entry
            /// tells the next tag helper whether to open a cell (Begin) or close the cell it opened
            /// (End). None marks a cell or element that the helper must not close itself.
            /// </summary>
            public Stack<AutoCellState> AutoCell;

            public HtmlTable(int columnCount)
            {
                ColumnCount = columnCount;
                AutoCell = new Stack<AutoCellState>();
                // Begin sits at the bottom of the stack, so a tag written straight into the table
                // gets a cell of its own.
                AutoCell.Push(AutoCellState.Begin);
            }

            public enum AutoCellState
            {
                None = 0,
                Begin = 1,
                End = 2,
            }
        }



        private HttpHtmlWriter _Http;
        private List<HtmlEvent> _Events;
        private List<string> _Scripts;
        private Stack<HtmlTable> _Tables;
        /// <summary>
        /// Counter for generated ids. It is never reset, so ids are unique only within one writer,
        /// and the first id is "id_1".
        /// </summary>
        private int _NextId;


        public HtmlWriter(HttpHtmlWriter http)
        {
            _Http = http;
            _Events = new List<HtmlEvent>();
            _Scripts = new List<string>();
            _Tables = new Stack<HtmlTable>();
        }


        //==============================================================
        /// <summary>
        /// Adds an event handler.
        /// </summary>
        public void AddEvent(params HtmlEventAction[] actions)
        {
            // A list of actions with no target binds to the window's load event.
            AddEvent((HtmlEventActions)actions);
        }


        //==============================================================
        /// <summary>
        /// Adds an event handler.
        /// </summary>
        public void AddEvent(HtmlEventActions actions)
        {
            AddEvent(HtmlEventTarget.Window, HtmlEventType.Load, actions);
        }


        //==============================================================
        /// <summary>
        /// Adds an event handler.
        /// </summary>
        public void AddEvent(HtmlEventTarget target, HtmlEventType type, params HtmlEventAction[] actions)
        {
            AddEvent(target, type, (HtmlEventActions)actions);
        }


        //==============================================================
        /// <summary>
        /// Adds an event handler.
        /// </summary>
        public void AddEvent(HtmlEventTarget target, HtmlEventType type, HtmlEventActions actions)
        {
            AddEvent(new HtmlEvent(target, type, actions));
        }


        //==============================================================
        /// <summary>
        /// Adds an event handler.
        /// </summary>
        public void AddEvent(HtmlEvent @event)
        {
            _Events.Add(@event);
        }


        //==============================================================
        /// <summary>
        /// Anchor (a).
        /// </summary>
        /// <param name="innerText">
        /// HTML values are converted to HTML and HTML symbols are encoded.
        /// </param>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("name", "href", "tabindex", "target")]
        public void Anchor(HtmlInnerText innerText, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            // Not used. AnchorBeg parses the same list again.
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AnchorBeg(attributeList, attributeParameters);

            // Inner text is always HTML-encoded here. Use AnchorBeg with Write to put markup
            // inside the anchor.
            Write(HttpUtility.HtmlEncode(innerText.Value));

            AnchorEnd();
        }


        //==============================================================
        /// <summary>
        /// Anchor begin(a).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("name", "href", "tabindex", "target")]
        public void AnchorBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("a", false, attributes, new string[] { "name", "href", "tabindex", "target" });
        }


        //==============================================================
        /// <summary>
        /// Anchor end(/a).
        /// </summary>
        public void AnchorEnd()
        {
            CloseTag("a", false);

            AutoTableCellEnd();
        }


        //==============================================================
        private bool AutoTableCellBeg(HtmlAttributes attributes)
        {
            if (_Tables.Count > 0)
            {
                if (_Tables.Peek().AutoCell.Peek() == HtmlTable.AutoCellState.Begin)
                {
                    TableCellBeg(attributes, true);
                    return true;
                }
                else
                {
                    // Nested element: push a marker only, so that its matching end pops this
                    // marker and does not close the outer cell.
                    _Tables.Peek().AutoCell.Push(HtmlTable.AutoCellState.None);
                    return false;
                }
            }

            return false;
        }


        //==============================================================
        private void AutoTableCellEnd()
        {
            if (_Tables.Count > 0)
            {
                if (_Tables.Peek().AutoCell.Peek() == HtmlTable.AutoCellState.End)
                {
                    TableCellEnd();
                }
                else
                {
                    _Tables.Peek().AutoCell.Pop();
                }
            }
        }


        //==============================================================
        /// <summary>
        /// Break (br).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("count")]
        public void Break(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            int count;
            // With no count attribute, one <br> is written. A count of zero or less writes none.
            HtmlAttribute countAttribute = attributes["br", "count"];
            if (countAttribute == null)
            {
                count = 1;
            }
            else
            {
                count = (int)countAttribute;
            }

            for (int index = 1; index <= count; index++)
            {
                OpenTag("br", false);
            }

            AutoTableCellEnd();
        }


        //==============================================================
        /// <summary>
        /// Button (button).
        /// </summary>
        /// <param name="innerText">
        /// HTML values are converted to HTML and HTML symbols are encoded.
        /// </param>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("autofocus", "disabled", "img.src", "name", "submit", "type", "value")]
        public void Button(HtmlInnerText innerText, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("button", true, attributes, new string[] { "autofocus", "disabled", "name", "type", "value" });

            // The img takes only its src. Other attributes written under the "img" prefix are
            // ignored.
            if (attributes.Contains("img", "src"))
            {
                OpenTag("img", false, attributes, new string[] { "src" });
            }
            Write(HttpUtility.HtmlEncode(innerText.Value));

            CloseTag("button", false);

            AutoTableCellEnd();
        }


        //==============================================================
        /// <summary>
        /// Close tag.
        /// </summary>
        /// <param name="name">
        /// The name of the HTML element.
        /// </param>
        /// <param name="newLine">
        /// Whether to start a new line.
        /// </param>
        public void CloseTag(string name, bool newLine)
        {
            // The name is written as given, with no encoding.
            Write("</" + name + ">");
        }


        //==============================================================
        /// <summary>
        /// Begin division (div).
        /// </summary>
        public void DivBeg()
        {
            DivBeg("");
        }


        //==============================================================
        /// <summary>
        /// Begin division (div).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("tabindex")]
        public void DivBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("div", true, attributes, new string[] { "tabindex" });
            Indent();
        }


        //==============================================================
        /// <summary>
        /// End division (/div).
        /// </summary>
        public void DivEnd()
        {
            Unindent();
            CloseTag("div", true);

            AutoTableCellEnd();
        }


        //==============================================================
        public void Events()
        {
            if (_Events.Count > 0)
            {
                foreach (HtmlEvent e in _Events)
                {
                    Script(e.Script);
                }
            }

            _Events.Clear();
        }


        //==============================================================
        /// <summary>
        /// Begin form (form).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [HtmlWriter.Attributes("action", "accept", "accept-charset", "autocomplete", "enctype", "method")]
        public void FormBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            // A form does not take part in automatic table cells, so calling it inside a table
            // does not open a cell.
            OpenTag("form", true, attributes, new string[] { "action", "accept", "accept-charset", "autocomplete", "enctype", "method" });
        }


        //==============================================================
        /// <summary>
        /// End form (/form).
        /// </summary>
        public void FormEnd()
        {
            CloseTag("form", true);
        }


        //==============================================================
        public string GetNextId()
        {
            return GetNextId("id");
        }


        //==============================================================
        public string GetNextId(string prefix)
        {
            _NextId++;
            // A null prefix is treated as empty. For example, GetNextId("btn") returns "btn_3"
            // after two earlier calls.
            return (prefix ?? "") + "_" + _NextId;
        }


        //==============================================================
        public HttpHtmlWriter Http
        {
            get { return _Http; }
        }


        //==============================================================
        /// <summary>
        /// IFrame.
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("allowtransparency", "frameborder", "name", "src")]
        public void IFrame(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("iframe", false, attributes, new string[] { "allowtransparency", "frameborder", "name", "src" });
            CloseTag("iframe", false);

            AutoTableCellEnd();
        }


        //==============================================================
        /// <summary>
        /// Image (img).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("alt", "height", "name", "width", "src")]
        public void Image(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            // Always writes an alt attribute, even an empty one, when the caller gives none.
            if (!attributes.Contains("img", "alt"))
            {
                attributes.Add(new HtmlAttribute("alt", (HtmlAttributeValue)null));
            }

            AutoTableCellBeg(attributes);

            OpenTag("img", true, attributes, new string[] { "alt", "height", "name", "width", "src" });

            AutoTableCellEnd();
        }


        //==============================================================
        public void Indent()
        {
        }


        //==============================================================
        /// <summary>
        /// Input (input).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("accept", "accesskey", "alt", "autocomplete", "autofocus", "checked", "disabled", "maxlength", "name", "readonly", "size", "src", "tabindex", "type", "value", "placeholder")]
        public void Input(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("input", true, attributes, new string[] { "accept", "accesskey", "alt", "autocomplete", "autofocus", "checked", "disabled", "maxlength", "name", "readonly", "size", "src", "tabindex", "type", "value", "placeholder" });

            AutoTableCellEnd();
        }


        //==============================================================
        /// <summary>
        /// Label (label).
        /// </summary>
        /// <param name="innerText">
        /// HTML values are converted to HTML and HTML symbols are encoded.
        /// </param>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("for")]
        public void Label(HtmlInnerText innerText, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {


            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("label", false, attributes, new string[] { "for" });
            Write(HttpUtility.HtmlEncode(innerText.Value));
            CloseTag("label", false);

            AutoTableCellEnd();
        }


        //==============================================================
        [Attributes("for")]
        public void LabelHtml(string innerHtml, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("label", false, attributes, new string[] { "for" });
            // innerHtml is written as it stands, with no encoding. The caller is responsible for
            // it being valid markup.
            Write(innerHtml);
            CloseTag("label", false);

            AutoTableCellEnd();
        }


        //==============================================================
        /// <summary>
        /// List item (li).
        /// </summary>
        [Attributes()]
        public void ListItem(HtmlInnerText innerText)
        {
            ListItem(innerText, "");
        }


        //==============================================================
        /// <summary>
        /// List item (li).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes()]
        public void ListItem(HtmlInnerText innerText, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            ListItemBeg(attributeList, attributeParameters);

            Write(HttpUtility.HtmlEncode(innerText.Value));

            ListItemEnd();
        }


        //==============================================================
        /// <summary>
        /// List item (li).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes()]
        public void ListItemBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            // Only id, class, title, data, event and style attributes are written, because no
            // extra attribute names are given.
            OpenTag("li", false, attributes);
        }


        //==============================================================
        /// <summary>
        /// List item end (/li).
        /// </summary>
        public void ListItemEnd()
        {
            CloseTag("li", false);

            AutoTableCellEnd();
        }


        //==============================================================
        public void ListItemHtml(string innerHtml)
        {
            ListItemHtml(innerHtml, "");
        }


        //==============================================================
        [Attributes()]
        public void ListItemHtml(string innerHtml, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            ListItemBeg(attributeList, attributeParameters);

            Write(innerHtml);

            ListItemEnd();
        }


        //==============================================================
        /// <summary>
        /// Open tag.
        /// </summary>
        /// <param name="name">
        /// The name of the HTML element.
        /// </param>
        /// <param name="newLine">
        /// Whether to start a new line.
        /// </param>
        public void OpenTag(string name, bool newLine)
        {
            Write("<" + name + ">");
        }


        //==============================================================
        public void OpenTag(string name, bool newLine, HtmlAttributes attributes, params string[] attributeNames)
        {
            Write("<" + name);

            HtmlAttribute idAttribute = attributes.Find(name, "id");
            HtmlAttribute componentAttribute = attributes.Find(name, "component");
            HtmlAttribute commentAttribute = attributes.Find(name, "#comment");

            // An explicit id wins. A component without an id gets a generated one, so the script
            // below can find its element.
            string id = null;
            if (idAttribute != null && idAttribute.Value != null && idAttribute.Value.Value != null)
            {
                id = idAttribute.Value.Value;
            }
            else if (componentAttribute != null && componentAttribute.Value != null && componentAttribute.Value.Value != null)
            {
                id = GetNextId();
            }

            // Common attributes.
            if (id != null)
            {
                Write(" id=\"" + HttpUtility.HtmlAttributeEncode(id) + "\"");
            }

            List<string> names = new List<string>();
            names.AddRange(new string[] { "class", "title" });
            names.AddRange(attributeNames);

            foreach (string attributeName in names)
            {
                HtmlAttribute attribute = attributes.Find(name, attributeName);
                if (attribute != null && attribute.Value != null && attribute.Value.Value != null)
                {
                    Write(" " + attribute.AttributeName);
                    // Values are attribute-encoded, with units appended, for example width 50 with
                    // units "%" gives width="50%".
                    Write("=\"" + HttpUtility.HtmlAttributeEncode(attribute.Value.Value + (string)attribute.Units) + "\"");

                    if (attribute.AttributeName.Equals("src", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each src value is recorded as a resource related to the response.
                        _Http.AddRelatedResource(attribute.Value.Value);
                    }
                }
            }

            List<HtmlAttribute> dataAttributes = attributes.FindData(name);
            if (dataAttributes.Count > 0)
            {
                foreach (HtmlAttribute attribute in dataAttributes)
                {
                    if (attribute.Value != null && attribute.Value.Value != null)
                    {
                        Write(" " + attribute.AttributeName);
                        Write("=\"" + HttpUtility.HtmlAttributeEncode(attribute.Value.Value) + "\"");
                    }
                }
            }

            List<HtmlAttribute> eventAttributes = attributes.FindEvents(name);
            if (eventAttributes.Count > 0)
            {
                foreach (HtmlAttribute attribute in eventAttributes)
                {
                    if (attribute.Value != null && attribute.Value.Value != null)
                    {
                        Write(" " + attribute.AttributeName);
                        Write("=\"" + HttpUtility.HtmlAttributeEncode(attribute.Value.Value) + "\"");
                    }
                }
            }

            // Style (must be last attribute).
            List<HtmlAttribute> styleAttributes = attributes.FindStyles(name);
            if (styleAttributes.Count > 0)
            {
                Write(" style=\"");

                int count = 0;
                foreach (HtmlAttribute attribute in styleAttributes)
                {
                    if (attribute.Value != null && attribute.Value.Value != null)
                    {
                        if (count > 0)
                        {
                            Write("; ");
                        }
                        // Style values are written without encoding. The items are joined with ";
                        // ", for example "width: 10px; color: red".
                        Write(attribute.StyleName + ": " + attribute.Value.Value + (string)attribute.Units);
                        count++;
                    }
                }
                Write("\"");
            }

            Write(">");

            // Comment.
            if (commentAttribute != null && commentAttribute.Value != null && commentAttribute.Value.Value != null)
            {
                // The comment text is written as it stands, so a value containing "-->" ends the
                // comment early.
                Write("<!--" + commentAttribute.Value.Value + "-->");
            }

            // Component.
            if (componentAttribute != null && componentAttribute.Value != null && componentAttribute.Value.Value != null)
            {
                // Registers a client-side component built from the element's id. The component
                // value is written as a script name, so it has to be a constructor that exists on
                // the page.
                Write("<script>Dralenex.Present.Components.push(new " + componentAttribute.Value.Value + "('" + id + "'));</script>");
            }
        }


        //==============================================================
        /// <summary>
        /// Option (option).
        /// </summary>
        /// <param name="label">
        /// HTML values are converted to HTML and HTML symbols are encoded.
        /// </param>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("disabled", "label", "selected", "value", "tabindex")]
        public void Option(HtmlInnerText label, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            OpenTag("option", true, attributes, new string[] { "disabled", "label", "selected", "value", "tabindex" });
            // The option is left open. No closing tag is written.
            Write(HttpUtility.HtmlEncode(label.Value));
        }


        //==============================================================
        /// <summary>
        /// Begin select (select).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("accesskey", "disabled", "multiple", "name", "size", "tabindex")]
        public void SelectBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            OpenTag("select", true, attributes, new string[] { "accesskey", "disabled", "multiple", "name", "size", "tabindex" });
            Indent();
        }


        //==============================================================
        /// <summary>
        /// End select (/select).
        /// </summary>
        public void SelectEnd()
        {
            Unindent();
            CloseTag("select", true);
        }


        //==============================================================
        public void Script(string script)
        {
            Script(script, "");
        }


        //==============================================================
        [Attributes("defer", "type")]
        public void Script(string script, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            // Checks for "text", but the default that is added is "type".
            if (!attributes.Contains("script", "text"))
            {
                attributes.Add(new HtmlAttribute("type", (HtmlAttributeValue)"text/javascript"));
            }

            // Deferred scripts and scripts that are not JavaScript are written in place. Plain
            // JavaScript is queued and written together in Scripts().
            if ((bool)attributes["script", "defer"] || (string)attributes["script", "type"] != "text/javascript")
            {
                OpenTag("script", true, attributes, new string[] { "defer", "type" });
                Write(script);
                CloseTag("script", !String.IsNullOrEmpty(script));
            }
            else
            {
                _Scripts.Add(script);
            }
        }


        //==============================================================
        public void Scripts()
        {
            Events();

            if (_Scripts.Count > 0)
            {
                OpenTag("script", true, new HtmlAttributes("type=text/javascript", new HtmlAttributeValue[0]), "type");
                foreach (string script in _Scripts)
                {
                    Write(script);
                }
                CloseTag("script", true);

                _Scripts.Clear();
            }
        }


        //==============================================================
        /// <summary>
        /// Spacer (span).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("colspan", "height", "rowspan", "width")]
        public void Spacer(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            if (attributes.Contains("span", "width"))
            {
                // Writes an empty span padded by the width. With no width, nothing is written,
                // although the automatic cell is still opened and closed.
                Write("<span style=\"padding-left: " + (string)attributes["span", "width"].Value + (string)attributes["span", "width"].Units + "\"></span>");
            }

            AutoTableCellEnd();
        }


        //==============================================================
        /// <summary>
        /// Span (span).
        /// </summary>
        /// <param name="innerText">
        /// HTML values are converted to HTML and HTML symbols are encoded.
        /// </param>
        [Attributes()]
        public void Span(HtmlInnerText innerText)
        {
            Span(innerText, "");
        }


        //==============================================================
        /// <summary>
        /// Span (span).
        /// </summary>
        /// <param name="innerText">
        /// HTML values are converted to HTML and HTML symbols are encoded.
        /// </param>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes()]
        public void Span(HtmlInnerText innerText, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            SpanBeg(attributeList, attributeParameters);

            Write(HttpUtility.HtmlEncode(innerText.Value));

            SpanEnd();
        }


        //==============================================================
        /// <summary>
        /// Span begin (span).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes()]
        public void SpanBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("span", false, attributes);
        }


        //==============================================================
        /// <summary>
        /// Span end (/span).
        /// </summary>
        public void SpanEnd()
        {
            CloseTag("span", false);

            AutoTableCellEnd();
        }


        //==============================================================
        public void SpanHtml(string innerHtml)
        {
            SpanHtml(innerHtml, "");
        }


        //==============================================================
        [Attributes()]
        public void SpanHtml(string innerHtml, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            SpanBeg(attributeList, attributeParameters);

            Write(innerHtml);

            SpanEnd();
        }


        //==============================================================
        /// <summary>
        /// Table begin (table).
        /// </summary>
        public void TableBeg()
        {
            TableBeg("");
        }


        //==============================================================
        /// <summary>
        /// Table begin (table).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("border", "cellpadding", "cellspacing", "cols", "frame", "rules", "width")]
        public void TableBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);
            // A missing cols value presumably casts to 0, in which case every cell closes its row
            // at once.
            HtmlTable table = new HtmlTable((int)attributes["table", "cols"]);

            OpenTag("table", true, attributes, new string[] { "border", "cellpadding", "cellspacing", "frame", "rules", "width" });

            // Pushed after the tag is written, so the table tag itself does not become a cell of
            // an outer table.
            _Tables.Push(table);
        }


        //==============================================================
        public void TableCellBeg()
        {
            TableCellBeg("");
        }


        //==============================================================
        /// <summary>
        /// Table cell begin (td).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("align", "colspan", "rowspan", "valign")]
        public void TableCellBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            TableCellBeg(new HtmlAttributes(attributeList, attributeParameters), false);
        }


        //==============================================================
        private void TableCellBeg(HtmlAttributes attributes, bool autoCellEnd)
        {
            HtmlTable table = _Tables.Peek();

            // The first cell of a row also writes the opening <tr>, using the cell's own
            // attributes.
            if (table.CurrentRowColumnCount == 0)
            {
                OpenTag("tr", true, attributes);
                Indent();
            }

            OpenTag("td", true, attributes, new string[] { "align", "colspan", "rowspan", "valign" });
            Indent();

            // A colspan of zero, including a missing one, counts as 1, so colspan=2 moves the row
            // two columns ahead.
            int span = (int)attributes["td", "colspan"];
            if (span == 0)
            {
                span = 1;
            }

            table.CurrentRowColumnCount += span;

            // autoCellEnd is true only when AutoTableCellBeg opened the cell, so the element's own
            // end call closes it.
            table.AutoCell.Push(autoCellEnd ? HtmlTable.AutoCellState.End : HtmlTable.AutoCellState.None);
        }


        //==============================================================
        /// <summary>
        /// Table cell end (/td).
        /// </summary>
        public void TableCellEnd()
        {
            HtmlTable table = _Tables.Peek();

            Unindent();

            if (table.CurrentRowColumnCount >= table.ColumnCount)
            {
                table.CurrentRowColumnCount = 0;
                Unindent();
            }

            // Pops the state pushed by TableCellBeg. Every TableCellBeg needs a matching
            // TableCellEnd.
            table.AutoCell.Pop();
        }


        //==============================================================
        /// <summary>
        /// Table end (/table).
        /// </summary>
        public void TableEnd()
        {
            HtmlTable table = _Tables.Pop();

            // Balances the indent of a row that is only part filled when the table ends.
            if (table.CurrentRowColumnCount != 0)
            {
                Unindent();
            }

            if (table.CurrentRowColumnCount == table.ColumnCount)
            {
                Unindent();
            }

            CloseTag("table", true);
        }


        //==============================================================
        /// <summary>
        /// Text area (textarea).
        /// </summary>
        /// <param name="value">
        /// HTML values are converted to HTML and HTML symbols are encoded.
        /// </param>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes("accesskey", "cols", "disabled", "name", "readonly", "rows", "tabindex")]
        public void TextArea(HtmlInnerText value, string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("textarea", true, attributes, new string[] { "accesskey", "cols", "disabled", "name", "readonly", "rows", "tabindex" });
            // The value is HTML-encoded, so markup shows as literal text in the box.
            Write(HttpUtility.HtmlEncode(value.Value));
            CloseTag("textarea", false);

            AutoTableCellEnd();
        }


        //==============================================================
        public void Unindent()
        {
        }


        //==============================================================
        /// <summary>
        /// Unordered list begin (ul).
        /// </summary>
        /// <param name="attributeList">
        /// Combinations of any attributes needed by the tag.
        /// </param>
        /// <param name="attributeParameters">
        /// Parameters for substituting into the attribute list.
        /// </param>
        [Attributes()]
        public void UnorderedListBeg(string attributeList, params HtmlAttributeValue[] attributeParameters)
        {
            HtmlAttributes attributes = new HtmlAttributes(attributeList, attributeParameters);

            AutoTableCellBeg(attributes);

            OpenTag("ul", true, attributes);
            Indent();
        }


        //==============================================================
        /// <summary>
        /// Unordered list end (/ul).
        /// </summary>
        public void UnorderedListEnd()
        {
            Unindent();
            CloseTag("ul", true);

            AutoTableCellEnd();
        }


        //==============================================================
        public void Write(string s)
        {
            _Http.Write(s);
        }


        //==============================================================
        public int YuiVersion
        {
            get { return _Http.YuiVersion; }
        }
    }
}
