/*
 * Holds a named list of filter strings that can be extended and enumerated. It prints as the
 * filters joined with a comma and a space.
 */
using System;
using System.Collections.Generic;

namespace Dralenex.System
{
	public sealed class UserAccessFilters : IEnumerable<string>
	{
		public UserAccessFilters(string name)
		{
			_Name = name;
			_Filters = new List<string>();
		}

		public UserAccessFilters(string name, string filter)
		{
			_Name = name;
			_Filters = new List<string>() { filter };
		}

		public UserAccessFilters(string name, params string[] filters)
		{
			_Name = name;
			_Filters = new List<string>(filters);
		}

		/// <summary>
		/// Keeps the caller's own list, so later AddFilter calls and outside changes affect both.
		/// The params overload copies its array instead.
		/// </summary>
		public UserAccessFilters(string name, List<string> filters)
		{
			_Name = name;
			_Filters = filters;
		}

		private string _Name;
		private List<string> _Filters;

		public string Name { get { return _Name; } }

		/// <summary>
		/// Filters A and B print as "A, B", and an empty set prints as an empty string.
		/// </summary>
		public override string ToString()
		{
			return String.Join(", ", _Filters.ToArray());
		}

		public void AddFilter(string filter)
		{
			_Filters.Add(filter);
		}

		#region IEnumerable<string> Members

		public IEnumerator<string> GetEnumerator()
		{
			foreach (var filter in _Filters)
				yield return filter;
		}

		#endregion

		#region IEnumerable Members

		global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#endregion
	}
}
