/*
 * Method attributes mark methods for memoizing, naming the memoizer type to use, which defaults to
 * Memoizer. Memoizer caches results by their parameters in a dictionary created by Initialize, so
 * Initialize must run before Get, Memoize or Purge.
 */
using System;
using System.Collections.Generic;

namespace Dralenex.System
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class MemoizeAttribute : Attribute
	{
		public readonly Type MemoizerType;

		public MemoizeAttribute()
		{
			this.MemoizerType = typeof(Memoizer);
		}

		public MemoizeAttribute(Type memoizerType)
		{
			this.MemoizerType = memoizerType;
		}
	}

	public class Memoizer : IMemoizer
	{
		private Dictionary<MemoizedParameters, MemoizedResult> _MemoizedResults;

		public MemoizedResult Get(MemoizedParameters memoizedParameters)
		{
			MemoizedResult memoizedResult;
			// Returns null on a cache miss, so callers cannot tell a miss from a stored null
			// result.
			if (_MemoizedResults.TryGetValue(memoizedParameters, out memoizedResult)) { return memoizedResult; }
			else { return null; }
		}

		public virtual bool Initialized
		{
			get { return _MemoizedResults != null; }
		}

		/// <summary>
		/// The configuration argument is not used; each call replaces the dictionary and so
		/// discards every stored result.
		/// </summary>
		public virtual void Initialize(Configuration configuration)
		{
			_MemoizedResults = new Dictionary<MemoizedParameters, MemoizedResult>();
		}

		public void Memoize(MemoizedResult memoizedResult, MemoizedParameters memoizedParameters)
		{
			// The first result stored for a parameter set is kept, and later results for equal
			// parameters are ignored.
			if (!_MemoizedResults.ContainsKey(memoizedParameters))
			{
				_MemoizedResults.Add(memoizedParameters, memoizedResult);
			}
		}

		public void Purge(MemoizedResult memoizedResult)
		{
			// Removes by the result's own Parameters, and a null result is ignored.
			if (memoizedResult != null)
			{
				_MemoizedResults.Remove(memoizedResult.Parameters);
			}
		}
	}
}
