/*
 * Exposes a data cube web API in which each action gathers route values, query parameters, headers
 * or the request body and hands them to a shared SeaMessagesHandler, then wraps that handler's
 * result as the HTTP response. Most actions return the handler's value through Ok, but the search
 * actions that produce a DcubeSearchResp go through ReturnSearchResp, which turns an error code
 * into a matching HTTP status. Several POST actions read the raw body as text themselves rather
 * than relying on model binding, so callers can send any text. The two upload actions read the
 * body as bytes and pass it to a fresh SeaUploadMessages instead of the shared handler.
 * TagSearchResults reshapes its bound request into search JSON and comma-joined id lists before
 * calling the handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AppMsg;
using com.pelvevel.biz.sea;
using GALLANIX.WebServer.Handlers.CVRESTProxy;
using GALLANIX.WebServer.Handlers.DM2;
using GALLANIX.WebServer.Models;
using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Utils;
using CVWebControllerBase;
using DM2ContentIndexingMsg;
using DM2WebLib.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SystemConfigInfo;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// Thin controller over SeaMessagesHandler: every action delegates its real work to the
    /// handler, and most hold no logic beyond choosing defaults for missing parameters and picking
    /// how the result is written back.
    /// </summary>
    public class SeaMessages : CVControllerBase
    {
        /// <summary>
        /// Fallback for the applyExtendedFileSecurity parameter in the dynamic federated search,
        /// schema and export actions, so extended file security is applied unless a caller asks for
        /// false; PerformGlobalSearch passes true directly and does not read this field.
        /// </summary>
        private static readonly bool ExtendedSecurityDefault = true;

        /// <summary>
        /// Set once in the constructor and used by almost every action; the upload actions are the
        /// exception and create their own SeaUploadMessages.
        /// </summary>
        private SeaMessagesHandler seaMessagesHandler { get; }

        public SeaMessages(IServiceProvider provider) : base(provider)
        {
            // A new handler is created for each controller instance, and ASP.NET Core normally
            // builds a controller per request, so no handler state is shared between requests
            // through this property.
            seaMessagesHandler = new SeaMessagesHandler();
        }

        [HttpPost("dcube/globalfilesearch")]
        public async Task<IActionResult> PerformGlobalSearch()
        {
            // requestBody stays null and searchRequest stays null when the body is empty, which
            // makes every later field fall back to its default.
            string requestBody = null;
            DCubeDataContract.DCubeSearchRequest searchRequest = null;
            // The StreamReader owns Request.Body and closes it when disposed, so the body has to
            // be read completely inside this block and cannot be read again later in the action.
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }
            // Deserialization is skipped for an empty body, because there is nothing to parse; a
            // body that is not valid JSON for DCubeSearchRequest makes JsonConvert throw here.
            if (!string.IsNullOrEmpty(requestBody))
            {
                this.Logger.Write(Severity.Verbose, $"Deserializing request body: [{requestBody}]", nameof(PerformGlobalSearch), 48);
                searchRequest = JsonConvert.DeserializeObject<DCubeDataContract.DCubeSearchRequest>(requestBody);
                this.Logger.Write(Severity.Information, "Deserializing succeeded.", nameof(PerformGlobalSearch), 50);
            }
            // Each missing or empty field gets a default, and the null-conditional accesses keep
            // this safe when no body was sent. For a body of {"entityId":"42"} the values become
            // dSType 0, entityType "3", entityId "42" and handler "default"; an empty body gives
            // 0, "3", "all" and "default".
            int dSType = searchRequest?.dataSourceTypeId ?? 0;
            string entityType = string.IsNullOrEmpty(searchRequest?.entityType) ? "3" : searchRequest.entityType;
            string entityId = string.IsNullOrEmpty(searchRequest?.entityId) ? "all" : searchRequest.entityId;
            string handler = string.IsNullOrEmpty(searchRequest?.handler) ? "default" : searchRequest.handler;
            // The raw body text goes to the handler as well as the fields taken from it, so the
            // handler sees every search parameter the caller sent. Extended file security and the
            // following flag are both fixed to true here instead of coming from query parameters
            // as they do on the dynamic federated routes.
            SeaMessagesHandler.DcubeSearchResp searchResp = this.seaMessagesHandler.PerformDynamicFederatedSearch(entityType, entityId, handler, dSType, true, true, requestBody, false);
            // Unlike the other search actions, this one does not use ReturnSearchResp: a null
            // response or an error both come back with status 200, carrying the response text or
            // an empty string, and ErrorInfo is not sent.
            return Ok(searchResp?.Response ?? String.Empty);
        }

        /// <summary>
        /// POST form of the dynamic federated search; entity type, entity id and handler come from
        /// the route, and the body carries the search input.
        /// </summary>
        [HttpPost("dcube/dynamicfederated/{entityType}/{entityId}/{handler}")]
        public async Task<IActionResult> PerformDynamicFederatedSearch(string entityType, string entityId, string handler)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            // Each GetConvertParameter call is given the parameter name, the value to use when it
            // is absent and the calling action's name; datasourceType falls back to 0.
            int datasourceType = GetConvertParameter<int>("datasourceType", 0, nameof(PerformDynamicFederatedSearch));
            bool applyExtendedFileSecurity = GetConvertParameter<bool>("applyExtendedFileSecurity", ExtendedSecurityDefault, nameof(PerformDynamicFederatedSearch));
            bool isVirtualServerData = GetConvertParameter<bool>("isVirtualServerData", false, nameof(PerformDynamicFederatedSearch));

            // The result goes through ReturnSearchResp, so a handler error becomes an HTTP error
            // status with the error details as the body.
            return ReturnSearchResp(this.seaMessagesHandler.PerformDynamicFederatedSearch(entityType, entityId, handler, datasourceType, applyExtendedFileSecurity, isVirtualServerData, requestBody, false));
        }

        /// <summary>
        /// Applies or removes tags on search results: it turns the bound request into the text
        /// forms the handler expects, which are search JSON, comma-joined entity ids and
        /// comma-joined tag ids.
        /// </summary>
        [HttpPost("dcube/tagitems")]
        public IActionResult TagSearchResults([FromBody]SETaggingRequest request)
        {
            // Any operation type other than OperationAdd is logged as removing tags; this line
            // reads request.opType, so it runs only on a request that was bound.
            this.Logger.Write(Severity.Critical, $"Request received for {(request.opType == CommonMsg.OperationType.OperationAdd ? "applying" : "removing")} tags", nameof(TagSearchResults), 86);
            string searchInputJson = null;
            // The search JSON is built only when at least one search parameter is present;
            // otherwise searchInputJson stays null and the handler gets no search input.
            if(request.searchRequest?.searchParams?.Count > 0)
            {
                this.Logger.Write(Severity.Information, $"Converting # {request.searchRequest.searchParams.Count} entries in data cube search request into expected format.", nameof(TagSearchResults), 90);
                DCubeDataContract.DCubeSearchRequest searchInput = new DCubeDataContract.DCubeSearchRequest()
                {
                    searchParams = new List<DCubeDataContract.NameValuePair>()
                };
                // Each incoming parameter is copied from its name/value form into the key/value
                // NameValuePair form of DCubeSearchRequest, keeping the order in which the
                // parameters came.
                foreach (var searchParam in request.searchRequest.searchParams)
                {
                    searchInput.searchParams.Add(new DCubeDataContract.NameValuePair()
                    {
                        key = searchParam.name,
                        value = searchParam.value,
                    });
                }
                // Serialized with only searchParams filled, so other DCubeSearchRequest fields
                // appear at their default values in the JSON.
                searchInputJson = JsonConvert.SerializeObject(searchInput);
                this.Logger.Write(Severity.Verbose, $"Built inputs for datacube search: [{searchInputJson}]", nameof(TagSearchResults), 105);
            }

            // entityIds starts as an empty string but tagIds starts as null, so when no ids are
            // supplied the handler receives "" for entities and null for tags.
            string[] tagIdsArr = null;
            string entityIds = string.Empty;
            string tagIds = null;
            if(request.entityIds?.Count > 0)
            {
                // Each integer id is turned into text by the lambda and the results are joined by
                // StringUtil.ToCommaSepValue.
                entityIds = StringUtil.ToCommaSepValue<int>(request.entityIds, i => i.ToString());
            }
            // Tags are handled only when the list is non-null and non-empty; otherwise tagIds
            // stays null.
            if(request.tags != null && request.tags.Count > 0)
            {
                tagIdsArr = new string[request.tags.Count];
                for (int index = 0; index < request.tags.Count; index++)
                {
                    // A positive numeric tagId wins; otherwise the string id is used, or an empty
                    // string if that is null too. For tags {tagId 7}, {tagId 0, id "abc"} and
                    // {tagId 0, id null} the entries become "7", "abc" and "".
                    tagIdsArr[index] = request.tags[index].tagId > 0 ? request.tags[index].tagId.ToString() : (request.tags[index].id ?? String.Empty);
                }
                // Empty entries are kept, so the example above joins to "7,abc," with a trailing
                // empty position.
                tagIds = String.Join(",", tagIdsArr);
            }
            this.Logger.Write(Severity.Information, $"Input entity type=[{request.entityType}], entityids=[{entityIds}], DataSourceType={request.dsType}, TagIds=[{tagIds}], extended security=[{(request.isExtendedSecurity ? "yes" : "no")}]",
                nameof(TagSearchResults), 129);
            // The entity type is passed as its number in text, so an entity type of 3 goes out as
            // "3".
            string entityType = request.entityType.ToString();

            // The result is stored before the completion log is written, so that log line follows
            // the end of the handler call.
            var ret = Ok(this.seaMessagesHandler.TagOperation(entityType, entityIds, request.handler, request.dsType, request.isExtendedSecurity, searchInputJson, tagIds, request.opType, request.isAsync));
            this.Logger.Write(Severity.Critical, "Completed processing request.", nameof(TagSearchResults), 138);
            return ret;
        }

        /// <summary>
        /// GET form of the dynamic federated search; it has no body, so the handler receives null
        /// as the request text.
        /// </summary>
        [HttpGet("dcube/dynamicfederated/{entityType}/{entityId}/{handler}")]
        public IActionResult PerformDynamicFederatedSearchGet(string entityType, string entityId, string handler)
        {
            int datasourceType = GetConvertParameter<int>("datasourceType", 0, nameof(PerformDynamicFederatedSearchGet));
            bool applyExtendedFileSecurity = GetConvertParameter<bool>("applyExtendedFileSecurity", ExtendedSecurityDefault, nameof(PerformDynamicFederatedSearchGet));
            bool isVirtualServerData = GetConvertParameter<bool>("isVirtualServerData", false, nameof(PerformDynamicFederatedSearchGet));

            // Same parameter defaults and result path as the POST form, with a null body in place
            // of the request text.
            return ReturnSearchResp(this.seaMessagesHandler.PerformDynamicFederatedSearch(entityType, entityId, handler, datasourceType, applyExtendedFileSecurity, isVirtualServerData, null, false));
        }

        /// <summary>
        /// Report search; the report type comes from the route and the search input from the raw
        /// body.
        /// </summary>
        [HttpPost("dcube/report/{reportType}")]
        public async Task<IActionResult> PerformReportSearchPost(string reportType)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            // entityId falls back to "*" and nodeclientId to 0 when they are not supplied.
            string entityId = GetConvertParameter<string>("entityId", "*", nameof(PerformReportSearchPost));
            int nodeclientId = GetConvertParameter<int>("nodeclientId", 0, nameof(PerformReportSearchPost));

            // The result goes through ReturnSearchResp, so report errors map to HTTP status codes
            // the same way search errors do.
            return ReturnSearchResp(this.seaMessagesHandler.PerformReportSearch(reportType, entityId, requestBody, nodeclientId));
        }

        /// <summary>
        /// Body-bound actions like this one receive an object already built by the registered input
        /// formatters, unlike the actions that read Request.Body themselves.
        /// </summary>
        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/entity")]
        public IActionResult AddEntity([FromBody]EntityDetails entityDetails)
        {
            return Ok(this.seaMessagesHandler.AddEntity(entityDetails));
        }

        [HttpPut("dcube/entity/{entityId}")]
        public IActionResult UpdateEntityById(string entityId, [FromBody]EntityDetails entityDetails)
        {
            return Ok(this.seaMessagesHandler.UpdateEntityById(entityId, entityDetails));
        }

        [HttpDelete("dcube/entity/{entityId}")]
        public IActionResult DeleteEntity(string entityId)
        {
            return Ok(this.seaMessagesHandler.DeleteEntity(entityId));
        }

        /// <summary>
        /// Federated search by POST: the handler id and handler name come from the route, and the
        /// search input comes from the raw body.
        /// </summary>
        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/federated/{handlerId}/{handler}")]
        public async Task<IActionResult> PerformFederatedSearchByPost(string handlerId, string handler)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            // The GET counterpart below calls a different handler method that takes no body.
            return ReturnSearchResp(this.seaMessagesHandler.PerformFederatedSearchByPost(handlerId, handler, requestBody));
        }

        [HttpGet("dcube/federated/{handlerId}/{handler}")]
        public IActionResult PerformFederatedSearch(string handlerId, string handler)
        {
            return ReturnSearchResp(this.seaMessagesHandler.PerformFederatedSearch(handlerId, handler));
        }

        /// <summary>
        /// Handler search addressed only by handler id; the route with a second segment is handled
        /// by PerformHandlerSearchByPost.
        /// </summary>
        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/handler/{handlerId}")]
        public async Task<IActionResult> PerformHandlerSearchByPostById(string handlerId)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            return ReturnSearchResp(this.seaMessagesHandler.PerformHandlerSearchByPostById(handlerId, requestBody));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/handler/{handlerId}/{handler}")]
        public async Task<IActionResult> PerformHandlerSearchByPost(string handlerId, string handler)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            return ReturnSearchResp(this.seaMessagesHandler.PerformHandlerSearchByPost(handlerId, handler, requestBody));
        }

        /// <summary>
        /// Direct data source search; unlike the federated and handler searches, its handler
        /// returns a plain string and not a DcubeSearchResp.
        /// </summary>
        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/search/{datasourceId}/{handler}")]
        public async Task<IActionResult> PerformSearchByPost(string datasourceId, string handler)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            // No error mapping is applied here: whatever text the handler returns is written back
            // with status 200.
            string response = this.seaMessagesHandler.PerformSearchByPost(datasourceId, handler, requestBody);
            // The content type is set to JSON explicitly, so the handler's text is labelled as
            // JSON without being parsed or checked.
            return Content(response, "application/json; charset=utf-8");
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/createConnection")]
        public IActionResult CreateConnection([FromBody]SEConnectionProperty requestMsg)
        {
            return Ok(this.seaMessagesHandler.CreateConnection(requestMsg));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/createDatasource")]
        public IActionResult CreateDataSource([FromBody]CreateDataSourceReq requestMsg)
        {
            return Ok(this.seaMessagesHandler.CreateDataSource(requestMsg));
        }

        /// <summary>
        /// datasourceType and dataSourceCrawlType are passed on as text and are not converted here.
        /// </summary>
        [HttpGet("dcube/accessNodes/{indexServerClientId}")]
        public IActionResult GetSEAccessNodes(string indexServerClientId, [FromQuery]string datasourceType, [FromQuery]string dataSourceCrawlType)
        {
            return Ok(this.seaMessagesHandler.GetSEAccessNodes(indexServerClientId, datasourceType, dataSourceCrawlType));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/deletefield/{datasourceId}/{fieldName}")]
        public IActionResult DeleteField(string datasourceId, string fieldName)
        {
            return Ok(this.seaMessagesHandler.DeleteField(datasourceId, fieldName));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/deletehandler/{handlerId}")]
        public IActionResult DeleteHandlers(string handlerId)
        {
            return Ok(this.seaMessagesHandler.DeleteHandlers(handlerId));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/deletereportview/{reportViewId}")]
        public IActionResult DeleteReportView(string reportViewId)
        {
            return Ok(this.seaMessagesHandler.DeleteReportView(reportViewId));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/deletesearchview/{searchViewId}")]
        public IActionResult DeleteSearchView(string searchViewId)
        {
            return Ok(this.seaMessagesHandler.DeleteSearchView(searchViewId));
        }

        [HttpGet("dcube/downloadFSCrawler")]
        public IActionResult DownloadFSCrawler([FromQuery]string datasourceId)
        {
            return Ok(this.seaMessagesHandler.DownloadFSCrawler(datasourceId));
        }

        [HttpGet("dcube/enginestats")]
        public IActionResult GetEngineStatsInfo([FromQuery]int cloudId, [FromQuery]string datasourceId)
        {
            return Ok(this.seaMessagesHandler.GetEngineStatsInfo(cloudId, datasourceId));
        }

        [HttpGet("dcube/entitiesbysensitivity")]
        public IActionResult GetEntitiesBySensitivity()
        {
            return Ok(this.seaMessagesHandler.GetEntitiesBySensitivity());
        }

        [HttpGet("dcube/entity")]
        public IActionResult GetAllEntities([FromQuery]bool getDisabled)
        {
            return Ok(this.seaMessagesHandler.GetAllEntities(getDisabled));
        }

        [HttpGet("dcube/entity/{entityId}")]
        public IActionResult GetEntityById(string entityId)
        {
            return Ok(this.seaMessagesHandler.GetEntityById(entityId));
        }

        /// <summary>
        /// Content(string) is used without a content type, so this text is not labelled as JSON the
        /// way PerformSearch labels its output.
        /// </summary>
        [HttpGet("dcube/GetDataSourceByCloudId/{cloudId}/{propName}/{propValue}")]
        public ContentResult GetDataSourceByCloudId(string cloudId, string propName, string propValue)
        {
            return Content(this.seaMessagesHandler.GetDataSourceByCloudId(cloudId, propName, propValue));
        }

        /// <summary>
        /// The ids are declared uint, so negative text cannot bind to them; any value left unbound
        /// is 0.
        /// </summary>
        [HttpGet("dcube/GetDataSources")]
        public IActionResult GetDataSources([FromQuery]uint datasourceId, [FromQuery]uint coreId, [FromQuery]uint type, [FromQuery]uint summary)
        {
            string handlersonly = GetConvertParameter<string>("handlersonly", "", nameof(GetDataSources));
            string ignoreFedSearch = GetConvertParameter<string>("ignoreFedSearch", "", nameof(GetDataSources));
            string edit = GetConvertParameter<string>("edit", "", nameof(GetDataSources));
            // The uint values are cast to int; in the default unchecked context a value above
            // int.MaxValue wraps, so 4294967295 arrives as -1.
            return Ok(this.seaMessagesHandler.GetDataSources((int)datasourceId, (int)coreId, (int)type, (int)summary, handlersonly, ignoreFedSearch, edit));
        }

        [HttpGet("dcube/getdefaulthandler/{datasourceId}")]
        public IActionResult GetDefaultHandler(string datasourceId)
        {
            return Ok(this.seaMessagesHandler.GetDefaultHandler(datasourceId));
        }

        [HttpGet("dcube/getDSSchema/{datasourceId}")]
        public IActionResult GetDataSourceSchema(string datasourceId)
        {
            // internalCopyField is passed on as text with "" as its default, whereas
            // GetDynamicFederatedSchema reads the parameter of the same name as a bool.
            string internalCopyField = GetConvertParameter<string>("internalCopyField", "", nameof(GetDataSourceSchema));
            return Ok(this.seaMessagesHandler.GetDataSourceSchema(datasourceId, internalCopyField));
        }

        [HttpGet("dcube/getDynamicFederatedSchema/{entityType}/{entityId}/{handler}")]
        public IActionResult GetDynamicFederatedSchema(string entityType, string entityId, string handler)
        {
            // The dynamic federated schema action uses the same defaults as the dynamic federated
            // search, plus internalCopyField as a bool defaulting to false.
            bool internalCopyField = GetConvertParameter<bool>("internalCopyField", false, nameof(GetDynamicFederatedSchema));
            int datasourceType = GetConvertParameter<int>("datasourceType", 0, nameof(GetDynamicFederatedSchema));
            bool applyExtendedFileSecurity = GetConvertParameter<bool>("applyExtendedFileSecurity", ExtendedSecurityDefault, nameof(GetDynamicFederatedSchema));
            bool isVirtualServerData = GetConvertParameter<bool>("isVirtualServerData", false, nameof(GetDynamicFederatedSchema));
            return Ok(this.seaMessagesHandler.GetDynamicFederatedSchema(entityType, entityId, handler, internalCopyField, datasourceType, applyExtendedFileSecurity, isVirtualServerData));
        }

        [HttpGet("dcube/getdynamicparams")]
        public IActionResult GetDynamicParams()
        {
            return Ok(this.seaMessagesHandler.GetDynamicParams());
        }

        [HttpGet("dcube/getfederatedbasicinfo")]
        public IActionResult GetFederatedBasicInfos([FromQuery]uint datasourceId, [FromQuery]uint handlerId)
        {
            return Ok(this.seaMessagesHandler.GetFederatedBasicInfos((int)datasourceId, (int)handlerId));
        }

        [HttpGet("dcube/getfederatedinfos")]
        public IActionResult GetFederatedHandlers([FromQuery]uint datasourceId, [FromQuery]uint handlerId)
        {
            return Ok(this.seaMessagesHandler.GetFederatedHandlers((int)datasourceId, (int)handlerId));
        }

        [HttpGet("dcube/getFederatedSchema/{federatedId}")]
        public IActionResult GetFederatedSchema(string federatedId)
        {
            string internalCopyField = GetConvertParameter<string>("internalCopyField", "", nameof(GetFederatedSchema));
            return Ok(this.seaMessagesHandler.GetFederatedSchema(federatedId, internalCopyField));
        }

        [HttpGet("dcube/getFederatedSearchparams")]
        public IActionResult GetFederatedSearchParams()
        {
            return Ok(this.seaMessagesHandler.GetFederatedSearchParams());
        }

        /// <summary>
        /// start and offset are paging values taken from the query; like the ids, they are cast
        /// from uint to int.
        /// </summary>
        [HttpGet("dcube/gethandler")]
        public IActionResult GetHandlers([FromQuery]uint datasourceId, [FromQuery]uint handlerId, [FromQuery]uint start, [FromQuery]uint offset)
        {
            return Ok(this.seaMessagesHandler.GetHandlers((int)datasourceId, (int)handlerId, (int)start, (int)offset));
        }

        [HttpGet("dcube/getHandlerId/{dsId}/{handlerName}")]
        public IActionResult GetHandlerByHandlerName(string dsId, string handlerName)
        {
            return Ok(this.seaMessagesHandler.GetHandlerByHandlerName(dsId, handlerName));
        }

        [HttpGet("dcube/getHandlersBasicInfo")]
        public IActionResult GetHandlersBasicInfo([FromQuery]uint datasourceId, [FromQuery]uint handlerId, [FromQuery]uint start, [FromQuery]uint offset, [FromQuery]uint permission, [FromQuery]uint type)
        {
            return Ok(this.seaMessagesHandler.GetHandlersBasicInfo((int)datasourceId, (int)handlerId, (int)start, (int)offset, (int)permission, (int)type));
        }

        [HttpGet("dcube/getHandlerSchema/{handlerId}")]
        public IActionResult GetHandlerSchema(string handlerId)
        {
            string internalCopyField = GetConvertParameter<string>("internalCopyField", "", nameof(GetHandlerSchema));
            return Ok(this.seaMessagesHandler.GetHandlerSchema(handlerId, internalCopyField));
        }

        [HttpGet("dcube/GetHistory/{datasourceId}")]
        public IActionResult GetDataSourceHistory(string datasourceId)
        {
            return Ok(this.seaMessagesHandler.GetDataSourceHistory(datasourceId));
        }

        [HttpGet("dcube/GetJDBCDrivers/{cloudId}")]
        public IActionResult GetJDBCDrivers(string cloudId)
        {
            return Ok(this.seaMessagesHandler.GetJDBCDrivers(cloudId));
        }

        /// <summary>
        /// datasourceId has no binding attribute, so it is filled from whichever default binding
        /// source supplies it; the route has no placeholder for it.
        /// </summary>
        [HttpGet("dcube/GetPushCounter")]
        public IActionResult GetPushCounter(string datasourceId)
        {
            return Ok(this.seaMessagesHandler.GetPushCounter(datasourceId));
        }

        [HttpGet("dcube/getreportview")]
        public IActionResult GetReportViews([FromQuery]uint datasourceId, [FromQuery]uint reportsViewId, [FromQuery]uint start, [FromQuery]uint offset)
        {
            return Ok(this.seaMessagesHandler.GetReportViews((int)datasourceId, (int)reportsViewId, (int)start, (int)offset));
        }

        [HttpGet("dcube/getsearchparams")]
        public IActionResult GetSearchParams()
        {
            return Ok(this.seaMessagesHandler.GetSearchParams());
        }

        [HttpGet("dcube/getsearchview")]
        public IActionResult GetSearchViews([FromQuery]uint datasourceId, [FromQuery]uint searchViewId, [FromQuery]uint start, [FromQuery]uint offset)
        {
            return Ok(this.seaMessagesHandler.GetSearchViews((int)datasourceId, (int)searchViewId, (int)start, (int)offset));
        }

        [HttpGet("dcube/getAnalyticsEngine")]
        public IActionResult GetAllAnalyticsEngine()
        {
            string retrieveAll = GetConvertParameter<string>("retrieveall", string.Empty, nameof(GetAllAnalyticsEngine));
            return Ok(seaMessagesHandler.GetAllAnalyticsEngine(retrieveAll));
        }

        [HttpGet("dcube/GetConnection")]
        public IActionResult GetConnection()
        {
            // This overload of GetConvertParameter is given no default value, unlike most calls in
            // this class.
            int connectionId = GetConvertParameter<int>("connectionId", nameof(GetConnection));
            return Ok(this.seaMessagesHandler.GetConnection(connectionId));
        }

        [HttpGet("dcube/getcommcellinfo")]
        public IActionResult GetSECommcell()
        {
            int commcellId = GetConvertParameter<int>("commcellId", nameof(GetSECommcell));
            // isFlaReq falls back to false when it is not supplied.
            bool isFlaReq = GetConvertParameter<bool>("isFlaReq", false, nameof(GetSECommcell));
            return Ok(this.seaMessagesHandler.GetSECommcell(commcellId, isFlaReq));
        }

        [HttpGet("dcube/GetBasicDataSourcesInfo")]
        public IActionResult GetDataSourcesBasicInfo()
        {
            // The basic information lookup defaults every filter to 0 or false, and all of these
            // are read as query parameters instead of being bound in the method signature.
            int datasourceId = GetConvertParameter<int>("datasourceId", 0, nameof(GetDataSourcesBasicInfo));
            int coreId = GetConvertParameter<int>("coreId", 0, nameof(GetDataSourcesBasicInfo));
            // type is kept as a string with a default of "0", while the other numeric filters are
            // converted to int.
            string type = GetConvertParameter<string>("type", "0", nameof(GetDataSourcesBasicInfo));
            int cloudId = GetConvertParameter<int>("cloudId", 0, nameof(GetDataSourcesBasicInfo));
            bool retrieveUrl = GetConvertParameter<bool>("retrieveurl", false, nameof(GetDataSourcesBasicInfo));
            bool handlersOnly = GetConvertParameter<bool>("handlersonly", false, nameof(GetDataSourcesBasicInfo));

            return Ok(this.seaMessagesHandler.GetDataSourcesBasicInfo(datasourceId, coreId, type, cloudId, retrieveUrl, handlersOnly));
        }

        [HttpGet("dcube/getAppDetails")]
        public IActionResult GetApplicationDetails()
        {
            string dsType = GetConvertParameter<string>("datasourceType", "", nameof(GetApplicationDetails));
            return Ok(seaMessagesHandler.GetApplicationDetails(dsType));
        }

        [HttpGet("dcube/export/{handlerId}/status")]
        public IActionResult GetExportStatus(string handlerId)
        {
            // The export status is looked up by the handler id in the route together with a token
            // from the query, which defaults to "".
            string token = GetConvertParameter<string>("token", "", nameof(GetExportStatus));
            return Ok(seaMessagesHandler.GetExportStatus(handlerId, token));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/export/{handlerId}")]
        public IActionResult ExportCSV(string handlerId, [FromBody] string jsonData)
        {
            // The export input arrives as a string bound from the body, and the search type comes
            // from the query with "" as its default.
            string searchType = GetConvertParameter<string>("searchType", "", nameof(ExportCSV));
            return Ok(seaMessagesHandler.ExportCSV(handlerId, searchType, jsonData));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/export/dynamicfederated/{entityType}/{entityId}/{handler}")]
        public IActionResult ExportDynamicFederatedCSV(string entityType, string entityId, string handler, [FromBody] string jsonData)
        {
            // This export uses the same parameter defaults as the dynamic federated search, so an
            // export and a search given the same query parameters get the same settings.
            int datasourceType = GetConvertParameter<int>("datasourceType", 0, nameof(ExportDynamicFederatedCSV));
            bool applyExtendedFileSecurity = GetConvertParameter<bool>("applyExtendedFileSecurity", ExtendedSecurityDefault, nameof(ExportDynamicFederatedCSV));
            bool isVirtualServerData = GetConvertParameter<bool>("isVirtualServerData", false, nameof(ExportDynamicFederatedCSV));

            return Ok(seaMessagesHandler.ExportDynamicFederatedCSV(entityType, entityId, handler, datasourceType, applyExtendedFileSecurity, isVirtualServerData, jsonData));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/deleteDataSource/{datasourceId}")]
        public IActionResult DeleteDatasource(string datasourceId)
        {
            // harddelete defaults to false, so a delete that does not set it is passed to the
            // handler as not a hard delete.
            bool hardDelete = GetConvertParameter<bool>("harddelete", false, nameof(DeleteDatasource));
            return Ok(this.seaMessagesHandler.DeleteDatasource(datasourceId, hardDelete));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/deletedata/{datasourceId}")]
        public IActionResult DeleteDataSourceData(string datasourceId)
        {
            // deletequery defaults to "", which is what the handler receives when the caller sends
            // no query.
            string deleteQuery = GetConvertParameter<string>("deletequery", "", nameof(DeleteDataSourceData));
            return Ok(this.seaMessagesHandler.DeleteDataSourceData(datasourceId, deleteQuery));
        }

        [HttpGet("dcube/GetStatus/{datasourceId}")]
        public IActionResult GetStatus(string datasourceId, [FromQuery]string jobId)
        {
            return Ok(this.seaMessagesHandler.GetStatus(datasourceId, jobId));
        }

        [HttpGet("dcube/handler/{handlerId}")]
        public IActionResult PerformHandlerSearchById(string handlerId)
        {
            return ReturnSearchResp(this.seaMessagesHandler.PerformHandlerSearchById(handlerId));
        }

        [HttpGet("dcube/handler/{handlerId}/{handler}")]
        public IActionResult PerformHandlerSearch(string handlerId, string handler)
        {
            return ReturnSearchResp(this.seaMessagesHandler.PerformHandlerSearch(handlerId, handler));
        }

        [HttpGet("dcube/isDataSourceNameExists")]
        public IActionResult isDataSourceNameExists([FromQuery]string datasourceName)
        {
            return Ok(this.seaMessagesHandler.isDataSourceNameExists(datasourceName));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/mathanalytics/createJob")]
        public IActionResult MathAnalyticsJobCreation([FromBody]AnalyticsJobRequest input)
        {
            return Ok(this.seaMessagesHandler.MathAnalyticsJobCreation(input));
        }

        /// <summary>
        /// Deleting a job is a POST whose job id comes from the query string, while the data source
        /// id comes from the route.
        /// </summary>
        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/mathanalytics/deleteJob/{datasourceId}")]
        public IActionResult MathAnalyticsDeleteJob(string datasourceId, [FromQuery]string jobId)
        {
            return Ok(this.seaMessagesHandler.MathAnalyticsDeleteJob(datasourceId, jobId));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/mathanalytics/editJob")]
        public IActionResult MathAnalyticsEditJobConfig([FromBody]AnalyticsJobRequest inputXML)
        {
            return Ok(this.seaMessagesHandler.MathAnalyticsEditJobConfig(inputXML));
        }

        [HttpGet("dcube/mathanalytics/getJobConfig/{datasourceId}")]
        public IActionResult MathAnalyticsGetJobConfig(string datasourceId, [FromQuery]string jobId)
        {
            return Ok(this.seaMessagesHandler.MathAnalyticsGetJobConfig(datasourceId, jobId));
        }

        [HttpGet("dcube/mathanalytics/getJobDetails/{datasourceId}")]
        public IActionResult MathAnalyticsGetJobDetails(string datasourceId)
        {
            return Ok(this.seaMessagesHandler.MathAnalyticsGetJobDetails(datasourceId));
        }

        [HttpGet("dcube/mathanalytics/getJobStatus/{datasourceId}")]
        public IActionResult MathAnalyticsGetJobStatus(string datasourceId, [FromQuery]string jobId)
        {
            return Ok(this.seaMessagesHandler.MathAnalyticsGetJobStatus(datasourceId, jobId));
        }

        /// <summary>
        /// Starting a job uses GET, with the data source id in the route and the job id in the
        /// query.
        /// </summary>
        [HttpGet("dcube/mathanalytics/startJob/{datasourceId}")]
        public IActionResult MathAnalyticsStartJob(string datasourceId, [FromQuery]string jobId)
        {
            return Ok(this.seaMessagesHandler.MathAnalyticsStartJob(datasourceId, jobId));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/metainfo")]
        public IActionResult PopulateMetaInfoInfo([FromBody]SEGenericMetaInfo req)
        {
            return Ok(this.seaMessagesHandler.PopulateMetaInfoInfo(req));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/post/csv/{datasourceId}")]
        public async Task<IActionResult> PostCsvData(string datasourceId)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }
            return Ok(this.seaMessagesHandler.PostCsvData(datasourceId, requestBody));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/post/json/{datasourceId}")]
        public IActionResult PostJsonData(string datasourceId, [FromBody] string reqMsgStr = "")
        {
            return Ok(this.seaMessagesHandler.PostJsonData(datasourceId, reqMsgStr));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/savefederatedinfo")]
        public IActionResult UpdateFederatedInfo([FromBody] string reqMsgStr = "")
        {
            return Ok(this.seaMessagesHandler.UpdateFederatedInfo(reqMsgStr));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/savehandler")]
        public IActionResult UpdateHandlers([FromBody] string reqMsgStr = "")
        {
            return Ok(this.seaMessagesHandler.UpdateHandlers(reqMsgStr));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/savereportview")]
        public IActionResult UpdateReportView([FromBody]SESearchView input)
        {
            return Ok(this.seaMessagesHandler.UpdateReportView(input));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/savesearchview")]
        public IActionResult UpdateSearchView([FromBody]SESearchView input)
        {
            return Ok(this.seaMessagesHandler.UpdateSearchView(input));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/schedule")]
        public IActionResult UpdateSchedule([FromBody]SEDataSource input)
        {
            return Ok(this.seaMessagesHandler.UpdateSchedule(input));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/schema/addFieldType/{datasourceId}")]
        public async Task<IActionResult> UpdateSchemaAddFieldTypes(string datasourceId)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            return Ok(this.seaMessagesHandler.UpdateSchemaAddFieldTypes(datasourceId, requestBody));
        }

        /// <summary>
        /// Json serializes whatever object the handler returns, unlike PerformSearch below, which
        /// writes the handler's string back as it is.
        /// </summary>
        [HttpGet("dcube/search/{datasourceId}/admin/luke")]
        public JsonResult PerformLukeHandler(string datasourceId)
        {
            return Json(this.seaMessagesHandler.PerformLukeHandler(datasourceId));
        }

        /// <summary>
        /// Its route has one segment fewer than the luke route above, so the two templates never
        /// match the same path.
        /// </summary>
        [HttpGet("dcube/search/{datasourceId}/{handler}")]
        public IActionResult PerformSearch(string datasourceId, string handler)
        {
            string response = this.seaMessagesHandler.PerformSearch(datasourceId, handler);
            return Content(response, "application/json; charset=utf-8");
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/SetStatus/{datasourceId}")]
        public async Task<IActionResult> SetStatus(string datasourceId)
        {
            string requestBody = null;
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            return Ok(this.seaMessagesHandler.SetStatus(datasourceId, requestBody));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/share/cvapp")]
        public IActionResult ShareCVApp([FromBody]UpdateSecurityAssociationRequest shareMsg)
        {
            return Ok(this.seaMessagesHandler.ShareCVApp(shareMsg));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/share/datasource")]
        public IActionResult ShareDatasource([FromBody]UpdateSecurityAssociationRequest shareMsg)
        {
            return Ok(this.seaMessagesHandler.ShareDatasource(shareMsg));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/share/handler")]
        public IActionResult ShareHandler([FromBody]UpdateSecurityAssociationRequest shareMsg)
        {
            return Ok(this.seaMessagesHandler.ShareHandler(shareMsg));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/share/report")]
        public IActionResult ShareReport([FromBody]UpdateSecurityAssociationRequest shareMsg)
        {
            return Ok(this.seaMessagesHandler.ShareReport(shareMsg));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/startjob/{datasourceId}")]
        public async Task<IActionResult> StartJob(string datasourceId)
        {
            string requestBody = null;
            // The query parameters are read before the body; jobId defaults to 0 and jobOperation
            // to null.
            int jobId = GetConvertParameter<int>("jobId", 0, nameof(StartJob));
            String jobOp = GetConvertParameter<string>("jobOperation", null, nameof(StartJob));

            // The whole body is passed to StartJob as text, together with the job id and operation
            // taken from the query.
            using (var reader = new System.IO.StreamReader(Request.Body))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            return Ok(this.seaMessagesHandler.StartJob(datasourceId, requestBody, jobId, jobOp));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/stopjob/{datasourceId}")]
        public IActionResult StopJob(string datasourceId)
        {
            // Stopping a job takes only query parameters, with the same defaults as StartJob but
            // no body.
            int jobId = GetConvertParameter<int>("jobId", 0, nameof(StopJob));
            String jobOp = GetConvertParameter<string>("jobOperation", null, nameof(StopJob));
            return Ok(this.seaMessagesHandler.StopJob(datasourceId, jobId, jobOp));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/syncdsstatus")]
        public IActionResult SyncDataSource()
        {
            // The auth code is read from a request header and not from the query, defaulting to ""
            // when the header is absent; refresh defaults to false.
            string authCode = GetConvertHeaderValue<string>("AuthCode", "", nameof(SyncDataSource));
            bool refresh = GetConvertParameter<bool>("refresh", false, nameof(SyncDataSource));

            return Ok(this.seaMessagesHandler.SyncDataSource(authCode, refresh));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/updateschema")]
        public IActionResult UpdateSchema([FromBody]ManageSchemaReq request)
        {
            // isEdit is passed as the text "false" by default and is not converted to a bool here.
            string isEdit = GetConvertParameter<string>("isEdit", "false", nameof(UpdateSchema));
            return Ok(this.seaMessagesHandler.UpdateSchema(request, isEdit));
        }

        /// <summary>
        /// parentFolder is bound as a bool from the query, and the two ids are cast from uint to
        /// int like those in the other lookup actions.
        /// </summary>
        [HttpGet("dcube/uploadinfo")]
        public IActionResult GetUploadInfoPath([FromQuery]uint datasourceId, [FromQuery]uint cloudId, [FromQuery]bool parentFolder)
        {
            return Ok(this.seaMessagesHandler.GetUploadInfoPath((int)datasourceId, (int)cloudId, parentFolder));
        }

        /// <summary>
        /// A leading slash makes this template absolute, so it ignores any route prefix set on the
        /// controller; the same is true of the other routes here that start with "/".
        /// </summary>
        [HttpGet("/dcube/ping/analytics/{cloudId}")]
        public IActionResult PingCheckAnalyticsEngine(int cloudId, [FromQuery] string coreNames)
        {
            return Ok(this.seaMessagesHandler.PingCheckAnalyticsEngine(cloudId, coreNames));
        }

        [HttpGet("/dcube/ReportHandlers")]
        public IActionResult GetReportHandlers([FromQuery] string reportId)
        {
            return Ok(this.seaMessagesHandler.GetReportHandlers(reportId));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/{datasourceId}/file/action/upload")]
        public async Task<IActionResult> SimpleUploadToDatasource(string datasourceId)
        {
            // These three string parameters and the bool below use the overload that takes no
            // default.
            string uploadType = GetConvertParameter<string>("uploadType", nameof(SimpleUploadToDatasource));
            string requestId = GetConvertParameter<string>("requestId", nameof(SimpleUploadToDatasource));
            string forceRestart = GetConvertParameter<string>("forceRestart", nameof(SimpleUploadToDatasource));
            bool waitForCopy = GetConvertParameter<bool>("waitForCopy", nameof(SimpleUploadToDatasource));
            // The payload is read as raw bytes, so binary uploads pass through unchanged; the
            // whole body is held in memory first.
            byte[] payload = await GetRequestPayloadData();
            // A new SeaUploadMessages is created for this call instead of using the shared
            // seaMessagesHandler.
            return Ok(new SeaUploadMessages().SimpleUploadToDatasource(datasourceId, uploadType, requestId, forceRestart, waitForCopy, payload));
        }

        /// <summary>
        /// Route parameter names are matched without regard to case, so {DATASOURCEID} fills the
        /// datasourceId argument.
        /// </summary>
        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/{DATASOURCEID}/uploadfile")]
        public async Task<IActionResult> UploadToDataSource(string datasourceId, [FromQuery] bool waitForCopy)
        {
            byte[] payload = await GetRequestPayloadData();
            // Like the upload action above, this one buffers the whole body and uses a fresh
            // SeaUploadMessages.
            return Ok(new SeaUploadMessages().UploadToDataSource(datasourceId, waitForCopy, payload));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/AuditCoreDetails/{datasourceId}")]
        public JsonResult PopulateAuditCoreDetails(string datasourceId, [FromBody]string jsonData)
        {
            return Json(this.seaMessagesHandler.PopulateAuditCoreDetails(datasourceId, jsonData));
        }

        [CVRequestResponseLog(false, false)]
        [HttpPost("dcube/SyncIndexServerStats/{indexServerClientId}")]
        public IActionResult SyncIndexServerStats(int indexServerClientId)
        {
            return Ok(this.seaMessagesHandler.SyncIndexServerStats(indexServerClientId));
        }
        /// <summary>
        /// getDisabled is passed straight to the handler, as it is in GetAllEntities.
        /// </summary>
        [HttpGet("dcube/classifiers")]
        public IActionResult GetClassifiers([FromQuery]bool getDisabled)
        {
            return Ok(this.seaMessagesHandler.GetClassifiers(getDisabled));
        }

        [HttpGet("/dcube/indexing/stats")]
        public IActionResult IndexingStats()
        {
            // cvApp has no default; the other filters fall back to "all", "all", "ci", "auto" and
            // an empty filter query.
            string cvApp = GetConvertParameter<string>("cvApp", nameof(IndexingStats));
            string cvEntityType = GetConvertParameter<string>("cvEntityType", "all", nameof(IndexingStats));
            string cvEntityId = GetConvertParameter<string>("cvEntityId", "all", nameof(IndexingStats));
            string mode = GetConvertParameter<string>("mode", "ci", nameof(IndexingStats));
            string interval = GetConvertParameter<string>("interval", "auto", nameof(IndexingStats));
            string filterQuery = GetConvertParameter<string>("filterQuery", string.Empty, nameof(IndexingStats));
            return Ok(this.seaMessagesHandler.IndexingStats(cvApp, cvEntityType, cvEntityId, mode, interval, filterQuery));
        }

        [HttpPost("/dcube/auditcore/export/{datasourceId}")]
        public IActionResult ExportAuditDetails(string datasourceId, [FromBody]string jsonData)
        {
            return Ok(this.seaMessagesHandler.ExportAuditDetails(datasourceId, jsonData));
        }

        /// <summary>
        /// Copies the entire request body into a MemoryStream and returns it as a byte array, so
        /// memory use grows with the size of the upload.
        /// </summary>
        private async Task<byte[]> GetRequestPayloadData()
        {
            using (var ms = new MemoryStream())
            {
                // CopyToAsync reads the body to its end, so nothing else in the request can read
                // the body after this call.
                await Request.Body.CopyToAsync(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Turns a search result into an HTTP response: an error code above zero becomes the
        /// result's own status code with ErrorInfo as the body; otherwise the response text is
        /// returned as JSON.
        /// </summary>
        private IActionResult ReturnSearchResp(SeaMessagesHandler.DcubeSearchResp searchResp)
        {
            // A null result is replaced by an InternalServerError response with a fixed error
            // code, so callers always get an error body in place of an empty one.
            if(searchResp == null)
            {
                searchResp = new SeaMessagesHandler.DcubeSearchResp()
                {
                    Statuscode = System.Net.HttpStatusCode.InternalServerError,
                    ErrorInfo = new Error()
                    {
                        errorCode = 1013,
                        errLogMessage = "Unknown error during search operation"
                    }
                };
            }
            // ErrorInfo alone is not enough to signal failure: an ErrorInfo whose errorCode is 0
            // or negative still takes the success path below.
            if (searchResp.ErrorInfo != null && searchResp.ErrorInfo.errorCode > 0)
            {
                // The status code comes from the result itself. The null case above, for example,
                // becomes 500 with the message "Unknown error during search operation".
                return StatusCode((int)searchResp.Statuscode, searchResp.ErrorInfo);
            }
            // The success path writes Response as it is with a JSON content type, without checking
            // whether it is valid JSON.
            return Content(searchResp.Response, "application/json; charset=utf-8");
        }
    }
}
