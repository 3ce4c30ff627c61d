/*
 * Forwards download requests to a DM2DownloadHandler created per controller instance and returns
 * its result with HTTP 200: restoring all items, listing downloads, editing one download and
 * fetching result-item metadata.
 */
using System;
using GALLANIX.WebServer.Handlers.DM2;
using DM2ContentIndexingDataContract;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace GALLANIX.WebServer.Controllers
{
    public class DownloadController : CVControllerBase
    {
        private DM2DownloadHandler dm2DownloadHandler { get; }

        public DownloadController(IServiceProvider provider) : base(provider)
        {
            dm2DownloadHandler = new DM2DownloadHandler();
        }

        /// <summary>
        /// A route template that starts with a slash is absolute, so it is not combined with any
        /// route prefix on the controller.
        /// </summary>
        [HttpPost("/RestoreAll/")]
        public IActionResult RestoreAll([FromBody] RestoreAllReq req)
        {
            return Ok(dm2DownloadHandler.RestoreAll(req));
        }

        [HttpPost("/GetDownloads/")]
        public IActionResult GetDownloads([FromBody] GetContainerItemReq req)
        {
            return Ok(dm2DownloadHandler.GetDownloads(req));
        }

        /// <summary>
        /// downloadId comes from the URL path and the edit details from the body.
        /// </summary>
        [HttpPost("/download/{downloadId}/edit")]
        public IActionResult EditDownload(string downloadId, [FromBody] EditDownloadReq req)
        {
            return Ok(dm2DownloadHandler.EditDownload(downloadId, req));
        }

        [HttpPost("DataContractResultItemsMetaData")]
        public IActionResult GetDataContractResultItemsMetaData([FromBody] GetResultItemsMetaDataReq req)
        {
            return Ok(dm2DownloadHandler.GetDataContractResultItemsMetaData(req));
        }
    }
}
