/*
 * Declares Present.Layout/Columns, which IteratorInterpreter executes with column children; it is
 * itself a column, so rows accept it.
 */
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Layout
{
	[
		Template("Present.Layout/Columns", InterpreterType = typeof(IteratorInterpreter)),
		TemplateChildrenAttribute(typeof(IIteratedColumnProperties))
	]
	// -----------------------------------------------------------------------
	public class ColumnsProperties : IteratorProperties, IIteratedColumnProperties
	{
	}
}
