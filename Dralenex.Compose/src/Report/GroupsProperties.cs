/*
 * Expands a Groups template element into one flat list of groups by running its child templates
 * once for each string in Items. Each pass binds the current item to Identifier inside a single
 * shared scope, and binds the one-based position to IndexIdentifier when one is set. It then
 * appends the Groups of every child result.
 */
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Compose.RS;

namespace Dralenex.Compose.Report
{
    [Template("Compose.Document.Report/Groups")]
    [TemplateChildren(typeof(GroupProperties), typeof(GroupsProperties))]
    public class GroupsProperties : GroupElementProperties
    {
        [RequiredTemplateAttribute]
        public List<string>  Items;

        [RequiredTemplateAttribute]
        public Identifier    Identifier;

        [OptionalTemplateAttribute]
        public Identifier    IndexIdentifier;

        public sealed class Interpreter : TemplateInterpreter<GroupsProperties>
        {
            public override GroupsProperties Execute(Template template, GroupsProperties groups, ITemplateContext context)
            {
                // Starts at one, so the first item gets index 1 and the second gets 2.
                int groupNumber = 1;

                groups.Groups = new List<GroupProperties>();
                // One scope covers every item, and each pass overwrites the same bindings before
                // its children run.
                using (var cscope = context.BeginScope())
                {
                    foreach (var item in groups.Items)
                    {
                        if (groups.IndexIdentifier != null)
                        {
                            cscope[groups.IndexIdentifier] = groupNumber;
                        }
                        cscope[groups.Identifier] = item;
                        var childGroups = ExecuteChildren<GroupElementProperties>(template, context);
                        foreach (GroupElementProperties childGroup in childGroups)
                        {
                            groups.Groups.AddRange(childGroup.Groups);
                        }
                        groupNumber++;
                    }
                }
                return groups;
            }
        }
    }
}
