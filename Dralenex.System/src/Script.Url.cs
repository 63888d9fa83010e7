/*
 * Turns a Script.Url template into script text that builds a url. The interpreter merges parameter
 * children with the names listed in the Parameters attribute. It then writes a Url.Build call,
 * wrapped in one change call for each of Extension, Path, Name and PathAndName that is set. The
 * text is stored in Value, which the template itself is not allowed to set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dralenex;

namespace Dralenex.System {
	[Template ("System/Script.Url")]
	[TemplateChildren (typeof (Dralenex.System.ScriptUrl.ParameterProperties))]
	[ProhibitedTemplateAttributes ("Value")]
	[TemplateDocumentation ("Defines a script to build a url.")]
	public class ScriptUrlProperties : ScriptProperties {

		[RequiredTemplateAttribute]
		public Identifier Identifier;

		[RequiredTemplateAttribute]
		public Script BaseUrl;

		[OptionalTemplateAttribute]
		public string Path;

		[OptionalTemplateAttribute]
		public string Name;

		[OptionalTemplateAttribute]
		public string PathAndName;

		[OptionalTemplateAttribute]
		public string Extension;

		[OptionalTemplateAttribute]
		public List<string> Parameters;

		public class Interpreter : TemplateInterpreter<ScriptUrlProperties> {

			public override ScriptUrlProperties Execute (Template template, ScriptUrlProperties url, ITemplateContext context) {
				// Children come first. A name from the Parameters list is added only when no child
				// already has it, ignoring case, so a child's Value or Identifier wins.
				List<ScriptUrl.ParameterProperties> childProperties = new List<ScriptUrl.ParameterProperties> (ExecuteChildren<ScriptUrl.ParameterProperties> (template, context));
				if (url.Parameters != null) {
					foreach (string parameter in url.Parameters) {
						if (childProperties.FindIndex (p => p.Name.Equals (parameter, StringComparison.OrdinalIgnoreCase)) == -1)
							childProperties.Add (new ScriptUrl.ParameterProperties { Name = parameter });
					}
				}
				StringBuilder script = new StringBuilder ();
				script.Append ((string)url.Identifier + " {");
				// The wrappers open outermost first (Extension, Path, Name, PathAndName) and close
				// in reverse order further down. With Path 'a' and Extension 'b' the text reads
				// Url.ChangeExtension(Url.ChangePath(Url.Build(...), 'a'), 'b').
				if (url.Extension != null)
					script.Append ("Url.ChangeExtension(");
				if (url.Path != null)
					script.Append ("Url.ChangePath(");
				if (url.Name != null)
					script.Append ("Url.ChangeName(");
				if (url.PathAndName != null)
					script.Append ("Url.ChangePathAndName(");
				script.Append ("Url.Build(");
				script.Append (url.BaseUrl.Quote (true));
				StringBuilder names = new StringBuilder ();
				StringBuilder values = new StringBuilder ();
				names.Append ("{");
				// Values are not wrapped in braces, so each one becomes its own trailing argument
				// of Url.Build. With no parameters, the names are {} and a single null value is
				// passed.
				if (childProperties.Count > 0) {
					for (int i = 0; i < childProperties.Count; i++) {
						ScriptUrl.ParameterProperties p = childProperties[i];
						if (i > 0) {
							names.Append (", ");
							values.Append (", ");
						}
						names.Append ("'" + p.Name + "'");
						// Each value is chosen in this order: the Identifier as a %"..." reference
						// with its quotes doubled, then the quoted Value script, then a reference
						// named after the parameter itself.
						if (p.Identifier != null)
							values.Append ("%\"" + p.Identifier.Replace ("\"", "\"\"") + "\"");
						else if (p.Value != null)
							values.Append (p.Value.Quote (true));
						else
							values.Append ("%\"" + p.Name.Replace ("\"", "\"\"") + "\"");
					}
				}
				else
					values.Append ("null");
				names.Append ("}");
				script.Append (", ");
				script.Append (names);
				script.Append (", ");
				script.Append (values);
				script.Append (")");
				if (url.PathAndName != null)
					script.Append (", '" + url.PathAndName + "')");
				if (url.Name != null)
					script.Append (", '" + url.Name + "')");
				if (url.Path != null)
					script.Append (", '" + url.Path + "')");
				if (url.Extension != null)
					script.Append (", '" + url.Extension + "')");
				script.Append ("} as Url");
				url.Value = script.ToString ();
				if (url.Trace)
					Log.Value ("Url script created", url.Value);
				return url;
			}
		}

	}

}

namespace Dralenex.System.ScriptUrl {

	[Template ("System.Script.Url/Parameter", InterpreterType = typeof (DataTemplateInterpreter))]
	public class ParameterProperties : TemplateProperties {

		[RequiredTemplateAttribute]
		public string Name;

		[OptionalTemplateAttribute]
		public Script Value;

		[OptionalTemplateAttribute]
		public string Identifier;
	}
}
