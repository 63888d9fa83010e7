/*
 * Defines a trace template that logs an identifier's name together with its current value. The
 * interpreter builds a small script from Identifier and evaluates it against the template context.
 * It logs the resulting string, in the named Color when one is set.
 */
using System.Drawing;

namespace Dralenex.System
{
	[ProhibitedTemplateAttributes("Message")]
	[TemplateDocumentation("Outputs the value of an identifier.")]
	[Template("System/Trace.Identifier")]
	public class TraceIdentifierProperties: TraceProperties
	{
		[RequiredTemplate]
		[TemplateDocumentation("A string value that specifies the identifier to display.")]
		public Identifier Identifier;

		override public void Initialize(Template template, ITemplateContext context)
		{
 			base.Initialize (template, context);
		}

		public sealed class Interpreter: TemplateInterpreter<TraceIdentifierProperties>
		{
			public override TraceIdentifierProperties Execute(Template template, TraceIdentifierProperties trace, ITemplateContext context)
			{
				// For an identifier x the script text is {'x = ', %x}, which yields the name, an
				// equals sign and the evaluated value.
				string message = ScriptInterpreter.Evaluate((Script) ("{'" + (string) trace.Identifier + " = ', %" + (string) trace.Identifier + "}"), context).AsString();

				if (trace.Color == null)
					Log.Message(message);
				else
					Log.Message(message, global::System.Drawing.Color.FromName(trace.Color));

				return trace;
			}
		}
	}
}
