/*
 * Reports, dumps and removes entries of the shared WebServerCache.Entries store. Every removal
 * path goes through Remove, which returns the keys it actually took out, in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALLANIX.WebServer.Datacontracts;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public class CacheUtilHandler
    {
        public List<CacheEntryInfo> GetWebServerCacheInfo()
        {
            // Sorted by key; type is the runtime type name of each stored value.
            return WebServerCache.Entries.OrderBy(e => e.Key).Select(e => new CacheEntryInfo { key = e.Key, type = e.Value.value.GetType().Name, added = e.Value.added, count = e.Value.count }).ToList();
        }

        public object Dump(string key)
        {
            // A missing or empty key gives a bare new object instead of null.
            return !string.IsNullOrEmpty(key) && WebServerCache.Entries.TryGetValue(key, out var entry) ? entry.value : new object();
        }

        public List<string> RemoveCacheKeys(string keys)
        {
            // The names are comma-separated and trimmed, so "a, b" gives a and b; a null string is
            // treated as empty.
            var names = (keys ?? string.Empty).Split(',').Select(k => k.Trim()).ToList();
            return this.Remove(names.Contains);
        }

        public List<string> EmptyCache()
        {
            return this.Remove(k => true);
        }

        public List<string> ClearCache(ClearCacheRequest clearCacheRequest)
        {
            var keys = clearCacheRequest?.keys ?? new List<string>();
            var prefixes = clearCacheRequest?.prefixes ?? new List<string>();
            return this.Remove(k => keys.Contains(k) || prefixes.Any(p => k.StartsWith(p, StringComparison.Ordinal)));
        }

        private List<string> Remove(Func<string, bool> match)
        {
            // Matching keys are collected from Keys first, and a key is reported only if its
            // TryRemove succeeds, so a key removed in the meantime by another caller is left out
            // of the result.
            return WebServerCache.Entries.Keys.Where(match).Where(k => WebServerCache.Entries.TryRemove(k, out _)).OrderBy(k => k).ToList();
        }
    }
}
