/*
 * Tab-separated variant of CsvFile, differing only in its delimiter and its cache key.
 */
using System.Collections.Concurrent;

namespace Dralenex.System
{
    partial class DataStream
    {
        public class TabDelimitedFile : CsvFile
        {
            public TabDelimitedFile(string filePathAndName, bool firstRowContainsFieldNames)
                : base(filePathAndName, firstRowContainsFieldNames, (byte)'\t')
            {
            }

            /// <summary>
            /// Hides CsvFile's method. The TabDelimitedFile prefix keeps these entries apart from
            /// CsvFile ones in the shared cache, and the delimiter is left out of the key because
            /// it is always tab.
            /// </summary>
            public new static IDataStream GetCachedDataStream(string filePathAndName)
            {
                string key = "TabDelimitedFile::" + filePathAndName;
                var monitor = __CacheMonitors.GetOrAdd(key, (string k) => { return new CacheMonitor(); });
                lock (monitor.Lock)
                {
                    return __Cache.GetOrAdd(key,
                        (k) =>
                        {
                            if (monitor.Invalidator == null) monitor.CreateFileSystemInvalidator<string, IDataStream>(filePathAndName, key, __Cache);
                            return new TabDelimitedFile(filePathAndName, true);
                        }
                    );
                }
            }
        }
    }
}
