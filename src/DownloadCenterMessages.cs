/*
 * Maps Download Center HTTP routes onto one DownloadCenterMessagesHandler created per controller
 * instance. The routes cover repositories, uploads, server browsing, package details, lookup data,
 * entity properties, readme content, search-server sync, download auditing and status. Most
 * actions pass their route, query or body values through unchanged and wrap the handler's result
 * in HTTP 200. No action here catches exceptions, so failures inside the handler surface through
 * the framework. Only the upload route reads the raw request body, buffering it completely through
 * GetRequestPayloadData.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AppMsg;
using GALLANIX.WebServer.Common;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.DM2;
using Microsoft.AspNetCore.Mvc;

namespace GALLANIX.WebServer.Controllers
{
    public class DownloadCenterMessages : CVControllerBase
    {
        /// <summary>
        /// A single handler is reused by every action of this instance; it is created without the
        /// service provider.
        /// </summary>
        private DownloadCenterMessagesHandler downloadCenterMessagesHandler { get; }

        public DownloadCenterMessages(IServiceProvider provider) : base(provider)
        {
            downloadCenterMessagesHandler = new DownloadCenterMessagesHandler();
        }

        [HttpPost("AddPackageRepository")]
        public IActionResult AddPackageRepository([FromBody] DCPackageRepository repository)
        {
            return Ok(downloadCenterMessagesHandler.AddPackageRepository(repository));
        }

        
        /// <summary>
        /// repositoryId arrives from the route as a string and is not parsed here. The whole body
        /// is awaited into memory before the handler runs, so the handler gets a complete byte
        /// array rather than a stream.
        /// </summary>
        [HttpPost("uploadFileToDC/{repositoryId}")]
        public async Task<IActionResult> UploadToDC(string repositoryId,
            [FromQuery] string browsePath,[FromQuery] bool waitForCopy)
        {
            return Ok(downloadCenterMessagesHandler.UploadToDC(await GetRequestPayloadData(), repositoryId, browsePath, waitForCopy));
        }
        [HttpGet("browseServerForPackageCreation")]
        public IActionResult DownloadCenterBrowse([FromQuery] int serverType, [FromQuery]string browsePath, [FromQuery]int serverId)
        {
            return Ok(downloadCenterMessagesHandler.DownloadCenterBrowse(serverType, browsePath, serverId));
        }
        [HttpGet("getDownloadCenterPackageDetail")]
        public IActionResult getDownloadCenterPackage([FromQuery] int packageId)
        {
            return Ok(downloadCenterMessagesHandler.getDownloadCenterPackage(packageId));
        }
        [HttpPost("getDownloadCenterLookupData")]
        public IActionResult getDownloadCenterLookupData([FromBody] DCGetDataToCreatePackageReq request)
        {
            return Ok(downloadCenterMessagesHandler.getDownloadCenterLookupData(request));
        }
        [HttpGet("GetConfiguredRepositories")]
        public IActionResult GetConfiguredRepositories()
        {
            return Ok(downloadCenterMessagesHandler.GetConfiguredRepositories());
        }
        [HttpGet("GetReadmePreview")]
        public IActionResult GetReadmePreview([FromQuery]int packageId, [FromQuery]int platformId)
        {
            // This route always passes null as the handler's third argument.
            return Ok(downloadCenterMessagesHandler.GetReadmePreview(packageId, platformId, null));
        }
        [HttpGet("GetAvailRepositories")]
        public IActionResult GetAvailRepositories()
        {
            return Ok( downloadCenterMessagesHandler.GetAvailablePackageRepositories());
        }
        [HttpPost("DCLoginContentStore")]
        public IActionResult DCLoginContentStore([FromQuery] int packageRepositoryId)
        {
            return Ok( downloadCenterMessagesHandler.DCLoginContentStore(packageRepositoryId));
        }
        [HttpGet("auditFileDownload")]
        public IActionResult auditFileDownload([FromQuery] string server, [FromQuery] string client, [FromQuery] string filePath,
            [FromQuery] string packageId, [FromQuery] string platformId, [FromQuery] string packageDownloadType)
        {
            return Ok( downloadCenterMessagesHandler.auditFileDownload(server, client, filePath, packageId, platformId, packageDownloadType));
        }
        [HttpGet("GetEntityProperties")]
        public IActionResult GetEntityProperties([FromQuery]int entityType,[FromQuery]string propName)
        {
            return Ok( downloadCenterMessagesHandler.GetEntityProperties(entityType, propName));
        }
        [HttpGet("GetAllEntityProperties")]
        public IActionResult GetAllEntityProperties()
        {
            // entityType is read with the overload that takes no default, while entityId falls
            // back to 0 when absent.
            int entityType = GetConvertParameter<int>("entityType", "GetAllEntityProperties");
            int entityId = GetConvertParameter<int>("entityId", 0, "GetAllEntityProperties");
            return Ok(downloadCenterMessagesHandler.GetAllEntityProperties(entityType, entityId));
        }
        [HttpGet("getLocalPackageRepository")]
        public IActionResult GetLocalPackageRepository()
        {
            return Ok(downloadCenterMessagesHandler.GetLocalPackageRepository());
        }
        [HttpGet("getRelatedPackages")]
        public IActionResult GetRelatedPackages([FromQuery]string category, [FromQuery] string subcategory,[FromQuery] int packageId)
        {
            return Ok(downloadCenterMessagesHandler.GetRelatedDownloadCenterPackages(category, subcategory, packageId));
        }
        [HttpPost("saveEntityProperties")]
        public IActionResult SaveEntityProperties([FromBody] DCSaveLookupEntityReq saveDCEntityReq)
        {
            return Ok(downloadCenterMessagesHandler.SaveEntityProperties(saveDCEntityReq));
        }
        [HttpPost("SaveReadmeContent")]
        public IActionResult SaveReadmeContent([FromBody] DCPackage dCPackage)
        {
            return Ok(downloadCenterMessagesHandler.SaveReadmeContent(dCPackage));
        }

        [HttpGet("syncDownloadCenterPackagesWithSearchServer")]
        public IActionResult SyncDownloadCenterPackagesWithSearchServer([FromQuery] bool force)
        {
            return Ok(downloadCenterMessagesHandler.SyncDownloadCenterPackagesWithSearchServer(force));
        }

        [HttpGet("File/ResultItemMetaData")]
        public IActionResult GetResultItemsMetaData([FromQuery] string aFileId,[FromQuery] string aFileOffset)
        {
            // ResultItemID and commcellNo are read from the query string by name rather than by
            // binding, defaulting to an empty string and 0.
            string resultItemID = GetConvertParameter<string>("ResultItemID", string.Empty, "GetResultItemsMetaData");
            int commcellNo = GetConvertParameter<int>("commcellNo", 0, "GetResultItemsMetaData");
            return Ok(downloadCenterMessagesHandler.GetResultItemsMetaData(aFileId, aFileOffset, resultItemID, commcellNo));
        }

        [HttpGet("GetDownloadCenterStatus")]
        public IActionResult GetDownloadCenterStatusAndInit()
        {
            return Ok(downloadCenterMessagesHandler.GetDownloadCenterStatusAndInit());
        }

        [HttpPost("ValidateNetworkShareRepository")]
        public IActionResult ValidateNetworkShareRepository([FromBody]DCPackageRepository req)
        {
            return Ok(downloadCenterMessagesHandler.ValidateNetworkShareRepository(req));
        }

        [HttpGet("GetDownloadCenterAnonymousEntities")]
        public IActionResult GetDownloadCenterAnonymousEntities()
        {
            return Ok(downloadCenterMessagesHandler.GetDownloadCenterAnonymousEntities());
        }

        /// <summary>
        /// Copies the request body into a MemoryStream and returns its bytes; ToArray makes a copy,
        /// so the array stays valid after the stream is disposed. Memory use grows with the size of
        /// the upload.
        /// </summary>
        private async Task<byte[]> GetRequestPayloadData()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                await Request.Body.CopyToAsync(ms);
                return ms.ToArray();
            }
        }
    }
}
