/*
 * Routes cloud and index-server administration requests to DM2CloudOperations. These cover
 * creating, reconfiguring, modifying and deleting clouds, updating roles and nodes, listing cloud
 * clients, paging laptop backup history, syncing schemas and scaling index servers. The
 * constructor reads the caller's user id and locale from the web session once. Every action except
 * the three schema-sync ones passes both values to the handler; those three pass only the user id,
 * plus either a forceSync flag or a host. Each action builds a fresh DM2CloudOperations and wraps
 * its result in a 200 OK.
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
using GALLANIX.WebServer.Handlers ;

using Dashboard;
using ApiMsg;
using AppMsg;
using JobManagerMsg;


namespace GALLANIX.WebServer.Controllers
{
    public class CloudOperationsController : CVControllerBase
    {
        /// <summary>
        /// These stay 0 until the constructor fills them from the session, and every action reads
        /// them rather than the session.
        /// </summary>
        private int LoggedInUserId = 0;
        private int CurrentLocaleId = 0;

        public CloudOperationsController(IServiceProvider provider) : base(provider)
        {
            System.Guid loggedInUserGuid;
            string userName;
            // The GUID and user name outputs are required by the call's signature but discarded;
            // only the numeric id is kept, written straight into the field.
            this.WebSessionInfo.GetLoggedInUserInfo(out loggedInUserGuid, out this.LoggedInUserId, out userName);
            this.CurrentLocaleId = this.WebSessionInfo.LocaleId; 
        }


        #region  Cloud Operations

        [HttpPost("cloud/create")]
        public IActionResult CreateCloud([FromBody] CloudInfo reqObj)
        {
            return this.Ok(new Handlers.DM2CloudOperations().CreateCloud(reqObj, LoggedInUserId, this.CurrentLocaleId));
        }

        [HttpPost("cloud/reconfigure")]
        public IActionResult ReConfigureCloud([FromBody] CloudInfo reqObj)
        {
            return this.Ok(new Handlers.DM2CloudOperations().ReConfigureCloud(reqObj, LoggedInUserId, this.CurrentLocaleId));
        }

        [HttpPost("cloud/modify")]
        public IActionResult UpdateCloud([FromBody] CloudInfo reqObj)
        {
            return this.Ok(new Handlers.DM2CloudOperations().UpdateCloud(reqObj, LoggedInUserId, this.CurrentLocaleId));
        }

        [HttpPost("cloud/delete")]
        public IActionResult DeleteCloud([FromBody] CloudInfo reqObj)
        {
            return this.Ok(new Handlers.DM2CloudOperations().DeleteCloud(reqObj, LoggedInUserId, this.CurrentLocaleId));
        }

        [HttpPost("cloud/role/update")]
        public IActionResult UpdateRole([FromBody] RoleOperation reqObj)
        {
            return this.Ok(new Handlers.DM2CloudOperations().UpdateRole(reqObj, LoggedInUserId, this.CurrentLocaleId));
        }

        [HttpPost("cloud/node/update")]
        public IActionResult UpdateNode([FromBody] NodeOperation reqObj)
        {
            return this.Ok(new Handlers.DM2CloudOperations().UpdateNode(reqObj, LoggedInUserId, this.CurrentLocaleId));
        }

        [HttpGet("cloud/clients/{serverType}")]
        public IActionResult GetCloudClients(int serverType)
        {
            bool includeConfigured = this.GetConvertParameter<bool>("includeConfigured", false);
            return this.Ok(new Handlers.DM2CloudOperations().GetCloudClients(serverType, includeConfigured, LoggedInUserId, this.CurrentLocaleId));
        }


        /// <summary>
        /// The leading slash makes this template absolute. Paging and filtering come from query
        /// parameters with these fallbacks: numDays 90, ascending sort, pageSize 25, offset 0,
        /// commcellId 2 and includeSynthFull true.
        /// </summary>
        [HttpGet ("/cloud/laptop/client/{clientId}/backup")]
        public IActionResult GetCloudLaptopBackupHistory(int  clientId)
        {
            int numDays = this.GetConvertParameter<int>("numDays", 90);
            SortDir sortDirection = this.GetConvertParameter<SortDir>("sortDirection", SortDir.ASC);
            int pageSize = this.GetConvertParameter<int>("pageSize", 25);
            int offset = this.GetConvertParameter<int>("offset", 0);
            int commcellId = this.GetConvertParameter<int>("commcellId", 2);
            bool includeSynthFull = this.GetConvertParameter<bool>("includeSynthFull", true);
            return this.Ok(new GALLANIX.WebServer.Handlers.DM2CloudOperations().GetCloudLaptopBackupHistory(clientId, numDays, sortDirection, pageSize, offset, commcellId, includeSynthFull, LoggedInUserId, this.CurrentLocaleId));
        }

        [HttpPost("cloud/schema/sync/{datasourceId}")]
        public IActionResult SyncSchemaByDSId(int datasourceId)
        {
            bool forceSync = this.GetConvertParameter<bool>("forceSync", false);
            // forceSync falls back to false when the query omits it.
            return this.Ok(new Handlers.DM2CloudOperations().SyncSchemaByDSId(datasourceId, LoggedInUserId, forceSync));
        }

        /// <summary>
        /// Performs the same kind of sync as the POST route above, but addresses it by cloud id and
        /// collection name and is reachable with GET.
        /// </summary>
        [HttpGet("cloud/schema/sync/{cloudId}/{collection}")]
        public IActionResult SyncSchema(int cloudId, string collection )
        {
            bool forceSync = this.GetConvertParameter<bool>("forceSync", false);
            return this.Ok(new Handlers.DM2CloudOperations().SyncSchema(cloudId, collection, LoggedInUserId, forceSync));
        }


        [HttpGet("cloud/internal/schema/sync/{datasourceId}")]
        public IActionResult DevSyncSchema(int datasourceId )
        {
            // No fallback value is given here, unlike every other parameter read in this
            // controller, so a missing url reaches the handler as whatever GetConvertParameter
            // returns by default.
            string host = this.GetConvertParameter<string>("url"); 
            return this.Ok(new Handlers.DM2CloudOperations().DevSyncSchema(datasourceId, host, LoggedInUserId));
        }

        #endregion Cloud Operations


        #region  Index server operations 

        [HttpPost("indexserver/configure")]
        public IActionResult ConfigureClusterIndexServer([FromBody] IndexServerInfo reqObj)
        {
            return this.Ok(new Handlers.DM2CloudOperations().ConfigureClusterIndexServer(reqObj, LoggedInUserId, CurrentLocaleId));
        }


        /// <summary>
        /// This single-name form passes the literal "0" as the node name to the shared handler
        /// method; the overload below takes the node name from the route instead.
        /// </summary>
        [HttpPost("Cloud/IndexServer/{indexServerClientName}/Action/StartJob")]
        public IActionResult ScaleIndexOperation(string indexServerClientName)
        {
            return this.Ok(new Handlers.DM2CloudOperations().ScaleIndexOperation(indexServerClientName, "0", LoggedInUserId, CurrentLocaleId));
        }

        /// <summary>
        /// Both overloads share one method name; ASP.NET Core tells them apart by route template,
        /// since the extra segment makes the two templates distinct.
        /// </summary>
        [HttpPost("Cloud/IndexServer/{indexServerClientName}/{nodeClientName}/Action/StartJob")]
        public IActionResult ScaleIndexOperation(string indexServerClientName, string nodeClientName)
        {
            return this.Ok(new Handlers.DM2CloudOperations().ScaleIndexOperation(indexServerClientName, nodeClientName, LoggedInUserId, CurrentLocaleId));
        }

        #endregion Index server operations
    }
}
