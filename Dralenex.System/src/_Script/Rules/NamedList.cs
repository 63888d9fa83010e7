/*
 * Reads a script node as a named list: the name is the first child's terminal text, and the list
 * wraps the last child, built anew on each access.
 */
namespace Dralenex.System._Script.Rules
{
	class NamedList :
		Rule
	{
		#region Constructors

		public NamedList(ScriptNode scriptNode)
			: base(scriptNode)
		{
		}

		#endregion

		#region Public Properties

		public string Name
		{
			get
			{
				return ((ScriptTerminal)FirstChild).Definition;
			}
		}

		public List List
		{
			get
			{
				return new List(LastChild);
			}
		}

		#endregion
	}
}
