// Stands in for the Koogra Excel reader's class Storage.Sectors.StorageSector (a sector of stream data in a compound file); the file reading itself goes through ExcelDataReader.
namespace Net.SourceForge.Koogra.Storage.Sectors
{
	public class StorageSector
	{
		private byte[] _data;

		public byte[] Data
		{
			get { return _data; }
		}
	}
}
