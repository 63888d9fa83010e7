/*
 * Loads a stream's bytes from a compound storage file in the constructor by walking its sector
 * chain. Starting at dataOffset, it copies each sector's data and takes the next sector number
 * from fat. It stops when length bytes have been copied, the chain ends, fat.Length sectors have
 * been visited, or any step throws.
 */
using System;
using Net.SourceForge.Koogra.Storage.Sectors;
using System.IO;

namespace Net.SourceForge.Koogra.Storage {
  ///<summary>Entry of type stream.</summary>
  public class StreamEntry : DirectoryEntry {

    private byte[] _data;
    /// <summary>
    /// The declared length, which can be larger than Data.Length if reading stopped early.
    /// </summary>
    private long _length;

    public StreamEntry(string name, long length, Sect dataOffset, SectorCollection sectors, Sect[] fat) :
      base(name) {
      
      _length = length;

      MemoryStream destination = new MemoryStream();

      if (!dataOffset.IsEndOfChain) {
        long remaining = length;
        // Limits the walk to fat.Length steps, so a chain that loops back on itself still ends.
        int visited = 0;
        
        Sect currOffset = dataOffset;
        
        do {
          try {
            StorageSector sector = (StorageSector)sectors[currOffset];
            // The last sector is copied only in part; a length of 1000 with 512-byte sectors
            // copies 512 bytes, then 488.
            int toCopy = (int)Math.Min((long)sector.Data.Length, remaining);

            destination.Write(sector.Data, 0, toCopy);
            remaining -= toCopy;
            currOffset = fat[currOffset.ToInt()];
          } catch (Exception) {
            // Any exception ends the walk, and the bytes copied so far become Data.
            break;
          }
        } while (remaining > 0 && ++visited < fat.Length && !currOffset.IsEndOfChain);
      }

      _data = destination.ToArray();
    }

    #region Properties

    public byte[] Data {
      get {
        return _data;
      }
    }

    public long Length {
      get {
        return _length;
      }
    }

    #endregion
  }
}
