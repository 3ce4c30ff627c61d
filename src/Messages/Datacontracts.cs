/*
 * Cache admin messages: ClearCacheRequest names exact keys and key prefixes to clear, and
 * CacheEntryInfo describes one cached entry.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Datacontracts
{
    public class ClearCacheRequest
    {
        public List<string> keys;
        public List<string> prefixes;
    }

    public class CacheEntryInfo
    {
        public string key;
        public string type;
        public DateTime added;
        public int count;
    }
}
