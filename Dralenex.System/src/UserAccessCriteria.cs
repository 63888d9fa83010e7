/*
 * Groups access filter sets under one type name, keeping them in the order they were added and
 * exposing them through enumeration.
 */
using System;
using System.Collections.Generic;

namespace Dralenex.System
{
	public sealed class UserAccessCriteria : IEnumerable<UserAccessFilters>
	{
		public UserAccessCriteria(string type)
		{
			_Type = type;
			_Criteria = new List<UserAccessFilters>();
		}

		private string _Type;
		private List<UserAccessFilters> _Criteria;

		public string Type { get { return _Type; } }

		public void AddAccessFilters(UserAccessFilters filters)
		{
			_Criteria.Add(filters);
		}

		#region IEnumerable<UserAccessFilters> Members

		/// <summary>
		/// The iterator walks the live list, so adding filters while enumerating makes the List
		/// enumerator throw InvalidOperationException.
		/// </summary>
		public IEnumerator<UserAccessFilters> GetEnumerator()
		{
			foreach (var criterium in _Criteria)
				yield return criterium;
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
