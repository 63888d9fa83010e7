/*
 * Defines option template elements, each of which ends up holding a flat list of OptionProperties
 * in Options. A single Option yields a list containing only itself. Options runs its child
 * templates once per item, binding the item and, optionally, a 1-based index in a scope, and then
 * appends the children's lists in order. Because nested Options elements flatten the same way, a
 * caller only needs to read Options.
 */
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
  /// <exclude />
  public class OptionElementProperties : TemplateProperties
  {
    /// <exclude />
    public List<OptionProperties> Options;
  }
  /// <exclude />
  [Template("Present.Form/Option")]
  public class OptionProperties : OptionElementProperties
  {
    /// <exclude />
    [RequiredTemplateAttribute]
    public string Value;
    /// <exclude />
    [OptionalTemplateAttribute]
    public string Label;

    /// <exclude />
    public sealed class Interpreter : TemplateInterpreter<OptionProperties>
    {
      public override OptionProperties Execute(Template template, OptionProperties option, ITemplateContext context)
      {
        // Wrapping itself in a one-item list lets callers treat single and repeated options alike.
        option.Options = new List<OptionProperties>() { option };
        return option;
      }
    }
  }
  /// <exclude />
  [Template("Present.Form/Options")]
  [TemplateChildren(typeof(OptionProperties), typeof(OptionsProperties))]
  public class OptionsProperties : OptionElementProperties
  {
    /// <exclude />
    [RequiredTemplateAttribute]
    public List<string> Items;
    /// <exclude />
    [RequiredTemplateAttribute]
    public Identifier Identifier;
    /// <exclude />
    [OptionalTemplateAttribute]
    public Identifier IndexIdentifier;

    /// <exclude />
    public sealed class Interpreter : TemplateInterpreter<OptionsProperties>
    {
      public override OptionsProperties Execute(Template template, OptionsProperties options, ITemplateContext context)
      {
        // Counting starts at 1, so the first item is bound to index 1.
        int index = 1;
        options.Options = new List<OptionProperties>();
        // The bindings go into a scope begun on the context, and the using block disposes of that
        // scope after the last item.
        using (TemplateContextScope scope = context.BeginScope())
        {
          foreach (string item in options.Items)
          {
            if ((string)options.IndexIdentifier != null)
            {
              // The index is bound only when IndexIdentifier is given.
              scope[(string)options.IndexIdentifier] = index;
            }
            scope[(string)options.Identifier] = item;
            // The children run again for every item so that each run sees the current binding; for
            // example, Items ["a","b"] with one Option child yields two options, in item order.
            IEnumerable<OptionElementProperties> elements = ExecuteChildren<OptionElementProperties>(template, context);
            foreach (OptionElementProperties element in elements)
            {
              options.Options.AddRange(element.Options);
            }
            index++;
          }
        }
        return options;
      }
    }
  }
}
