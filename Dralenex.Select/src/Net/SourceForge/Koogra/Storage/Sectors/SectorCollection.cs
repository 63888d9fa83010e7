// Stands in for the Koogra Excel reader's class Storage.Sectors.SectorCollection (the sectors of a compound file); the file reading itself goes through ExcelDataReader.
using System.Collections.Generic;

namespace Net.SourceForge.Koogra.Storage.Sectors
{
	/// <summary>
	/// The sectors in file order, so a Sect finds its sector by position.
	/// </summary>
	public class SectorCollection : List<StorageSector>
	{
		public StorageSector this[Sect index]
		{
			get { return this[index.ToInt()]; }
		}
	}
}
