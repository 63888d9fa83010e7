/*
 * Method attribute holding up to three example strings, with each longer constructor chaining to
 * the shorter one, so unused examples stay null.
 */
using System;

namespace Dralenex.System
{
	[AttributeUsage(AttributeTargets.Method)]
	public class ScriptFunctionExampleAttribute : Attribute
	{
		public readonly string Example1;
		public readonly string Example2;
		public readonly string Example3;

		public ScriptFunctionExampleAttribute(string example1)
		{
			this.Example1 = example1;
		}

		public ScriptFunctionExampleAttribute(string example1, string example2) : this(example1)
		{
			this.Example2 = example2;
		}

		public ScriptFunctionExampleAttribute(string example1, string example2, string example3) : this(example1, example2)
		{
			this.Example3 = example3;
		}
	}
}
