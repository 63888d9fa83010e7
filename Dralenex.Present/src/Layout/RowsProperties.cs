/*
 * Declares Present.Layout/Rows, which IteratorInterpreter executes with row children; it is itself
 * a row, so columns and layouts accept it.
 */
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Layout
{
	[
		Template("Present.Layout/Rows", InterpreterType = typeof(IteratorInterpreter)),
		TemplateChildrenAttribute(typeof(IIteratedRowProperties))
	]
	// -----------------------------------------------------------------------
	public class RowsProperties : IteratorProperties, IIteratedRowProperties
	{
	}
}
