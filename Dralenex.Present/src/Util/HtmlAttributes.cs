/*
 * Parses a semicolon-separated attribute list such as "width=?px;title=Hello;disabled" into
 * attributes grouped by name, then lets rendering code look them up per tag. The public
 * constructor runs _ParseAttributeList, which calls __ParseUnits on every value and Add for every
 * pair. Each '?' value becomes a numbered HtmlAttributeValueParameterMarker, which the constructor
 * then swaps for the matching entry of the parameters array. Lookups go through Find, which
 * prefers an entry tied to the requested tag name and falls back to one with no tag name. FindData
 * and FindEvents reuse Find for each name with their prefix, while FindStyles filters the style
 * entries itself.
 */
namespace Dralenex.Present.Util
{
    using Dralenex.System;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text;

    public sealed class HtmlAttributes
    {
        /// <summary>
        /// Creates the shared __ParsedLists table under __Lock; __Lock is set by a static field
        /// initializer, so it exists before any static method of the class runs.
        /// </summary>
        [InvokeDuringInitialization]
        private static void __Initialize()
        {
            lock (__Lock)
            {
                __ParsedLists = new Dictionary<string, Dictionary<string, List<HtmlAttribute>>>();
            }
        }
        private static object __Lock = new object();

        /// <summary>
        /// Starts with an empty table whose keys compare with OrdinalIgnoreCase, so "Style" and
        /// "style" share one list.
        /// </summary>
        private HtmlAttributes()
        {
            _Attributes = new Dictionary<string, List<HtmlAttribute>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// parameters must hold at least as many entries as the list has '?' values: the n-th '?'
        /// (counting from zero) is replaced by parameters[n], and a shorter array throws
        /// IndexOutOfRangeException. A null list gives no attributes.
        /// </summary>
        public HtmlAttributes(string list, HtmlAttributeValue[] parameters)
        {
            #region Parse Attribute List

            _Attributes = new Dictionary<string, List<HtmlAttribute>>(StringComparer.OrdinalIgnoreCase);
            _ParseAttributeList(list);

            #endregion

            foreach (var values in _Attributes.Values)
            {
                foreach (HtmlAttribute x in values)
                {
                    if (x.Value is HtmlAttributeValueParameterMarker)
                    {
                        // Example: for "a=?;b=?" with parameters {x, y}, a gets x and b gets y,
                        // because markers are numbered in the order the parser meets them.
                        x.Value = parameters[((HtmlAttributeValueParameterMarker)x.Value).Index];
                    }
                }
            }
        }

        /// <summary>
        /// Never returns null: a missing attribute comes back as a new HtmlAttribute named
        /// attributeName with a value converted from a null string, so callers can read it without
        /// a null check.
        /// </summary>
        public HtmlAttribute this[string tagName, string attributeName]
        {
            get 
            {
                HtmlAttribute attribute = this.Find(tagName, attributeName);
                return (attribute ?? new HtmlAttribute(attributeName, (HtmlAttributeValue)(string)null));
            }
        }
        
        /// <summary>
        /// Keeps every attribute with the same name (compared ignoring case) in one list, in
        /// insertion order. Duplicates are not merged, so entries for different tag names can sit
        /// side by side for Find to choose among.
        /// </summary>
        public void Add(HtmlAttribute attribute)
        {
            if (!_Attributes.ContainsKey(attribute.AttributeName))
            {
                var list = new List<HtmlAttribute>();
                list.Add(attribute);
                _Attributes.Add(attribute.AttributeName, list);
            }
            else
            {
                _Attributes[attribute.AttributeName].Add(attribute);
            }
        }

        public bool Contains(string tagName, string attributeName)
        {
            return (this.Find(tagName, attributeName) != null);
        }

        /// <summary>
        /// Scans the list for attributeName once, remembering the first entry whose TagName equals
        /// tagName ignoring case and the first entry with no TagName; the tag match wins. Example:
        /// with entries (no tag, red) and (div, blue), tag "div" gets blue and tag "span" gets red.
        /// Returns null when neither exists or the name is absent.
        /// </summary>
        public HtmlAttribute Find(string tagName, string attributeName)
        {
            HtmlAttribute matchToTagName = null;
            HtmlAttribute matchToUntypedTag = null;

            if (_Attributes.ContainsKey(attributeName))
            {
                foreach (HtmlAttribute x in _Attributes[attributeName])
                {
                    if      (matchToTagName == null && tagName.Equals(x.TagName, StringComparison.OrdinalIgnoreCase)) { matchToTagName = x; }
                    else if (matchToUntypedTag == null && x.TagName == null) { matchToUntypedTag = x; }
                }
            }

            return (matchToTagName ?? matchToUntypedTag);
        }

        /// <summary>
        /// Returns at most one attribute per name starting with "data-", chosen by Find, so
        /// untagged entries stand in for the tag; names with no suitable entry are left out.
        /// </summary>
        public List<HtmlAttribute> FindData(string tagName)
        {
            var attributes = new List<HtmlAttribute>();
            foreach (string attributeName in _Attributes.Keys)
            {
                if (attributeName.StartsWith("data-", StringComparison.OrdinalIgnoreCase))
                {
                    HtmlAttribute attribute = Find(tagName, attributeName);
                    if (attribute != null) { attributes.Add(attribute); }
                }
            }
            return attributes;
        }

        public List<HtmlAttribute> FindEvents(string tagName)
        {
            var attributes = new List<HtmlAttribute>();
            foreach (string attributeName in _Attributes.Keys)
            {
                // Any name beginning with "on", ignoring case, counts, e.g. "onclick" or
                // "OnMouseOver".
                if (attributeName.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                {
                    HtmlAttribute attribute = Find(tagName, attributeName);
                    if (attribute != null) { attributes.Add(attribute); }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Unlike FindData and FindEvents, returns every style entry whose TagName matches,
        /// possibly several, and never falls back to entries without a tag name.
        /// </summary>
        public List<HtmlAttribute> FindStyles(string tagName)
        {
            var attributes = new List<HtmlAttribute>();
            if (_Attributes.ContainsKey("style"))
            {
                foreach (HtmlAttribute x in _Attributes["style"])
                {
                    if (tagName.Equals(x.TagName, StringComparison.OrdinalIgnoreCase)) { attributes.Add(x); }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Placeholder value for a '?' in the list. Index is its position among the '?' values, and
        /// the public constructor replaces it before the instance is returned.
        /// </summary>
        private class HtmlAttributeValueParameterMarker : HtmlAttributeValue
        {
            public readonly int Index;

            public HtmlAttributeValueParameterMarker(int index) : base((string)null) { this.Index = index; }
        }

        private static Dictionary<string, Dictionary<string, List<HtmlAttribute>>> __ParsedLists;

        private Dictionary<string, List<HtmlAttribute>> _Attributes;

        /// <summary>
        /// Two-state scanner: state 0 collects the name until '=' or ';', and state 1 collects the
        /// value until ';'. Values keep spaces and '=' but cannot contain ';', since there is no
        /// escape. A name followed directly by ';' becomes an attribute whose value is its own
        /// name, e.g. "disabled;" gives disabled=disabled. Empty input, or ";;", yields an
        /// attribute with an empty name.
        /// </summary>
        private void _ParseAttributeList(string list)
        {
            if (list == null)
            {
                return;
            }

            // Appending the terminator makes sure the last pair is flushed; without it "a=1" would
            // leave its value in the builder and add nothing.
            if (!list.EndsWith(";"))
            {
                list = list + ";";
            }

            StringBuilder attributeName = new StringBuilder();
            StringBuilder attributeValue = new StringBuilder();
            // Counts '?' values in order, so each marker gets the next index into the
            // constructor's parameters array.
            int valueParameterIndex = 0;

            for (int i = 0, state = 0; i < list.Length; ++i)
            {
                char c = list[i];

                if (state == 0)
                {
                    if (c == '=') /* Found the end of the attribute name [E.g., attrname=]. */ { state = 1; continue; }
                    else if (c == ';') /* No value was found for this attribute. */ { Add(new HtmlAttribute(attributeName.ToString(), attributeName.ToString())); attributeName = new StringBuilder(); attributeValue = new StringBuilder(); state = 0; continue; }
                    /* Ignore leading spaces. */
                    else if (c == ' ') { continue; }
                    else { attributeName.Append(c); continue; }
                }
                else if (state == 1)
                {
                    if (c == ';') /* Found the end of the attribute value [E.g., attrname=attrvalue;]. */
                    {
                        string units;
                        // Strips a recognised unit suffix from attributeValue in place, so the
                        // checks below see "?" for "?px" and "10" for "10px".
                        __ParseUnits(attributeValue, out units);
                        // Order matters: "?px" only reaches this test as "?" because the units
                        // were removed first, and the marker keeps units "px". A value beginning
                        // with "~/" is passed from its slash onward to Root.AppendPath with no
                        // units, e.g. "~/img/a.png" passes "/img/a.png".
                        if (attributeValue.Length == 1 && attributeValue[0] == '?') { Add(new HtmlAttribute(attributeName.ToString(), new HtmlAttributeValueParameterMarker(valueParameterIndex), units)); ++valueParameterIndex; }
                        else if (attributeValue.Length > 1 && attributeValue[0] == '~' && attributeValue[1] == '/') { Add(new HtmlAttribute(attributeName.ToString(), Root.AppendPath(attributeValue.ToString(1, attributeValue.Length - 1)), null)); }
                        else { Add(new HtmlAttribute(attributeName.ToString(), attributeValue.ToString(), units)); }
                        attributeName = new StringBuilder();
                        attributeValue = new StringBuilder();
                        state = 0;
                        continue;
                    }
                    else
                    {
                        attributeValue.Append(c);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Finds a unit suffix. Only if it is one of the listed CSS units (compared
        /// case-sensitively) does it remove the suffix from the end of value in place and return
        /// it; otherwise units is empty and value is untouched. A leading '?' takes everything
        /// after it as the candidate, a leading sign or digit takes everything after the run of
        /// digits that follows, and any other first character gives none. Examples: "-3px" gives
        /// "-3" and "px"; "1.5em" gives the candidate ".5em", which is not listed, so nothing
        /// changes; "10PX" also stays as is.
        /// </summary>
        private static void __ParseUnits(StringBuilder value, out string units)
        {
            units = string.Empty;
            // state 0 inspects the first character, state 1 skips digits, and -1 ends the scan.
            for (int vi = 0, state = 0; vi < value.Length && state >= 0; ++vi)
            {
                char c = value[vi];

                if (state == 0)
                {
                    // Encountered a parameter marker.
                    if (c == '?')
                    {
                        // If there is something following the marker, copy it.
                        if ((vi + 1) < value.Length)
                        {
                            units = value.ToString(vi + 1, value.Length - (vi + 1));
                        }
                        state = -1;
                    }
                    else if (c == '-' || c == '+' || char.IsDigit(c))
                    {
                        state = 1;
                    }
                    else
                    {
                        state = -1;
                    }
                }
                else if (state == 1)
                {
                    if (!char.IsDigit(c))
                    {
                        units = c.ToString();
                        if ((vi + 1) < value.Length)
                        {
                            units = units + value.ToString(vi + 1, value.Length - (vi + 1));
                        }
                        state = -1;
                    }
                }
            }

            // We got this far, go ahead and verify that we actually got a unit name.
            // If we did not, we reset the units to string.Empty.
            if (units == "%" ||
                units == "em" ||
                units == "ex" ||
                units == "px" ||
                units == "in" ||
                units == "cm" ||
                units == "mm" ||
                units == "pt" ||
                units == "pc")
            {
                // The candidate always runs to the end of value, so removing units.Length
                // characters from the end drops exactly the suffix.
                value.Remove(value.Length - units.Length, units.Length);
            }
            else
            {
                units = string.Empty;
            }
        }
    }
}
