/*
 * A sheet collection looked up by name, optionally ignoring case, or by index, with name
 * enumeration and a count.
 */
using System.Collections.Generic;

namespace Net.SourceForge.Koogra
{
	public interface IWorksheets
	{
		IEnumerable<string> EnumerateWorksheetNames();
		IWorksheet GetWorksheetByName(string name);
		IWorksheet GetWorksheetByName(string name, bool ignoreCase);
		IWorksheet GetWorksheetByIndex(int index);
		int Count { get; }
	}
}
