using ApiMsg;
using AppMsg;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.DM2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Net;
using System.Web;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// Every action forwards to EdiscoveryHandler and wraps the result in Ok, so the success path
    /// is always 200. Any other status comes from an exception thrown by the handler or by the
    /// check in SetEDiscoveryClientProperties, or from how a null value is formatted.
    /// </summary>
    public class EdiscoveryController : CVControllerBase
    {
        private readonly IServiceProvider provider;
        private EdiscoveryHandler ediscoveryHandler;

        /// <summary>
        /// The provider is kept so the actions that construct a fresh EdiscoveryHandler can do so.
        /// </summary>
        public EdiscoveryController(IServiceProvider provider) : base(provider)
        {
            this.provider = provider;
            // ASP.NET Core creates controllers per request, so this handler also lives for one
            // request only. Actions that build their own EdiscoveryHandler from the same provider
            // get a second instance within that request.
            ediscoveryHandler = new EdiscoveryHandler(provider);
        }

        #region Case Manager Routes

        [HttpGet("EDiscoveryClients/CaseManagerDetails/{clientId}")]
        public IActionResult GetCaseManagerClientProperties(int clientId)
        {
            // Builds a separate handler from the stored provider instead of using
            // ediscoveryHandler. Both come from the same provider.
            return Ok(new EdiscoveryHandler(provider).GetCaseManagerClientProperties(clientId));
        }

        [HttpGet("EDiscoveryClients/CaseManagerHolds/{caseId}")]
        public IActionResult GetCaseManagerHold(int caseId)
        {
            return Ok(new EdiscoveryHandler(provider).GetCaseManagerHold(caseId));
        }

        [HttpPost("EDiscoveryClients/CaseDefinitions")]
        public IActionResult CaseDefinitions([FromBody] IdaMsg.CMDefinitionReq definitionReq)
        {
            return Ok(new EdiscoveryHandler(provider).CaseDefinitions(definitionReq));
        }

        #endregion //Case Manager Routes
        /// <summary>
        /// A template starting with "/" is absolute and is not combined with any controller-level
        /// route prefix. The same holds for the "/V2/..." and "/EDiscoveryClients/..." routes
        /// below, while relative templates such as the ones above are combined.
        /// </summary>
        [HttpGet("/EntityExtractionRules")]
        public IActionResult GetEntityExtractionRulesSet([FromQuery] string propertyLevel = "", [FromQuery] bool getDisabled = false)
        {
            // The enum is read through GetConvertParameter under the name "propertyLevel", with
            // BACKUP_PLAN passed as the default value.
            ApiMsg.ListPropertyLevels internalPropertyLevel = GetConvertParameter<ApiMsg.ListPropertyLevels>("propertyLevel", 
                    ApiMsg.ListPropertyLevels.BACKUP_PLAN, "GetEntityExtractionRulesSet");
            return Ok(new EdiscoveryHandler(provider).GetEntityExtractionRulesSet(internalPropertyLevel, getDisabled));
        }
        #region Platform eDiscovery APIs

        /// <summary>
        /// Gets all Edicovery V1 Clients
        /// </summary>
        /// <param name="eDiscoverySubType">jocre, content, dlp, ediscovery, or Empty for all</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients")]
        public IActionResult GetEDiscoveryClients([FromQuery] string eDiscoverySubType)
        {
            return Ok(ediscoveryHandler.GetEDiscoveryClients(eDiscoverySubType));
        }

        /// <summary>
        /// Returns all associated data sources for the selected client
        /// </summary>
        /// <param name="clientId">subclient id of the client</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/{clientId}")]
        public IActionResult GetEDiscoveryClientProperties(int clientId)
        {
            return Ok(ediscoveryHandler.GetEDiscoveryClientProperties(clientId));
        }

        /// <summary>
        /// Returns the list of all the Index Spaces(Crawls)
        /// </summary>
        /// <param name="clientId">subclient id of the client</param>
        /// <param name="type">crawl type</param>
        /// <param name="datasourceId">datasource id</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Clients/{clientId}/Jobs")]
        public IActionResult EDiscoveryCrawl(int clientId, [FromQuery] int type, [FromQuery] int datasourceId, [FromQuery] int operation)
        {
            // Non-nullable int query parameters that are left out bind to 0. An omitted type,
            // datasourceId or operation therefore reaches the handler as 0 rather than causing an
            // error.
            return Ok(ediscoveryHandler.EDiscoveryCrawl(clientId, type, datasourceId, operation));
        }

        /// <summary>
        /// Returns crawl history for all crawls matching the criteria
        /// </summary>
        /// <param name="clientId">subclient id of the client</param>
        /// <param name="type">crawl type</param>
        /// <param name="datasourceid">datasource id</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Clients/{clientId}/Jobs/History")]
        public IActionResult EDiscoveryCrawlHistory(int clientId, [FromQuery] int type, [FromQuery] int datasourceId)
        {
            return Ok(ediscoveryHandler.EDiscoveryCrawlHistory(clientId, type, datasourceId));
        }

        /// <summary>
        /// Returns status of all crawls matching the criteria
        /// </summary>
        /// <param name="clientId">subclient id of the client</param>
        /// <param name="type">crawl type</param>
        /// <param name="datasourceid">datasource id</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Clients/{clientId}/Jobs/Status")]
        public IActionResult EDiscoveryStatus(int clientId, [FromQuery] int type, [FromQuery] int datasourceId)
        {
            return Ok(ediscoveryHandler.EDiscoveryStatus(clientId, type, datasourceId));
        }

        /// <summary>
        /// Gets the data source statistics
        /// </summary>
        /// <param name="id">subclient id of the client</param>
        /// <param name="type">content indexing type</param>
        /// <param name="start">index for the start message</param>
        /// <param name="count">Number of matching responses</param>
        /// <param name="search">search text, returns correspondingly matching data sources</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Datasources")]
        public IActionResult GetEDiscoveryDatasourceStats([FromQuery] int id, [FromQuery] int type, [FromQuery] int start, [FromQuery] int count, [FromQuery] string search)
        {
            // As with the crawl routes, an omitted id, type, start or count binds to 0, and an
            // omitted search is null.
            return Ok(ediscoveryHandler.GetEDiscoveryDatasourceStats(id, type, start, count, search));
        }

        /// <summary>
        /// Returns list of the Evidence Gathering Collections
        /// </summary>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Inventories")]
        public IActionResult ListInventories()
        {
            return Ok(ediscoveryHandler.ListInventories());
        }

        /// <summary>
        /// Gets Evidence Gathering Collection by Id
        /// </summary>
        /// <param name="inventoryId">ID of the Evidence Gathering Collection</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Inventories/{inventoryId}")]
        public IActionResult InventoryDetails(int inventoryId)
        {
            return Ok(ediscoveryHandler.InventoryDetails(inventoryId));
        }

        /// <summary>
        /// Gets the audit data for a provided entity based on the entity ID.
        /// The entity ID can be of a client, plan, datasource, subclient, or an eg collection.
        /// </summary>
        /// <param name="entityId">To fetch the audit data for entity according to the ID</param>
        /// <param name="entityType">entity enum that contains the  EG collection, client, datasource, plan, or subclient.</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Entities/{entityId}/Audit")]
        public IActionResult AuditById(int entityId, [FromQuery] int entityType)
        {
            return Ok(ediscoveryHandler.AuditById(entityId, entityType));
        }

        /// <summary>
        /// Returns the status of all the bulk jobs like file export, processing and workflow invocation
        /// </summary>
        /// <param name="entityId">To fetch the bulk status for an entity based on the ID</param>
        /// <param name="entityType">entity enum containing the EG Collection, task, client, or datasource</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Entities/{entityId}/Jobs")]
        public IActionResult GetBulkJobStatus(string entityId, [FromQuery] int entityType)
        {
            // entityId is taken as a string here, unlike the int entityId of AuditById. A
            // non-numeric route value is not rejected by binding and reaches the handler as text.
            return Ok(ediscoveryHandler.GetBulkJobStatus(entityId, entityType));
        }

        /// <summary>
        /// Check if an Analytics Engine(Index Server) with the sim package installed with text extraction role and status is ready
        /// SimPackage flag can accept any of the values defined in the list below available in common defines.
        /// 0 = No, 1 = Subscription, 2 = OCR, 4 = Visual Export, 8 = Convert, 12 = OCR & Visual Export, 30 = All
        /// </summary>
        /// <param name="simPackageId">sim package Id</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/IndexServers")]
        public IActionResult GetAllAnalyticsEngineWithSimPackageInstalledType([FromQuery] int simPackageId, [FromQuery] int appType = 0)
        {
            return Ok(ediscoveryHandler.GetAllAnalyticsEngineWithSimPackageInstalledType(simPackageId, appType));
        }

        /// <summary>
        /// Returns list of content sources that can be Evidence Gathering collection
        /// </summary>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Inventories/GetSupportedServers")]
        public IActionResult GetSupportedServers()
        {
            return Ok(ediscoveryHandler.GetSupportedServers());
        }

        /// <summary>
        /// API to get list of content sources which are archived
        /// </summary>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/ArchivedClients")]
        public IActionResult GetArchivedClients()
        {
            return Ok(ediscoveryHandler.GetArchivedClients());
        }

        /// <summary>
        /// Archives files for matching archiving rule 
        /// </summary>
        /// <returns></returns>
        [HttpPost("EDiscoveryClients/Archive")]
        public IActionResult Archive([FromBody] DM2ContentIndexingMsg.EdiscoveryArchiveReq request)
        {
            return Ok(ediscoveryHandler.ArchiveData(request));
        }

        /// <summary>
        /// Shares its path with the POST Archive action, and only the HTTP method decides which of
        /// the two runs. Both take the same EdiscoveryArchiveReq body.
        /// </summary>
        [HttpPut("EDiscoveryClients/Archive")]
        public IActionResult UpdateArchiveData([FromBody] DM2ContentIndexingMsg.EdiscoveryArchiveReq request)
        {
            return Ok(ediscoveryHandler.UpdateArchiveData(request));
        }

        /// <summary>
        /// Get Archiving Rules for an association Name
        /// </summary>
        /// <returns></returns>
        [HttpPost("EDiscoveryClients/GetArchivingSubclientForRule")]
        public IActionResult GetArchivingSubclientForRule([FromBody] DM2ContentIndexingMsg.EdiscoveryArchiveReq request)
        {
            return Ok(ediscoveryHandler.GetArchivingSubclientForRule(request));
        }

        /// <summary>
        /// Returns the list of all content sources matching the specified criteria
        /// </summary>
        /// <param name="datasourceType">type of the datasource</param>
        /// <param name="clientGroup">the group in which the client is present. Pass 0 for all the client groups.</param>
        /// <param name="offset">offset for where to fetch the clients. Use 0 for the first set, 1 for second and so on. For example, 
        /// if there are 10 clients and you specifiy offset as 0 and limit as 5, it fetches listing of the first 5 clients. 
        /// Then to fetch the second set of client, you need to specify offset as 1 and limit as 5                                 
        /// </param>
        /// <param name="limit">It specifies the number of clients to fetch from the offset</param>
        /// <param name="clientName">Matching/Search text for filtering specific client</param>
        /// <param name="clientGroupFilter">Filter data source based on the client group</param>
        /// <param name="sortBy">Column for which sorting is applied. 
        /// 0=clientName, 
        /// 1=clientGroup, 
        /// 2=archived, 
        /// 3=datasource type, 
        /// 4= plan,
        /// 5=documents(Inventories) 
        /// 6= data source(File Monitoring, OneDrive, and SharePoint) 
        /// 7= crawl type(File Monitoring, OneDrive, and SharePoint)
        /// </param>
        /// <param name="sortDir">Specifies the sorted order 
        /// 0=Ascending, 
        /// 1=Descending
        /// </param>
        /// <returns>return JSON with the list of clients</returns>
        [HttpGet("V2/EDiscoveryClients/Clients")]
        public IActionResult GetEdiscoveryClients()
        {
            // Paging, filter and sort values are read from the query through GetConvertParameter
            // rather than bound as action parameters. The second argument is the default passed
            // for each, so with no query string the handler is asked for offset 0, limit 0, sortBy
            // 0 and sortDir 0.
            string datasourceType = GetConvertParameter("datasourceType", "", "GetEdiscoveryClients");
            int clientGroup = GetConvertParameter("clientGroup", 0, "GetEdiscoveryClients");
            int offset = GetConvertParameter("offset", 0, "GetEdiscoveryClients");
            int limit = GetConvertParameter("limit", 0, "GetEdiscoveryClients");
            string clientName = GetConvertParameter("clientName", string.Empty, "GetEdiscoveryClients");
            int clientGroupFilter = GetConvertParameter("clientGroupFilter", 0, "GetEdiscoveryClients");
            int sortBy = GetConvertParameter("sortBy", 0, "GetEdiscoveryClients");
            // Per the summary above, sortDir 0 means ascending for this listing, while
            // GetEdiscoveryClientDetails documents 0 as descending. The same number sorts opposite
            // ways on the two routes.
            int sortDir = GetConvertParameter("sortDir", 0, "GetEdiscoveryClients");

            // The arguments are matched by position, and six of them are ints. Swapping two of
            // them, here or in the handler's signature, still compiles and silently sends a value
            // to the wrong field.
            return Ok(ediscoveryHandler.GetEdiscoveryClients(datasourceType, clientGroup, offset, limit, clientName, clientGroupFilter, sortBy, sortDir));
        }

        /// <summary>
        /// Returns all the associated data sources for the selected client
        /// </summary>
        /// <param name="clientId">subclient id of the client</param>
        /// <param name="includeDocCount">If set to true, returns the document count for the data source plus for the dependent data sources.</param>
        /// <param name="offset">offset for where to fetch the data sources. Use 0 for the first set, 1 for second and so on. For example if there are 10 data sources and you specifiy offset as 0 and limit as 5, it will fetch listing of the
        /// first 5 data sources. Then to fetch the second set of data sources, you need to sepcify offset as 1 and limit as 5 </param>
        /// <param name="limit">It specifies the number of data sources to fetch from the offset</param>
        /// <param name="datasourceType">type of the datasource</param>
        /// <param name="datasourceName">Specifies datasource name to filter datasources</param>
        /// <param name="planNameFilter">Filter datasources based on plan name</param>
        /// <param name="crawlTypeFilter">Specifies the crawl type to filter the datasources</param>
        /// <param name="sortDir">Specifies the sorted order 
        /// 0=Descending, 
        /// 1=Ascending
        /// </param>
        /// <param name="sortBy">Specifies the datasource sorting type.
        /// 0=None, 
        /// 1=Datasource name, 
        /// 2=Index Status, 
        /// 3=Error Items, 
        /// 4=Datasource server type, 
        /// 5=Filter Status, 
        /// 6=Export, 
        /// 7=Process status, 
        /// 8=Workflow Invocation status, 
        /// 9=Crawl Type,
        /// 10=User,
        /// 11=Plan Name,
        /// 12=Total Data Protected
        /// </param>
        /// <returns>return JSON with the list of clients</returns>
        [HttpGet("/V2/EDiscoveryClients/Clients/{clientId}")]
        public IActionResult GetEdiscoveryClientDetails(int clientId, [FromQuery] int includeDocCount)
        {
            // includeDocCount is bound as an int, so callers send 1 or 0. A value such as "true"
            // does not bind to int.
            int offset = GetConvertParameter("offset", 0, "GetEdiscoveryClientDetails");
            int limit = GetConvertParameter("limit", 0, "GetEdiscoveryClientDetails");
            string datasourceType = GetConvertParameter("datasourceType", "", "GetEdiscoveryClientDetails");
            string datasourceName = GetConvertParameter("datasourceName", string.Empty, "GetEdiscoveryClientDetails");
            string planNameFilter = GetConvertParameter("planNameFilter", string.Empty, "GetEdiscoveryClientDetails");
            string crawlTypeFilter = GetConvertParameter("crawlTypeFilter", string.Empty, "GetEdiscoveryClientDetails");
            int sortBy = GetConvertParameter("sortBy", 0, "GetEdiscoveryClientDetails");
            int sortDir = GetConvertParameter("sortDir", 0, "GetEdiscoveryClientDetails");

            // The same positional rule applies. offset, limit, sortBy and sortDir are all ints,
            // and the four filters are all strings. Their order must follow the handler's
            // parameter list exactly, because the compiler only checks types.
            return Ok(ediscoveryHandler.GetEdiscoveryClientDetails(clientId, includeDocCount, offset, limit, datasourceType, datasourceName,
                planNameFilter, crawlTypeFilter, sortBy, sortDir));
        }

        /// <summary>
        /// Gets the client group details.
        /// </summary>
        /// <param name="clientGroupId">The client group identifier.</param>
        /// <param name="includeDocCount">If set to true, returns the document count of groups of clients .</param>
        /// <returns>CVActionResult.</returns>
        [HttpGet("/V2/EDiscoveryClients/ClientGroups/{clientGroupId}")]
        public IActionResult GetEdiscoveryClientGroupDetails(int clientGroupId, [FromQuery] int includeDocCount)
        {
            return Ok(ediscoveryHandler.GetEdiscoveryClientGroupDetails(clientGroupId, includeDocCount));
        }

        /// <summary>
        /// Gets a list of all the matching data sources
        /// </summary>
        /// <param name="datasourceId">datasource id</param>
        /// <param name="coreId">index id</param>
        /// <param name="type">type of the index</param>
        /// <param name="summary">if set to 1 it returns just the datasource names</param>
        /// <param name="handlersonly">datasource id of the datasources simp worker role</param>
        /// <param name="ignoreFedSearch">discovered instances for content sources</param>
        /// <param name="edit">true if attempting to edit data sources</param>
        /// <returns></returns>
        [HttpGet("/V2/EDiscoveryClients/Datasources")]
        public IActionResult GetDataSources([FromQuery] uint datasourceId, [FromQuery] uint coreId, [FromQuery] uint type, [FromQuery] uint summary)
        {
            // These three flags stay raw strings with "" as the default. No boolean parsing
            // happens here, so what counts as set is left to the handler.
            string handlersonly = GetConvertParameter("handlersonly", "", "GetDataSources");
            string ignoreFedSearch = GetConvertParameter("ignoreFedSearch", "", "GetDataSources");
            string edit = GetConvertParameter("edit", "", "GetDataSources");
            // Each uint is cast to int without a check. In C#'s default unchecked context, a value
            // above int.MaxValue wraps to a negative number, so datasourceId=4294967295 reaches
            // the handler as -1. Negative query values do not bind to uint in the first place.
            return Ok(ediscoveryHandler.GetDataSources((int)datasourceId, (int)coreId, (int)type, (int)summary, handlersonly, ignoreFedSearch, edit));
        }

        /// <summary>
        /// Absolute route because of the leading "/", unlike the relative "EDiscoveryClients/..."
        /// routes in this controller.
        /// </summary>
        [HttpGet("/EDiscoveryClients/ArchivingDatasources")]
        public IActionResult GetArchAssociatedDatasources()
        {
            return Ok(ediscoveryHandler.GetArchAssociatedDatasources());
        }
        [HttpGet("/EDiscoveryClients/ArchivingDatasources/{DatasourceId}")]
        public IActionResult GetArchivingSubclientsInfo(int DatasourceId)
        {
            return Ok(ediscoveryHandler.GetArchivingSubclientsInfo(DatasourceId));
        }


        /// <summary>
        /// Returns the summary of the dashboard
        /// </summary>
        /// <param name="summaryType">summary type, values can be content/inventory</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/{summaryType}/Summary")]
        public IActionResult GetEDiscoverySummary(string summaryType)
        {
            // summaryType is whatever the route segment holds. Nothing here limits it to content
            // or inventory before it reaches the handler.
            return Ok(ediscoveryHandler.getEDiscoverySummary(summaryType));
        }

        /// <summary>
        /// Returns the list of requests based on the status
        /// </summary>
        /// <param name="statusType">request status can be failed/not started</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/RequestManager/{statusType}")]
        public IActionResult GetRequestList(string statusType)
        {
            // statusType is passed through as any string. Nothing here restricts it to the listed
            // statuses.
            return Ok(ediscoveryHandler.getRequestList(statusType));
        }

        /// <summary>
        /// Returns the list of Analytics engines
        /// </summary>
        /// <param name="getStatsByRole">if we need stats by role send it as 1 else 0 and no need to send description </param>
        /// <param name="indexServerClientId">index server client id to get the status of the index server </param>
        /// <returns></returns>
        [HttpGet("IndexServerNodes/UsageStats")]
        public IActionResult GetIndexServerNodeStats()
        {
            int getStatsByRole = GetConvertParameter("getStatsByRole", 0, "GetIndexServerNodeStats");
            int indexServerClientId = GetConvertParameter("indexServerClientId", 0, "GetIndexServerNodeStats");
            // Any positive getStatsByRole turns stats-by-role on. Zero or a negative number gives
            // false, as does the 0 passed as the default. For example, 2 gives true and -1 gives
            // false.
            return Ok(ediscoveryHandler.GetIndexServerNodeStats(getStatsByRole > 0, indexServerClientId));
        }

        /// <summary>
        /// Returns the proxy role of the client which can be used to configure the worker proxy
        /// </summary>
        /// <param name="clientId">sub client id or the plan id</param>
        /// <param name="filerName">filerName</param>
        /// <param name="pseudoClient">true if the client is pseudo client and not backup client</param>
        /// <returns></returns>
        [HttpGet("EDiscoveryClients/Clients/{clientId}/FileMonitoring/{filerName}/ProxyRole")]
        public IActionResult GetProxyRole(int clientId, string filerName, [FromQuery] bool pseudoClient = false)
        {
            // pseudoClient is false when the query omits it, and filerName is a single route
            // segment.
            return Ok(ediscoveryHandler.GetProxyRole(clientId, filerName, pseudoClient));
        }
        /// <summary>
        /// Validates the archive office 365 rule configured
        /// </summary>
        /// <param name="subClientId">sub Client id for the GetArchivingRuleForOffice365</param>
        /// <returns></returns>
        [HttpGet("/EDiscoveryClients/Subclient/{subClientId}/ArchiveRule")]
        public IActionResult GetArchiveRule(int subClientId)
        {
            return Ok(ediscoveryHandler.GetArchiveRule(subClientId));
        }

        #endregion

        #region POST, PUT, DELETE operations

        /// <summary>
        /// Creates Edisovery V1 task
        /// </summary>
        /// <param name="request">Request containing the task configuration details</param>
        /// <returns></returns>
        [HttpPost("EDiscoveryClient/ConfigureTask")]
        public IActionResult ConfigureEDiscoveryTask([FromBody] WebReportMsg.EDiscoveryCreateTaskReq request)
        {
            return Ok(ediscoveryHandler.ConfigureEDiscoveryTask(request));
        }

        /// <summary>
        /// Creates Edisovery task
        /// </summary>
        /// <param name="request">Request containing the task configuration details</param>
        /// <returns>returns the create task response with task id</returns>
        [HttpPost("EDiscoveryClient/CreateTask")]
        public IActionResult CreateEDiscoveryTask([FromBody] WebReportMsg.EDiscoveryCreateTaskReq request)
        {
            return Ok(ediscoveryHandler.CreateEDiscoveryTask(request));
        }

        /// <summary>
        /// Creates client with the specified configuration
        /// </summary>
        /// <param name="request">Client details</param>
        /// <returns></returns>
        [HttpPost("EDiscoveryClients/Clients")]
        public IActionResult CreateEdiscoveryClient([FromBody] CreatePseudoClientRequest request)
        {
            return Ok(ediscoveryHandler.CreateEdiscoveryClient(request));
        }

        /// <summary>
        /// Creates the data source
        /// </summary>
        /// <param name="request">json of the data source</param>
        /// <returns></returns>
        [HttpPost("EDiscoveryClients/Datasources")]
        public IActionResult CreateEDiscoveryDatasource([FromBody] DM2ContentIndexingMsg.ClientDatasource request)
        {
            return Ok(ediscoveryHandler.CreateEDiscoveryDatasource(request));
        }

        /// <summary>
        /// Exports files based on the index status
        /// </summary>
        /// <param name="taskId">taskId</param>
        /// <returns>returns true if the exporitng the files process started else false</returns>
        [HttpPost("EDiscoveryClients/Tasks/{taskId}/Documents/Export")]
        public IActionResult ExportByTaskId(string taskId)
        {
            // Ok always answers 200. A false result from the handler (export not started) arrives
            // as a 200 whose body is false, so callers must read the body, not the status.
            return Ok(ediscoveryHandler.ExportByTaskId(taskId));
        }

        /// <summary>
        /// Inventories files based on the filter status
        /// </summary>
        /// <param name="taskId">taskId</param>
        /// <returns>returns true if the process document process started successfully else false</returns>
        [HttpPost("EDiscoveryClients/Tasks/{taskId}/Documents/Process")]
        public IActionResult ProceedByTaskId(string taskId)
        {
            // As with export, a false result still comes back with status 200.
            return Ok(ediscoveryHandler.ProceedByTaskId(taskId));
        }

        /// <summary>
        /// Invokes workflows configured for a task
        /// </summary>
        /// <param name="taskId">taskId for which the workflow needs to be invoked</param>
        /// <returns>returns true if the  process document process started successfully else false</returns>
        [HttpPost("EDiscoveryClients/Tasks/{taskId}/Workflows")]
        public IActionResult InvokeWorkflow(string taskId)
        {
            // As with export, a false result still comes back with status 200.
            return Ok(ediscoveryHandler.InvokeWorkflow(taskId));
        }

        /// <summary>
        /// Creates the evidence gathering collection
        /// </summary>
        /// <param name="request">inventory info</param>
        /// <returns></returns>
        [HttpPost("EDiscoveryClients/Inventories")]
        public IActionResult CreateInventoryV2([FromBody] ApiMsg.InventoryInfo request)
        {
            return Ok(ediscoveryHandler.CreateInventoryV2(request));
        }

        /// <summary>
        /// Browses the Evidence Gathering Collection's assets
        /// </summary>
        /// <param name="inventoryId">Evidence Gathering Collection Id</param>
        /// <param name="request">browse request</param>
        /// <returns></returns>
        [HttpPost("EDiscoveryClients/Inventories/{inventoryId}/Assets/Browse")]
        public IActionResult BrowseAsset(int inventoryId, [FromBody]DM2ContentIndexingMsg.EDiscoveryBrowseReq request)
        {
            return Ok(ediscoveryHandler.BrowseAsset(inventoryId, request));
        }

        /// <summary>
        /// Adds user/group to the task
        /// </summary>
        /// <param name="request">user security request</param>
        /// <param name="appType">application type it could be content or evidence gathering collection</param>
        /// <returns></returns>
        [HttpPost("EDiscoveryClients/Security")]
        public IActionResult EditSecurity([FromBody] AppMsg.UpdateSecurityAssociationRequest request)
        {
            // appType comes from the query string, not the body, and 0 is the default passed when
            // it is absent.
            int appType = GetConvertParameter("appType", 0, "EditSecurity");
            return Ok(ediscoveryHandler.EditSecurity(request, appType));
        }

        /// <summary>
        /// Performs crawl operations for the provided data source
        /// </summary>
        /// <param name="request">crawl operation request</param>
        /// <returns>returns the job id of the crawl job if the crawl request was launched successfully else null</returns>
        [HttpPost("EDiscoveryClients/Datasources/Actions")]
        public IActionResult PerformEDiscoveryActionLaunchTask([FromBody] AppMsg.EDiscoveryActionReq request)
        {
            // With the default MVC output formatters, a null value given to Ok is written as 204
            // No Content. A crawl that did not launch therefore shows up as an empty 204 rather
            // than a 200 carrying a job id.
            return Ok(ediscoveryHandler.PerformEDiscoveryActionLaunchTask(request));
        }

        /// <summary>
        /// Creates an index request for refresh/recrawl
        /// </summary>
        /// <param name="request">crawl operation request</param>
        /// <returns>returns true if request was created successfully, else false</returns>
        [HttpPost("EDiscoveryClients/Datasources/Actions/Requests")]
        public IActionResult PerformEDiscoveryRequest([FromBody] AppMsg.EDiscoveryActionReq request)
        {
            return Ok(ediscoveryHandler.PerformEDiscoveryRequest(request));
        }

        /// <summary>
        /// Adds Object Store Assets
        /// </summary>
        /// <param name="inventoryId">Evidence Gathering Collection Id</param>
        /// <param name="request">object store add request</param>
        /// <returns></returns>
        [HttpPost("EDiscoveryClients/Inventories/{inventoryId}/Assets/ObjectStores")]
        public IActionResult AddObjectStoreAssets(int inventoryId, [FromBody]AppMsg.CreatePseudoClientRequest request)
        {
            return Ok(ediscoveryHandler.AddObjectStoreAssets(inventoryId, request));
        }

        /// <summary>
        /// Asynchronously generates the reports requested in the input if there are any failures/not started request entries 
        /// from the eDiscovery Request Manager index
        /// </summary>
        /// <param name="inputMessage"> CommCell connection parameters detailing list of reports that are required for this CommCell</param>
        /// <returns>success message</returns>
        [HttpPost("EDiscoveryClients/RequestManager/RetryAction")]
        public IActionResult RetryRequestManagerAction([FromBody] WebReportMsg.GetCommcellProfileReq inputMessage)
        {
            return Ok(ediscoveryHandler.RetryRequestManagerAction(inputMessage));
        }

        /// <summary>
        /// Sets the client properties
        /// </summary>
        /// <param name="clientId">subclient id or the plan id based on whether the client is backup client or not</param>
        /// <param name="request">properties that should be set</param>
        /// <returns></returns>
        [HttpPut("EDiscoveryClients/{clientId}")]
        public IActionResult SetEDiscoveryClientProperties(int clientId, [FromBody] AppMsg.SetEDiscoveryClientPropertiesRequest request)
        {
            // A missing body, or one without eDiscoveryClientProp, is rejected with 400 and code
            // 447 before the handler runs. The handler can therefore read
            // request.eDiscoveryClientProp without a null test. The other actions in this
            // controller pass their body through without such a check.
            if (request == null || request.eDiscoveryClientProp == null)
                throw new HandlerException(HttpStatusCode.BadRequest, "Payload is empty or Not enough information. Please provide a valid Request", 447);
            return Ok(ediscoveryHandler.SetEDiscoveryClientProperties(clientId, request));
        }

        /// <summary>
        /// Edits the data source
        /// </summary>
        /// <param name="request">data source json</param>
        /// <returns></returns>
        [HttpPut("EDiscoveryClients/Datasources")]
        public IActionResult EditEDiscoveryDatasource([FromBody] DM2ContentIndexingMsg.ClientDatasource request)
        {
            // Same path as the POST create and the DELETE action, and only the method tells them
            // apart. The delete takes its ids from the query string instead of a body.
            return Ok(ediscoveryHandler.EditEDiscoveryDatasource(request));
        }

        /// <summary>
        /// Updates file status
        /// </summary>
        /// <param name="datasourceId">datasourceId of the documents</param>
        /// <param name="request">request containing the changes that to be updated</param>
        /// <returns>returns the count of the updated documents</returns>
        [HttpPut("EDiscoveryClients/Datasources/{datasourceId}/Documents")]
        public IActionResult UpdateDocuments(string datasourceId, [FromBody] AppMsg.CVCentralIndexItemReq request)
        {
            return Ok(ediscoveryHandler.UpdateDocuments(datasourceId, request));
        }

        /// <summary>
        /// Updates the task configuration
        /// </summary>
        /// <param name="taskId">taskId</param>
        /// <param name="request">request containing the list of configuration to set on the task</param>
        /// <returns>returns the task id on success, else an exception is thrown</returns>
        [HttpPut("EDiscoveryClients/Tasks/{taskId}/Documents")]
        public IActionResult UpdateTask(string taskId, [FromBody] AppMsg.NameValueMaps request)
        {
            // This path is also used by DELETE in DeleteByTaskId. The method alone selects the
            // action, so a DELETE sent here deletes documents instead of updating the task.
            return Ok(ediscoveryHandler.UpdateTask(taskId, request));
        }

        /// <summary>
        /// Updates evidence gathering collection
        /// </summary>
        /// <param name="request">inventory fields that needs to be updated such as name, notes, adding assets and removing assets</param>
        /// <returns></returns>
        [HttpPut("EDiscoveryClients/Inventories")]
        public IActionResult EditInventory([FromBody] ApiMsg.InventoryInfo request)
        {
            return Ok(ediscoveryHandler.EditInventory(request));
        }

        /// <summary>
        /// Remove assets from the evidence gathering collection
        /// </summary>
        /// <param name="request">remove assets request</param>
        /// <returns>returns remove assets response</returns>
        [HttpPut("EDiscoveryClients/Inventories/{inventoryId}/Assets")]
        public IActionResult RemoveAssets(int inventoryId, [FromBody] ApiMsg.InventoryInfo request)
        {
            // inventoryId comes from the route while the body is a full InventoryInfo. Both are
            // passed to the handler unchanged.
            return Ok(ediscoveryHandler.RemoveAssets(inventoryId, request));
        }

        /// <summary>
        /// This route deletes the specified client. The client's backup data is also cleaned up.
        /// Use the client properties page to ID the client. From here, you can also click
        /// the hyperlink to delete the client.
        /// A confirmation message is displayed before deleting the client, so click
        /// Back if you want to abort the dialog.
        /// </summary>
        /// <param name="clientId">subClient Id for a client or plan Id for pseudo client</param>
        /// <returns></returns>        
        [HttpDelete("EDiscoveryClients/Clients/{clientId}")]
        public IActionResult EDiscoveryDeleteClient(int clientId)
        {
            // No confirmation step exists at this endpoint. The first DELETE request goes straight
            // to the handler, which per the summary also cleans up the client's backup data.
            return Ok(ediscoveryHandler.EDiscoveryDeleteClient(clientId));
        }

        /// <summary>
        /// Deletes task with supplied task Id
        /// </summary>
        /// <param name="taskId">taskId of the task that needs to be deleted</param>
        /// <returns>returns task data on success, else exception</returns>
        [HttpDelete("EDiscoveryClients/Tasks/{taskId}")]
        public IActionResult DeleteTask(string taskId)
        {
            return Ok(ediscoveryHandler.DeleteTask(taskId));
        }

        /// <summary>
        /// Deletes documents matching the task's filter criteria.
        /// </summary>
        /// <param name="taskId">taskId whose documents are to be deleted</param>
        /// <returns>returns taskId</returns>
        [HttpDelete("EDiscoveryClients/Tasks/{taskId}/Documents")]
        public IActionResult DeleteByTaskId(string taskId)
        {
            return Ok(ediscoveryHandler.DeleteByTaskId(taskId));
        }

        /// <summary>
        /// Deletes the data source
        /// </summary>
        /// <param name="clientId">client id of the data source</param>
        /// <param name="datasourceId">data source id</param>
        /// <returns></returns>
        [HttpDelete("EDiscoveryClients/Datasources")]
        public IActionResult DeleteEDiscoveryDatasource([FromQuery] int clientId, [FromQuery] int datasourceId)
        {
            // Both ids come from the query string, and an omitted one binds to 0.
            return Ok(ediscoveryHandler.DeleteEDiscoveryDatasource(clientId, datasourceId));
        }

        /// <summary>        
        /// Deletes the selected Evidence Gathering Collection and its retrival jobs if there are any.
        /// A confirmation message is displayed before deleting the Evidence Gathering Collection, so click
        /// Back if you want to abort the dialog.
        /// </summary>
        /// <param name="inventoryId">Id of the Evidence Gathering Collection that you want to delete</param>
        /// <returns></returns>
        [HttpDelete("EDiscoveryClients/Inventories/{inventoryId}")]
        public IActionResult DeleteInventory(int inventoryId)
        {
            // As with client deletion, nothing here asks for confirmation. The first DELETE
            // request reaches the handler directly.
            return Ok(ediscoveryHandler.DeleteInventory(inventoryId));
        }

        #endregion
    }
}
