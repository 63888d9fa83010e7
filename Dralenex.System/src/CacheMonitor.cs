/*
 * Tracks invalidation for one cache entry: a lock object whose every read stamps the access time,
 * and an invalidator that evicts one key from a concurrent dictionary. The eviction runs when a
 * watched file changes or is deleted, or when an IColumnData it was registered under is
 * invalidated. A static map links each column data to a bag of eviction actions. Each action
 * invalidates the value it removed, so evictions cascade through dependent caches. __Initialize
 * must run before the map is used, since it starts null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using static Dralenex.System.DataView;

namespace Dralenex.System
{
    public class CacheMonitor
    {
        /// <summary>
        /// Keyed by IColumnData equality; each bag is removed whole before its actions run, so
        /// later registrations start a new bag.
        /// </summary>
        private static ConcurrentDictionary<IColumnData, ConcurrentBag<Action>> __ColumnDataInvalidators;
        
        private object _Lock;

        /// <summary>
        /// Stays DateTime.MinValue until Lock is first read.
        /// </summary>
        private DateTime _LastAccessedAt;

        /// <summary>
        /// Each Create call overwrites this, keeping the latest watcher or action reachable from
        /// the monitor.
        /// </summary>
        private object _Invalidator;

        public object Invalidator
        {
            get
            {
                return _Invalidator;
            }
            set
            {
                _Invalidator = value;
            }
        }

        public DateTime LastAccessedAt
        {
            get
            {
                return _LastAccessedAt;
            }
        }

        public object Lock
        {
            get
            {
                // Only fetching the lock updates the timestamp, in local time and without
                // synchronization.
                _LastAccessedAt = DateTime.Now;

                return _Lock;
            }
        }

        public CacheMonitor()
        {
            _Lock = new Object();
        }

        /// <summary>
        /// The watcher filters its directory by the file name, so only that file's Changed and
        /// Deleted events evict the key.
        /// </summary>
        public void CreateFileSystemInvalidator<TKey, TValue>(string filePathAndName, TKey key, ConcurrentDictionary<TKey, TValue> cache)
        {
            FileSystemWatcher fileSystemWatcher = new FileSystemWatcher(Path.GetDirectoryName(filePathAndName), Path.GetFileName(filePathAndName));
            
            Action<object, FileSystemEventArgs> listener = (sender, e) => 
            {
                TValue value;
        
                // Repeated events find the key already gone; value then stays default, which for a
                // reference type is null and matches neither branch of InvalidateColumnData.
                cache.TryRemove(key, out value);
                
                InvalidateColumnData(value);
            };
            
            fileSystemWatcher.Changed += new FileSystemEventHandler(listener.Invoke);
            fileSystemWatcher.Deleted += new FileSystemEventHandler(listener.Invoke);
            // Watching starts only here, after both handlers are attached.
            fileSystemWatcher.EnableRaisingEvents = true;
    
            _Invalidator = fileSystemWatcher;
        }
        
        public void CreateColumnDataInvalidator<TKey, TValue>(IColumnData columnData, TKey key, ConcurrentDictionary<TKey, TValue> cache)
        {
            Action action = () =>
            {
                TValue value;
        
                cache.TryRemove(key, out value);
                
                InvalidateColumnData(value);
            };

            // A new bag is allocated on every call, but it is only stored when columnData has none
            // yet.
            __ColumnDataInvalidators.GetOrAdd(columnData, new ConcurrentBag<Action>()).Add(action);
            
            _Invalidator = action;
        }
        
        [InvokeDuringInitialization]
        public static void __Initialize()
        {
            __ColumnDataInvalidators = new ConcurrentDictionary<IColumnData, ConcurrentBag<Action>>();
        }

        public static void InvalidateColumnData(object value)
        {
            if (value is IColumnData)
            {
                ConcurrentBag<Action> invalidators;
                
                if (__ColumnDataInvalidators.TryRemove((IColumnData)value, out invalidators))
                {
                    Action invalidator;
                    
                    // An action may call back into InvalidateColumnData. For example, if column
                    // data X is invalidated and cache B's key k was registered under X, k is
                    // evicted and its value is invalidated in turn.
                    while (invalidators.TryTake(out invalidator))
                    {
                        invalidator();
                    }
                }
            }
            else if (value is IInvalidateColumnData)
            {
                ((IInvalidateColumnData)value).InvalidateColumnData();
            }
        }
    }
}
