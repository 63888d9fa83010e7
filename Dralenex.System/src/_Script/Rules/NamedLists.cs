/*
 * Walks a left-nested chain of named lists in source order. A two-child node yields its first
 * child's lists recursively, then its last child; any other node yields only its last child.
 */
using System.Collections;
using System.Collections.Generic;

namespace Dralenex.System._Script.Rules
{
	class NamedLists :
		Rule,
		IEnumerable<NamedList>
	{
		#region Constructors

		public NamedLists(ScriptNode scriptNode)
			: base(scriptNode)
		{
		}

		#endregion

		#region IEnumerable

		public IEnumerator<NamedList> GetEnumerator()
		{
			if (ChildCount == 2)
			{
				foreach (NamedList oNamedList in (new NamedLists(FirstChild)))
				{
					yield return oNamedList;
				}
			}
			yield return new NamedList(LastChild);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
	}
}
