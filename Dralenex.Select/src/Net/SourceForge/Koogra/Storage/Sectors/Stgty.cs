/*
 * Directory entry object types in structured storage, stored as a byte with Invalid at zero.
 */
namespace Net.SourceForge.Koogra.Storage.Sectors
{
	public enum Stgty : byte
	{
		Invalid = 0,
		Storage = 1,
		Stream = 2,
		LockBytes = 3,
		Property = 4,
		Root = 5
	}
}
