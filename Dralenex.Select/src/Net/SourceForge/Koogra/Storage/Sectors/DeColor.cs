namespace Net.SourceForge.Koogra.Storage.Sectors
{
	/// <summary>
	/// Directory Entry Color.
	/// </summary>
	public enum DeColor : byte
	{
		/// <summary>
		/// Stored values: Red is 0 and Black is 1, so they must not be swapped.
		/// </summary>
		Red = 0,
		Black = 1
	}

}
