/*
 * Declares the template-bound list elements, whose fields are filled from template attributes and
 * mostly hold script closures, and the plain evaluated elements the writers consume. Evaluate runs
 * each closure against the ListContext parameters and copies the resulting strings into a new
 * evaluated object, skipping optional closures that are absent. Item evaluation also derives a
 * label, an alignment, the value script and the value type from fallbacks. It then formats the
 * value as a number, a date or plain text.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Select;

namespace Dralenex.Compose.List
{
    public class EvaluatedItemProperties : ListElementProperties
    {
        public String    Name;
        public String    Label;
        public String    Text;
        public String    Link;
        public String    Alignment;
        /// <summary>
        /// Row height in layout units; CalculateHeights treats 1.75 as the starting minimum and
        /// grows it for wrapped text.
        /// </summary>
        public Decimal   Height = 1.75M;
    }

    public class EvaluatedSectionProperties : ListElementProperties
    {
        public String    Identifier;
        public String    Description;
        public String    InitialValue;
    }

    [TemplateAttribute ("Compose.List/Section")]
    [TemplateChildren (typeof (ItemProperties))]
    public partial class SectionProperties : ListElementProperties
    {
        [RequiredTemplateAttribute]
        public ScriptClosure  Identifier;

        [RequiredTemplateAttribute]
        public ScriptClosure  Description;

        [OptionalTemplateAttribute]
        public ScriptClosure  InitialValue;

        public EvaluatedSectionProperties  Evaluate (ListContext context, List<ListElementProperties> items)
        {
            var section = new EvaluatedSectionProperties ();

            section.Description  = Description.PrepareAndExecute<String> (context.Parameters);
            section.Identifier   = Identifier.PrepareAndExecute<String> (context.Parameters);

            if (InitialValue != null)
            {
                section.InitialValue = InitialValue.PrepareAndExecute<String> (context.Parameters);
            }

            // These items come from the section interpreter, already flattened from its children.
            section.Items        = items;

            return section;
        }
    }

    [TemplateAttribute ("Compose.List/DataSet")]
    [TemplateChildren (typeof (SectionProperties), typeof (ItemProperties))]
    public partial class DataSetProperties : ListElementProperties
    {
        [RequiredTemplateAttribute]
        public String    Url;
    }

    [TemplateAttribute ("Compose.List/Item")]
    public partial class ItemProperties : ListElementProperties
    {
        [RequiredTemplateAttribute]
        public ScriptClosure  Name;

        [OptionalTemplateAttribute]
        public ScriptClosure  SourceName;

        [OptionalTemplateAttribute] 
        public ScriptClosure  Description;

        [OptionalTemplateAttribute] 
        public ScriptClosure  Label;

        [OptionalTemplateAttribute] 
        public ScriptClosure  Value;

        [OptionalTemplateAttribute] 
        public String         Type;

        [OptionalTemplateAttribute]
        public ScriptClosure  Link;

        [OptionalTemplateAttribute]
        public ScriptClosure  Format;

        [OptionalTemplateAttribute] 
        public ScriptClosure  Alignment;

        public EvaluatedItemProperties  Evaluate (ListContext context)
        {
            var item = new EvaluatedItemProperties ();

            if (Link != null)
            {
                item.Link = Link.PrepareAndExecute<String> (context.Parameters);
            }

            item.Name = Name.PrepareAndExecute<String> (context.Parameters);

            // Label falls back to Description, then to Name, each with a colon appended; e.g. Name
            // "Total" with no Label or Description gives "Total:".
            if (Label != null)
            {
                item.Label = Label.PrepareAndExecute<String> (context.Parameters);
            }
            else if (Description != null)
            {
                item.Label = Description.PrepareAndExecute<String> (context.Parameters) + ":";
            }
            else
            {
                item.Label = item.Name + ":";
            }

            if (Alignment != null)
            {
                item.Alignment = Alignment.PrepareAndExecute<String> (context.Parameters);
            }
            else
            {
                // The default alignment comes from the context; the HTML writer compares against
                // the same key and emits an inline style only when an item differs.
                item.Alignment = (String) context["$ValueAlignment"];
            }
            
            String  name;

            name = item.Name;

            // The value is looked up under Name unless SourceName gives another name; the same
            // name also selects the data set type below.
            if (SourceName != null)
            {
                name = SourceName.PrepareAndExecute<String> (context.Parameters);
            }

            String  format;

            format = Format != null ? Format.PrepareAndExecute<String> (context.Parameters) : null;
            // Without a Value closure, the value script is the name in braces, e.g. "{Amount}" for
            // name Amount.
            Value  = Value ?? new ScriptClosure (new Script ("{" + name + "}", false), context);

            if (Type == null)
            {
                // When this key holds no dictionary or the name is not among its columns, Type
                // stays null and the value is treated as text.
                var types = (Dictionary<String, DataType>) context["$DataSetTypes"];

                if (types != null && types.ContainsKey (name))
                {
                    Type = types[name].ToString ();
                }
            }

            // Type is matched case-insensitively, so "Number" also formats numerically; e.g.
            // 1234.5 with the default format gives "1,234.50" under a culture with comma grouping.
            if (Type != null && Type.Equals ("number", StringComparison.OrdinalIgnoreCase))
            {
                if (format == null)
                {
                    format = "#,##0.00";
                }

                item.Text = Value.PrepareAndExecute<Decimal> (context.Parameters).ToString (format);
            }
            else if (Type != null && Type.Equals ("date", StringComparison.OrdinalIgnoreCase))
            {
                if (format == null)
                {
                    // The "d" standard format is the current culture's short date pattern.
                    format = "d";
                }

                item.Text = Value.PrepareAndExecute<DateTime> (context.Parameters).ToString (format);
            }
            else
            {
                item.Text = Value.PrepareAndExecute<String> (context.Parameters);
            }

            return item;
        }
    }
}
