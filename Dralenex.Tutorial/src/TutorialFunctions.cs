/*
 * Defines a tutorial template set: a script function that builds a greeting string, a root
 * template that chooses a plain-text or HTML writer from the resource's file extension and puts it
 * in scope as "$HttpWriter", and element templates (Repeat, ForEach, Print, Break) that run as its
 * children. Repeat and ForEach open a fresh scope for each pass, so their loop variables are
 * dropped between passes. Print and Break read the writer back from the context by that key, so
 * they depend on running beneath the root template that stored it.
 */
using System;
using Dralenex;
using Dralenex.System;

namespace Dralenex.Tutorial {

    [ScriptFunctions("Tutorial")]
    public static class TutorialFunctions {
        [Memoize]
        public static ScriptValue Hello(ScriptValue value) {
            // For a value whose string form is "World", this returns "Hello, World!".
            return "Hello, " + value.AsString() + "!";
        }
    }

    [Template("Tutorial"),
    TemplateChildren(typeof(FrameProperties), typeof(TutorialElementProperties))]
    public class TutorialProperties : RootTemplateProperties {

        public sealed class Interpreter : TemplateInterpreter<TutorialProperties> {

            public override TutorialProperties Execute(Template template, TutorialProperties tutorial, ITemplateContext context) {
                // The extension includes its leading dot and is empty when the name has none, so a
                // name without an extension takes the HTML branch.
                var ext = global::System.IO.Path.GetExtension(context.ResourcePathAndName);
                if (ext.Equals(".xml", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".txt", StringComparison.OrdinalIgnoreCase)) {
                    // Only .xml and .txt, in any letter case, get a text/plain writer; any other
                    // name, such as "page.html", gets an HTML writer.
                    tutorial.CreateHttpTextWriter(context, "text/plain");
                }
                else {
                    // The Frame child is executed here, before any element child runs, and its
                    // result is passed into the HTML writer setup.
                    tutorial.CreateHttpHtmlWriter(context, ExecuteChild<FrameProperties>(template, context));
                }
                using (var scope = context.BeginScope()) {
                    // The writer lives only in this scope, which stays open just while the element
                    // children execute; Print and Break look it up with the same key and flag.
                    scope["$HttpWriter", true] = tutorial.Http;
                    ExecuteChildren<TutorialElementProperties>(template, context);
                }
                return tutorial;
            }

            public override global::System.Collections.Generic.IEnumerable<string> Extensions {
                get { return new string[] { "html", "txt" }; }
            }

        }

    }

    /// <summary>
    /// Common base for templates allowed inside Tutorial, Repeat and ForEach, since those parents
    /// execute only children of this type.
    /// </summary>
    public class TutorialElementProperties : TemplateProperties {

    }

    [Template("Tutorial/Repeat"),
    TemplateChildren(typeof(TutorialElementProperties)),
    TemplateDocumentation("Repeats the enclosed templates.")]
    public class RepeatProperties : TutorialElementProperties {

        [RequiredTemplateAttribute]
        [TemplateDocumentation("A numeric value that specifies how many times the enclosed templates will execute.")]
        [Checked.Scripts]
        public int Times;

        [OptionalTemplateAttribute]
        [TemplateDocumentation("An identifier. The value starts at 1 and is incremented each time the enclosed templates are executed.")]
        public Identifier? Identifier;

        public sealed class Interpreter : TemplateInterpreter<RepeatProperties> {

            public override RepeatProperties Execute(Template template, RepeatProperties repeat, ITemplateContext context) {
                // Counts from 1 through Times inclusive: a Times of 3 runs the children with the
                // identifier set to 1, 2 and 3, and zero or a negative value runs nothing.
                for (var i = 1; i <= repeat.Times; i++) {
                    // Each pass gets its own scope, so the identifier binding is discarded when
                    // the pass ends.
                    using (var scope = context.BeginScope()) {
                        if (repeat.Identifier != null)
                            scope[repeat.Identifier] = i;
                        ExecuteChildren<TutorialElementProperties>(template, context);
                    }
                }
                return repeat;
            }

        }

    }

    [Template("Tutorial/ForEach"),
    TemplateChildren(typeof(TutorialElementProperties)),
    TemplateDocumentation("Repeats the enclosed templates.")]
    public class ForEachProperties : TutorialElementProperties {

        [RequiredTemplateAttribute]
        [TemplateDocumentation("A list of values. The enclosed templates will be executed for each item in the list.")]
        [Checked.NotNull]
        public global::System.Collections.Generic.List<ScriptValue> Items;

        [RequiredTemplateAttribute]
        [TemplateDocumentation("An identifier. The value is set to each item in the items list as the enclosed templates are executed.")]
        public Identifier Identifier;

        [OptionalTemplateAttribute]
        [TemplateDocumentation("An identifier. The value starts at 1 and is incremented each time the enclosed templates are executed.")]
        public Identifier IndexIdentifier;

        public sealed class Interpreter : TemplateInterpreter<ForEachProperties> {

            public override ForEachProperties Execute(Template template, ForEachProperties forEach, ITemplateContext context) {
                // When Items is null, no pass runs and nothing is written.
                if (forEach.Items != null) {
                    var index = 1;
                    
                    foreach (var item in forEach.Items) {
                        using (var scope = context.BeginScope()) {
                            if (forEach.IndexIdentifier != null)
                                scope[forEach.IndexIdentifier] = index;
                            if (forEach.Identifier != null)
                                scope[forEach.Identifier] = item;
                            ExecuteChildren<TutorialElementProperties>(template, context);
                        }
                        // The index advances only after the pass's scope has closed, so for items
                        // a and b the index is 1 with a and 2 with b.
                        index++;
                    }
                }
                return forEach;
            }

        }

    }

    [Template("Tutorial/Print"),
    TemplateDocumentation("Prints the enclosed text.")]
    public class PrintProperties : TutorialElementProperties {

        [TemplateInnerText]
        public string Value;

        public class Interpreter : TemplateInterpreter<PrintProperties> {

            public override PrintProperties Execute(Template template, PrintProperties print, ITemplateContext context) {
                // The cast relies on the root template having stored an HttpTextWriter under
                // "$HttpWriter".
                var writer = (HttpTextWriter)context["$HttpWriter", true];
                if (print.Value != null) {
                    // HardNewLine is called before each non-null value, and the text is trimmed,
                    // so "  Hi  " is written as "Hi".
                    writer.HardNewLine();
                    writer.Write(print.Value.Trim());
                }
                return print;
            }

        }

    }

    [Template("Tutorial/Break"),
    TemplateDocumentation("Prints a blank line.")]
    public class BreakProperties : TutorialElementProperties {

        public class Interpreter : TemplateInterpreter<BreakProperties> {

            public override BreakProperties Execute(Template template, BreakProperties @break, ITemplateContext context) {
                var writer = (HttpTextWriter)context["$HttpWriter", true];
                // Writes a CRLF pair straight to the shared writer, with no trimming or
                // HardNewLine call.
                writer.Write("\r\n");
                return @break;
            }

        }

    }

}
