// Stands in for the GOLD Parser Engine's ObjectMap (not served as a package): the character to
// target-state map of a DFA state. Written from the vendored DfaState and the CGT v1 table format.
namespace GoldParser
{
	using System;

	/// <summary>
	/// A read-only map from integer keys (characters) to objects, kept as sorted, disjoint key
	/// ranges so that large character sets (e.g. &amp;100..&amp;D7FF) cost one entry each.
	/// </summary>
	public class ObjectMap
	{
		private int[] m_first;
		private int[] m_last;
		private object[] m_values;

		/// <summary>
		/// Builds the map from ranges [first[i], last[i]] that map to values[i]; the ranges must not
		/// overlap. The arrays are sorted here.
		/// </summary>
		internal ObjectMap(int[] first, int[] last, object[] values)
		{
			int[] order = new int[first.Length];
			for (int i = 0; i < order.Length; i++)
				order[i] = i;
			Array.Sort((int[]) first.Clone(), order);
			m_first = new int[order.Length];
			m_last = new int[order.Length];
			m_values = new object[order.Length];
			for (int i = 0; i < order.Length; i++)
			{
				m_first[i] = first[order[i]];
				m_last[i] = last[order[i]];
				m_values[i] = values[order[i]];
			}
		}

		/// <summary>
		/// The value mapped to the key, or null if there is none.
		/// </summary>
		public object this[int key]
		{
			get
			{
				int low = 0;
				int high = m_first.Length - 1;
				while (low <= high)
				{
					int middle = (low + high) >> 1;
					if (key < m_first[middle])
						high = middle - 1;
					else if (key > m_last[middle])
						low = middle + 1;
					else
						return m_values[middle];
				}
				return null;
			}
		}
	}
}
