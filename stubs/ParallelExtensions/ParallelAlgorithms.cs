// Stands in for ParallelAlgorithms.Sort of the Parallel Extensions June 2008 CTP (System.Threading.Algorithms),
// which is not served as a package: every overload hands on to Array.Sort.
using System.Collections.Generic;

namespace System.Threading.Algorithms
{
	public static class ParallelAlgorithms
	{
		public static void Sort<T>(T[] array)
		{
			Array.Sort(array);
		}

		public static void Sort<TKey, TValue>(TKey[] keys, TValue[] items, IComparer<TKey> comparer)
		{
			Array.Sort(keys, items, comparer);
		}
	}
}
