/*
 * Gives scripts the application's root file path through the System group.
 */
using System;
using System.Drawing.Imaging;

namespace Dralenex.System {
	[ScriptFunctions ("System")]
	public static class SystemFunctions {

		[Nonpublic]
		[ReturnType ("String")]
		public static ScriptValue RootFilePath () {
			return Root.FilePath;
		}
	}

}
