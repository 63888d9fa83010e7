/*
 * Declares the optional Color and Link closures of a column total template; the template is run by
 * DataTemplateInterpreter rather than a nested interpreter.
 */
using Dralenex.System;

namespace Dralenex.Compose.RS.Report.Column
{
	[Template("Compose.Table.Column/Total", InterpreterType = typeof(DataTemplateInterpreter))]
	public class TotalProperties : TemplateProperties
	{
		[OptionalTemplateAttribute]
		public ScriptClosure Color;
		[OptionalTemplateAttribute]
		public ScriptClosure Link;
	}
}
