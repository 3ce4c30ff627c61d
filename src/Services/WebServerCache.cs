/*
 * A process-wide cache of loaded objects keyed by string, recording when each entry was added and
 * how often it was read. GetOrAdd runs the loader only on a miss. A null result is returned
 * without being stored. If two threads miss together, both loaders may run, but the dictionary
 * keeps the first value stored and both callers return it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GALLANIX.WebServer.Services
{
    public class CacheEntry
    {
        public object value;
        public DateTime added = DateTime.UtcNow;
        public int count;
    }

    public static class WebServerCache
    {
        public static readonly ConcurrentDictionary<string, CacheEntry> Entries = new ConcurrentDictionary<string, CacheEntry>();

        public static T GetOrAdd<T>(string key, Func<T> load) where T : class
        {
            if (!Entries.TryGetValue(key, out var entry))
            {
                T value = load();
                if (value == null)
                {
                    return null;
                }
                entry = Entries.GetOrAdd(key, new CacheEntry { value = value });
            }
            // Counts every read, including the one that added the entry.
            Interlocked.Increment(ref entry.count);
            // Gives null if the key was cached earlier with a value of another type.
            return entry.value as T;
        }
    }
}
