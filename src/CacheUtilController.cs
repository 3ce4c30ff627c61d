/*
 * Exposes web-server cache maintenance over HTTP: reading cache metadata, emptying the cache,
 * removing or dumping keys, and clearing by request body. Each action forwards to the one
 * CacheUtilHandler created in the constructor and returns the handler's result as a 200 OK, with
 * no checks of its own.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using GALLANIX.WebServer;
using GALLANIX.WebServer.Attributes;
using Newtonsoft.Json;

using GALLANIX.WebServer.Filters;
using GALLANIX.WebServer.Masters.CommcellConfig ;
using GALLANIX.WebServer.Datacontracts.Callback ;
using GALLANIX.WebServer.Datacontracts ;
using GALLANIX.WebServer.RestHelpers;
using GALLANIX.WebServer.Helpers;
using GALLANIX.WebServer.Services;
using CVEntityNames = GALLANIX.Utils.Constants.CVEntityNames;
using GALLANIX.WebServer.Utils ;
using GALLANIX.WebServer.Handlers.DM2 ;
using ApiMsg;

namespace GALLANIX.WebServer.Controllers
{
    public class CacheUtilController : CVControllerBase
    {
        private CacheUtilHandler cacheHandler;

        public CacheUtilController(IServiceProvider provider) : base(provider)
        {
            // One handler per controller instance, shared by all five actions.
            this.cacheHandler = new CacheUtilHandler();
        }

        [HttpGet("cache/metaInfo")]
        [Produces("application/json")]
        public IActionResult GetWebServerCacheInfo()
        {
            return this.Ok(this.cacheHandler.GetWebServerCacheInfo());
        }

        [HttpGet("cache/refresh")]
        [Produces("application/json")]
        public IActionResult EmptyCache()
        {
            return this.Ok(this.cacheHandler.EmptyCache());
        }

        /// <summary>
        /// The leading slash makes this template absolute, so it is not combined with any
        /// controller-level route prefix, unlike the other templates in this controller.
        /// </summary>
        [HttpGet("/cache/removeKeys")]
        [Produces("application/json")]
        public IActionResult RemoveCacheKeys()
        {
            // string.Empty is passed as the fallback value, so an omitted keys parameter reaches
            // the handler as that fallback.
            var keys = this.GetConvertParameter<string>("keys", string.Empty);
            return this.Ok(this.cacheHandler.RemoveCacheKeys(keys));
        }

        [HttpPost("cache/dump")]
        [Produces("application/json")]
        public IActionResult Dump()
        {
            var key = this.GetConvertParameter<string>("key", string.Empty );
            return this.Ok(this.cacheHandler.Dump(key));
        }

        [HttpPost("cache/clear")]
        public IActionResult ClearCache([FromBody] ClearCacheRequest clearCacheRequest)
        {
            return this.Ok(this.cacheHandler.ClearCache(clearCacheRequest));
        }
    }
}
