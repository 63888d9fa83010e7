namespace Dralenex.System
{
	public interface IMemoizer
	{
		MemoizedResult Get (MemoizedParameters parameters);

		bool Initialized
		{
			get;
		}

		void Initialize(Configuration configuration);

		void Memoize(MemoizedResult memoizedResult, MemoizedParameters parameters);

		void Purge(MemoizedResult memoizedResult);
	}
}
