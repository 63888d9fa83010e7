/*
 * Enumerates the scripts found by parsing one source string, yielding a new Script for each named
 * list, cut from the original text.
 */
using Dralenex.System._Script.Rules;
using System.Collections;
using System.Collections.Generic;

namespace Dralenex.System
{
	public class ParsedScripts : IEnumerable<Script>
	{
		private string _Scripts;
		private NamedLists _NamedLists;

		internal ParsedScripts(string scripts, NamedLists namedLists)
		{
			this._Scripts = scripts;
			this._NamedLists = namedLists;
		}

	 	public IEnumerator<Script> GetEnumerator()
		{
			foreach (NamedList namedList in this._NamedLists)
			{
				// Positions index the original string, so StartPosition 4 and EndPosition 10 give
				// Substring(4, 6). A fresh Script is built on every enumeration.
				yield return new Script(this._Scripts.Substring(
					namedList.List.StartPosition, namedList.List.EndPosition - namedList.List.StartPosition), namedList);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		internal NamedLists NamedLists
		{
			get
			{
				return this._NamedLists;
			}
		}
	}
}
