// Stands in for the Koogra Excel reader's struct Storage.Sectors.Sect (a sector number of a compound file); the file reading itself goes through ExcelDataReader.
namespace Net.SourceForge.Koogra.Storage.Sectors
{
	/// <summary>
	/// A sector number in a compound file's allocation table. 0xFFFFFFFE marks the end of a chain.
	/// </summary>
	public struct Sect
	{
		private uint _value;

		public bool IsEndOfChain
		{
			get { return _value == 0xFFFFFFFE; }
		}

		public int ToInt()
		{
			return (int)_value;
		}
	}
}
