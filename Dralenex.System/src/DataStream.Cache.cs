/*
 * Holds the shared loader cache and the per-key monitors; __Initialize must run before any
 * GetCachedDataStream call, since those calls use both.
 */
using System;
using System.Collections.Concurrent;

namespace Dralenex.System
{
    partial class DataStream
    {
        [InvokeDuringInitialization(new Type[] { })]
        public static void __Initialize()
        {
            __Cache = new ConcurrentDictionary<string, IDataStream>();
            __CacheMonitors = new ConcurrentDictionary<string, CacheMonitor>();
        }

        private static ConcurrentDictionary<string, IDataStream> __Cache;
        private static ConcurrentDictionary<string, CacheMonitor> __CacheMonitors;
    }
}
