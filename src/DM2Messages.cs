namespace GALLANIX.WebServer.Controllers
{
    #region pacakges
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using com.pelvevel.biz.analytics;
    using com.pelvevel.biz.search;
    using com.pelvevel.biz.tags;
    using com.pelvevel.biz.commands;
    using com.pelvevel.biz.common;
    using AppMsg;
    using CvEntitiesMsg;
    using GALLANIX.WebServer.DM2DBCore;
    using GALLANIX.WebServer.Handlers;
    using GALLANIX.WebServer.Handlers.DM2;
    using DM2ContentIndexingDataContract;
    using DM2ContentIndexingMsg;
    using DM2WebDB;
    using DM2WebLib;
    using DM2WebLib.Security;
    using IndexingMsg;
    using Microsoft.AspNetCore.Mvc;
    using WebReportMsg;
    #endregion

    /// <summary>
    /// Controller for the DM2 message endpoints. Most actions pass their inputs straight to
    /// dm2MessagesHandler and wrap whatever it returns in a 200 response. Only a few actions
    /// validate input, catch exceptions or shape the response themselves, so a handler-side error
    /// usually reaches the caller inside a 200 body rather than as an HTTP error status.
    /// </summary>
    public class DM2Messages : CVControllerBase
    {
        #region Properties
        /// <summary>
        /// Both handlers are built in the constructor rather than taken from the service provider.
        /// ASP.NET Core creates a controller per request by default, so each request gets its own
        /// handler instances.
        /// </summary>
        private GALLANIX.WebServer.Handlers.DM2.DM2MessagesHandler dm2MessagesHandler { get; }
        /// <summary>
        /// Holds per-call state: getDownloadCenterFileStream fills downloadFilePath,
        /// downloadFileSize and restoreFolderToDelete, which are read back afterwards. The instance
        /// must stay private to this controller instance and must not become shared.
        /// </summary>
        private GALLANIX.WebServer.Handlers.DownloadHandler downloadHandler { get; }
        #endregion

        #region ctor
        /// <summary>
        /// Constructor for DM2Messages
        /// </summary>
        /// <param name="provider"></param>
        public DM2Messages(IServiceProvider provider) : base(provider)
        {
            // Created with new rather than resolved from the provider passed to the constructor,
            // so nothing registered in the container is used for these handlers.
            dm2MessagesHandler = new GALLANIX.WebServer.Handlers.DM2.DM2MessagesHandler();
            downloadHandler = new GALLANIX.WebServer.Handlers.DownloadHandler();
        }

        #endregion


        #region Data Browse
        /// <summary>
        /// Gets CI server List
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        [HttpGet("getCIServerList")]
        public IActionResult GetCIServerList([FromQuery]uint mode)
        {
            // ComplianceSearchMode is optional and falls back to 1 when absent. The query value
            // mode goes to the handler unchanged next to it.
            int complianceMode = this.GetConvertParameter<int>("ComplianceSearchMode", 1, "GetCIServerList");
            return Ok(dm2MessagesHandler.GetCIServerList(mode, complianceMode));
        }

        /// <summary>
        /// Gets domain list
        /// </summary>
        /// <returns></returns>
        [HttpGet("getDomains")]
        public IActionResult GetDomains()
        {
            // Created before the call so that, if the lookup throws, an empty GetLogonListResp
            // still goes back with 200. The exception is only logged.
            var resp = new GetLogonListResp();
            try
            {
                var request = new GetLogonListReq();
                // Always asks for SERVER mode; the caller cannot choose the site mode on this
                // route.
                request.mode = DM2ContentIndexingMsg.SiteMode.SERVER;
                resp = new _Login().GetDomains(request);
            }
            catch (Exception exp)
            {
                // The exception is swallowed after logging, so callers cannot tell a failure from
                // an empty domain list.
                this.Logger.Write(Services.Severity.Error, exp, "GetDomains", 66);
            }
            return Ok(resp);
        }

        /// <summary>
        /// Gets domain list
        /// </summary>
        /// <returns></returns>
        [HttpPost("getDomains")]
        public IActionResult GetDomains_POST()
        {
            // The POST route only reuses the GET implementation. Any change to GetDomains changes
            // both routes.
            return GetDomains();
        }
        #endregion

        #region Actions

        /// <summary>
        /// Gets case client app type info
        /// </summary>
        /// <param name="CaseId"></param>
        /// <returns></returns>
        [HttpGet("getCaseClientAndAppTypeInfo")]
        public IActionResult GetCaseClientAppTypeInfo([FromQuery]uint CaseId)
        {
            // The uint query value is cast to int without a checked context, so values above
            // int.MaxValue wrap to negatives. For example, 4294967295 arrives as -1.
            return Ok(dm2MessagesHandler.getCaseClientAppTypeInfo((int)CaseId));
        }
        #endregion

        #region FullText Alteration action APIs

        /// <summary>
        /// Gets Job event list of case/client. Applicable for Content Indexing jobs only
        /// </summary>
        /// <param name="jobDetailsReqMsg">CaseJobDetailsReq</param>
        /// <returns>CaseJobDetailsResp list in the order of current active jobs followed by older completed jobs</returns>
        [HttpPost("getCaseClientJobDetails")]
        public IActionResult GetCaseClientJobDetails([FromBody]CaseJobDetailsReq jobDetailsReqMsg)
        {
            // The doc comment says the handler returns active jobs first, then older completed
            // ones. This action does not reorder anything.
            return Ok(dm2MessagesHandler.getCaseClientJobDetails(jobDetailsReqMsg));
        }

        /// <summary>
        /// Gets client list based on username, domain, siteMode
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="domain"></param>
        /// <param name="siteMode"></param>
        /// <returns></returns>
        [HttpPost("getClientList")]
        public IActionResult GetClientList([FromQuery]string userName, [FromQuery]string domain, [FromQuery]uint siteMode)
        {
            // siteMode is bound as uint and cast to int before reaching the handler. The same
            // unchecked wrap applies: 2147483648 becomes int.MinValue.
            return Ok(dm2MessagesHandler.GetClientList(userName, domain, (int)siteMode));
        }

        /// <summary>
        /// Delete Documents based on CVSpecificMsg.CVIndexOperationReq input message object 
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("/DeleteDocuments")]
        public IActionResult DeleteDocuments([FromBody]CVIndexOperationReq req)
        {
            // The second argument is false here and true on the /uns/DeleteDocuments route. That
            // flag is the only difference in how the two routes call the handler.
            return Ok(dm2MessagesHandler.DeleteDocuments(req, false));
        }

        /// <summary>
        /// Delete Documents without authentication based on CVSpecificMsg.deleteRequest input message object 
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("/uns/DeleteDocuments")]
        public IActionResult DeleteDocumentsUns([FromBody]CVIndexOperationReq req)
        {
            // Every call on the unauthenticated route is logged at Information level, so these
            // deletes can be traced separately from the secured route.
            Logger.Write(Services.Severity.Information, "Delete items is called using unsecured API ", "DeleteDocumentsUns", 118);
            CVIndexOperationResp CvIdxResp = new CVIndexOperationResp();
            // A jobId of 0 is refused here, and the handler is never reached. Only a request with
            // a non-zero jobId is forwarded with the unsecured flag set.
            if (req?.jobId == 0)
            {
                this.Logger.Write(Services.Severity.Error, "Delete items unsecured API should be called only from job context", "DeleteDocumentsUns", 123);

                //Set the user error message here.
                CvIdxResp.errList = CvIdxResp.errList ?? new List<Error>();
                // The refusal is reported as error code 1001 inside the body while the HTTP status
                // stays 200. Callers must inspect errList instead of the status code.
                CvIdxResp.errList.Add(new Error()
                {
                    errorCode = 1001,
                    errLogMessage = "Delete items unsecured API should be called only from job context"
                });
            }
            else
            {
                // The handler's response replaces the locally built one entirely, so nothing set
                // on CvIdxResp before this point survives.
                CvIdxResp = dm2MessagesHandler.DeleteDocuments(req, true);
            }
            // Both branches return 200; success and refusal differ only in the body.
            return Ok(CvIdxResp);
        }

        /// <summary>
        /// Delete CI Documents
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("/DeleteCIDocs")]
        public IActionResult DeleteCIDocuments([FromBody]CVSearchReq req)
        {
            // The CVSearchReq body is forwarded untouched; any selection of documents to delete
            // happens in the handler.
            return Ok(dm2MessagesHandler.DeleteCIDocuments(req));
        }

        /// <summary>
        /// (WA)
        /// Registers a REST side work area based on WARegisterSiteData.
        /// </summary>
        [HttpPost("addWAData")]
        public IActionResult addWAData()
        {
            // The raw request body is passed on without model binding, so the handler parses the
            // payload itself. The stream is not read here, and in ASP.NET Core it can normally be
            // read only once.
            Stream requestMsg = this.Request.Body;
            return Ok(dm2MessagesHandler.addWAData(requestMsg));
        }

        /// <summary>
        /// (WA)
        /// Adds a view only user to a REST side WA.
        /// </summary>
        [HttpPost("addWAViewOnlyUser")]
        public IActionResult addWAViewOnlyUser([FromBody] WARegisterSiteData requestMsg)
        {
            // Unlike addWAData, this route relies on model binding into WARegisterSiteData.
            return Ok(dm2MessagesHandler.addWAViewOnlyUser(requestMsg));
        }

        /// <summary>
        /// Analyses the data and styles.
        /// </summary>
        /// <returns>The review set data.</returns>
        [HttpPost("analyseReviewSetData")]
        public IActionResult AnalyseReviewSetData([FromBody] AnalyzeDataReq requestMsg)
        {
            return Ok(dm2MessagesHandler.AnalyseReviewSetData(requestMsg));
        }

        /// <summary>
        /// POST: Submits a Central Index Task.
        /// </summary>
        /// <param name="requestMsg">Request message.</param>
        [HttpPost("CreateCITask")]
        public IActionResult CreateCITask([FromBody] CITaskMsgReq requestMsg)
        {
            return Ok(dm2MessagesHandler.CreateCITask(requestMsg));
        }

        /// <summary>
        /// POST: Submits a request for getting the list of commands on the given entity.
        /// </summary>
        /// <param name="req">Request message.</param>
        [HttpPost("GetCommands")]
        public IActionResult GetCommands([FromBody] DM2CmdRequest req)
        {
            // Get the user creds 
            UserEntity loggedInUser = null;
            // The session fills loggedInUser through the ref argument. The next lines use its
            // userName, so they need a logged-in session.
            this.WebSessionInfo.GetLoggedInUserInfo(ref loggedInUser);

            Commands cmd = new Commands();
            // Commands are looked up for the user name from the session, not for any user named in
            // the request body.
            return Ok(cmd.GetCommands(req, loggedInUser.userName));
        }

        /// <summary>
        /// GET: Check if current user has Command Central capabilities
        /// </summary>
        /// <returns></returns>
        [HttpGet("HasCommandRights")]
        public IActionResult HasCommandRights()
        {
            // Starts as the lowercase string "false", which is what an exception produces. A
            // successful check returns bool.ToString(), which is "True" or "False" with a capital
            // letter. Callers comparing strings must allow for both casings.
            string retResult = "false";
            try
            {
                // Get current user
                UserEntity loggedInUser = null;
                // The rights check uses userGUID from the session. Without a logged-in user the
                // next member access throws and is caught below, yielding "false".
                this.WebSessionInfo.GetLoggedInUserInfo(ref loggedInUser);

                // check if user has comm cent rights
                Commands cmd = new Commands();
                bool userCommCentralCaps = cmd.HasCommandRights(loggedInUser.userGUID);
                retResult = userCommCentralCaps.ToString();

                // Logged at Verbose level only, so the outcome of the rights check does not show
                // in normal logs.
                this.Logger.Write(Services.Severity.Verbose, "User " + (userCommCentralCaps ? "has" : "doesnt have") + " Command capabilities", "HasCommandRights", 199);
            }

            catch (Exception exp)
            {
                this.Logger.Write(Services.Severity.Error, exp, "HasCommandRights", 203);
            }

            // The response is always 200 with a string body, whether the check succeeded, failed
            // or threw.
            return Ok(retResult);
        }

        /// <summary>
        /// Submits the central index item request that will be handled and then passed to cidbcore.
        /// </summary>
        /// <param name="requestMsg">Central index item request message.</param>
        /// <returns>Success if request is correctly passed.</returns>
        [HttpPost("SubmitTransaction")]
        public IActionResult SubmitTransaction([FromBody] CVCentralIndexItemReq req)
        {
            // Starts null and is always replaced: either by SubmitTransaction's result or by the
            // error response built in the catch block.
            GenericResp resp = null;
            try
            {
                // Calls SearchImpl directly rather than going through dm2MessagesHandler.
                resp = new SearchImpl().SubmitTransaction(req);
            }
            catch (Exception exp)
            {
                this.Logger.Write(Services.Severity.Error, exp, "SubmitTransaction", 220);
                // Any exception becomes a GenericResp with errorCode 1 and the exception message,
                // still sent with 200. The message text therefore reaches the caller.
                resp = new GenericResp { errorCode = 1, errorMessage = exp.Message };
            }

            // Whatever SubmitTransaction returns, including null, is sent as is.
            return Ok(resp);
        }

        /// <summary>
        /// POST: validateUsers - Validates the given users.
        /// This API will help logdb to get information on user delegates and validation of user. 
        /// </summary>
        /// <returns>Validated users, or the request itself when the database returns no result.</returns>
        [HttpPost("validateUsers")]
        public IActionResult ValidateUsers([FromBody] CvEventUsers inputUsers)
        {
            try
            {
                // Logs a count of 0 when either the body or its users list is null, so the log
                // line itself cannot throw.
                this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.LDB_DEBUG, "Count of users requested for validation: [" + (inputUsers != null && inputUsers.users != null ? inputUsers.users.Count : 0) + "]", "ValidateUsers", 232);
                // The database layer receives the request object as bound, including when it is
                // null.
                CvEventUsers retResult = new dmSecurity().validateUsers(inputUsers);
                // Counts as valid only when the result holds at least one user. A null result, a
                // null list and an empty list are all treated the same.
                bool isValidUser = (retResult != null && retResult.users != null && retResult.users.Count > 0);
                if (isValidUser)
                {
                    this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.LDB_DEBUG, "Successfully finished API execution. Returned response with list count # [" + retResult.users.Count + "]", "ValidateUsers", 239);
                }
                else
                {
                    this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.CV_ERROR, "Database layer did not return any result. Sending back request itself as response.", "ValidateUsers", 241);
                }
                // When nothing came back, the request itself is echoed with 200. The response
                // shape stays CvEventUsers either way, so callers cannot tell validation from
                // fallback by type alone.
                return Ok(isValidUser ? retResult : inputUsers);
            }
            catch (Exception exp)
            {
                this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.CV_ERROR, exp, "ValidateUsers", 247);
            }
            // BadRequest is reached only after an exception from logging or validation. Every
            // normal path returns earlier with 200.
            return BadRequest();
        }

        /// <summary>
        /// POST: Updates the metadata.
        /// </summary>
        /// <param name="itemList">Item list.</param>
        [HttpPost("UpdateMetadata")]
        public IActionResult UpdateMetadata([FromBody] CVCentralIndexItemReq itemList)
        {
            GenericResp resp = null;
            try
            {
                // Same error contract as SubmitTransaction: exceptions become errorCode 1 with the
                // message, and the status is still 200.
                resp = new SearchImpl().UpdateMetadata(itemList);
            }
            catch (Exception exp)
            {
                this.Logger.Write(Services.Severity.Error, exp, "UpdateMetadata", 265);
                resp = new GenericResp { errorCode = 1, errorMessage = exp.Message };
            }
            return Ok(resp);
        }

        /// <summary>
        /// POST: Updates the path.
        /// </summary>
        /// <param name="itemList">Item list.</param>
        [HttpPost("UpdatePath")]
        public IActionResult UpdatePath([FromBody] CVCentralIndexItemReq itemList)
        {
            GenericResp resp = null;
            try
            {
                // Same error contract as SubmitTransaction: exceptions become errorCode 1 with the
                // message, and the status is still 200.
                resp = new SearchImpl().UpdatePath(itemList);
            }
            catch (Exception exp)
            {
                this.Logger.Write(Services.Severity.Error, exp, "UpdatePath", 282);
                resp = new GenericResp { errorCode = 1, errorMessage = exp.Message };
            }
            return Ok(resp);
        }

        /// <summary>
        /// POST: Updates the items.
        /// </summary>
        /// <param name="itemList">Item list.</param>
        [HttpPost("UpdateItems")]
        public IActionResult UpdateItems([FromBody] CVCentralIndexItemReq itemList)
        {
            GenericResp resp = null;
            try
            {
                // Same error contract as SubmitTransaction: exceptions become errorCode 1 with the
                // message, and the status is still 200.
                resp = new SearchImpl().UpdateItems(itemList);
            }
            catch (Exception exp)
            {
                this.Logger.Write(Services.Severity.Error, exp, "UpdateItems", 299);
                resp = new GenericResp { errorCode = 1, errorMessage = exp.Message };
            }

            return Ok(resp);
        }

        /// <summary>
        /// POST: Sets the current user preferences for administrator delete paging based on indexServerId using GetAdminPrefOperReq input mesage object
        /// </summary>
        /// <param name="reqMsg"></param>
        /// <returns></returns>
        [HttpPost("setUserPref")]
        public IActionResult setUserPref([FromBody] GetAdminPrefOperReq reqMsg)
        {
            return Ok(dm2MessagesHandler.setUserPref(reqMsg));
        }

        /// <summary>
        /// POST: Add a search query to history of a tagset
        /// </summary>
        /// <param name="reqMsg"></param>
        /// <returns></returns>
        [HttpPost("UpdateSearchQuery")]
        public IActionResult UpdateSearchQuery([FromBody] SearchQuery reqMsg)
        {
            return Ok(dm2MessagesHandler.UpdateSearchQuery(reqMsg));
        }

        /// <summary>
        /// Post method for doing download and indexing. Form data validation based on input message DM2CmdValidateActionReq.  
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("ValidateAction")]
        public IActionResult ValidateAction([FromBody]DM2CmdValidateActionReq reqMsg)
        {
            return Ok(dm2MessagesHandler.ValidateAction(reqMsg));
        }

        /// <summary>
        /// Validates the export inputs.
        /// </summary>
        /// <returns>The export inputs.</returns>
        /// <param name="reqMsg">Request message.</param>
        [HttpPost("ValidateExportInputs")]
        public IActionResult ValidateExportInputs([FromBody] GDownLoadItem reqMsg)
        {
            return Ok(dm2MessagesHandler.ValidateExportInputs(reqMsg));
        }

        /// <summary>
        /// Get user smtp info based on GetLegacyDN query string
        /// </summary>
        /// <returns></returns>
        [HttpGet("getUserSmtp")]
        public IActionResult GetUserSmtp()
        {
            CvEventUser retResult = null;
            string legacyDN = this.GetConvertParameter<string>("legacyDN", "GetUserSmtp");
            // The legacyDN value is URL-decoded once more before use. The decoded form is what
            // gets looked up, logged and passed to GetSmtpAddrFromLegacyDN. For example, "%2F" in
            // the retrieved value becomes "/".
            legacyDN = System.Web.HttpUtility.UrlDecode(legacyDN);
            // The domain for the directory query is derived from the legacy DN, not from the
            // logged-in user.
            UserInfo logonUser = utils.GetUserInfoFromDNName(legacyDN);
            // A domain name is required to reach the directory. Without one the action logs and
            // returns null with 200.
            if (logonUser != null && logonUser.domain != null && !string.IsNullOrEmpty(logonUser.domain.domainName))
            {
                Authenticator authObj = new Authenticator();
                authObj.LiteMode = true;
                authObj.ADServerName = logonUser.domain.domainName;
                // Binds with the domain's stored service account, whose password is decrypted just
                // for this call. A failed bind leaves retResult null.
                if (authObj.AuthenticateAgainstAD(logonUser.domain.serviceUserName, DM2WebLib.dmConf.GetDecryptedPassword(logonUser.domain.servicePassword),
                    logonUser.domain.domainName, logonUser.domain.secureLDAP, 0, ""))
                {
                    // The address lookup runs on the same Authenticator that just authenticated,
                    // so it must follow a successful AuthenticateAgainstAD.
                    retResult = authObj.GetSmtpAddrFromLegacyDN(legacyDN);
                }
                else
                    this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.CV_ERROR, "Could not authenticate service-user:[" + logonUser.domain.serviceUserName + "] to Active Directory of domain:[" + logonUser.domain.domainName + "] for legacyDN:[" + legacyDN + "]", "GetUserSmtp", 357);
            }
            else
                this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.CV_ERROR, "Could not fetch domain information for legacyDN:[" + legacyDN + "]", "GetUserSmtp", 362);
            // null on every failure path, so callers must treat a null body as "no address found".
            return Ok(retResult);
        }

        /// <summary>
        /// Gets public sharing user identifier.
        /// </summary>
        /// <returns>The public sharing user identifier.</returns>
        [HttpGet("/dblayer/GetPublicSharingUserId")]
        public IActionResult GetPublicSharingUserId()
        {
            return Ok(dm2MessagesHandler.GetPublicSharingUserId());
        }

        /// <summary>
        /// Gets indexing client type.
        /// </summary>
        /// <returns>The indexing client type.</returns>
        [HttpGet("/dblayer/GetIndexingClientType")]
        public IActionResult GetIndexingClientType([FromQuery]int subclientId)
        {
            return Ok(dm2MessagesHandler.GetIndexingClientType(subclientId));
        }

        /// <summary>
        /// Gets a list of groupid which this user is participating. Higher group membership are resolved here. i.e if user is one of member of group A which is nested in group B. Then this API will return group id for both of them.
        /// </summary>
        /// <returns>List of groupids which this user is participating</returns>
        [HttpGet("/dblayer/GetGroupIdsOfUser")]
        public IActionResult GetGroupIdsOfUser([FromQuery]int userId)
        {
            return Ok(dm2MessagesHandler.GetGroupIdsOfUser(userId));
        }

        /// <summary>
        /// Gets a boolean result which indicates whetever permission check needs to be done for this subclient
        /// </summary>
        /// <returns>Boolean value which has result</returns>
        [HttpGet("/dblayer/GetEnablePermissionCheck")]
        public IActionResult GetEnablePermissionCheck([FromQuery]int subclientId)
        {
            return Ok(dm2MessagesHandler.GetEnablePermissionCheck(subclientId));
        }

        /// <summary>
        /// Gets the delimiter for this subclient
        /// </summary>
        /// <returns></returns>
        [HttpGet("/dblayer/GetDelimiter")]
        public IActionResult GetDelimiter([FromQuery]int subclientId)
        {
            return Ok(dm2MessagesHandler.GetDelimiter(subclientId));
        }

        /// <summary>
        /// Gets a list of clients available for this user into the index system. It does a user validation before processing
        /// </summary>
        /// <param name="userName">user need to be validated</param>
        /// <param name="domain">domain for validation</param>
        /// <param name="siteMode">Index mode requested for Validation</param>
        /// <returns>List of clientId and client name</returns>
        [HttpPost("/getClientListFromGuid/")]
        public IActionResult GetClientListFromGuid([FromQuery]string userguid, [FromQuery]int siteMode)
        {
            return Ok(dm2MessagesHandler.GetClientListFromGuid(userguid, siteMode));
        }

        /// <summary>
        /// Gets a list of caseId and name for all cases where given container is part of.
        /// </summary>
        /// <param name="containerGuid">Container guid which cases names are requested</param>
        /// <returns>List of caseId and Name</returns>
        [HttpGet("/getCaseNamesForReviewSet")]
        public IActionResult getCaseNamesForReviewSet([FromQuery]string containerGuid)
        {
            return Ok(dm2MessagesHandler.getCaseNamesForReviewSet(containerGuid));
        }

        /// <summary>
        /// Gets the list of app types whom delete is allowed by administrator, which are eligible for delete 
        /// </summary>
        /// <returns></returns>
        [HttpGet("/GetAllowedAppTypesForAdminDelete")]
        public IActionResult GetAllowedAppTypesForAdminDelete()
        {
            return Ok(dm2MessagesHandler.GetAllowedAppTypesForAdminDelete());
        }


        /// <summary>
        /// Gets a list of files along with its clientid, appType, destination path parameters based on input keyword, user, startIndex, pageSize, itemType, clientName, path parameters
        /// </summary>
        /// <returns></returns>
        [HttpGet("/doContentBrowse/")]
        public IActionResult doContentBrowse([FromQuery]string keyword, [FromQuery]string user, [FromQuery]int startIndex, [FromQuery]int pageSize, [FromQuery]string itemType, [FromQuery]string clientName, [FromQuery]string path)
        {
            return Ok(dm2MessagesHandler.doCIBrowse(keyword, user, startIndex, pageSize, itemType, clientName, path));
        }

        /// <summary>
        /// Gets the list of containers browsed based on input parameters req(GetContainersReq)
        /// </summary>
        /// <returns></returns>
        [HttpPost("/GetContainers/")]
        public IActionResult GetContainers([FromBody]GetContainersReq req)
        {
            return Ok(dm2MessagesHandler.GetContainers(req));
        }

        #region Tags Operations - CRUD

        /// <summary>
        /// Creates the new tag for given tagset. SaveTagSetReq is input message. Which consists of name and operation type.
        /// </summary>
        /// <param name="TagCreationReq">SaveTagSetReq message required for Tag Creation</param>
        /// <returns></returns>
        [HttpPost("/EDiscovery/Tags")]
        public IActionResult SaveTag([FromBody] ContainerTags tagCreationReq)
        {
            // Create and update share one validation path; only the operation type differs.
            return validateSaveTagRequest(tagCreationReq, CommonMsg.OperationType.OPERATION_TYPE_CREATE);
        }


        /// <summary>
        /// Shared by SaveTag and UpdateTag. Checks run in a fixed order: missing body, then missing
        /// or zero tagset id, then missing or unnamed tags. Each failure throws HandlerException
        /// with 400 and its own code (460, 464, 468), so the first failing check decides the
        /// message.
        /// </summary>
        private IActionResult validateSaveTagRequest(ContainerTags tagCreationReq, CommonMsg.OperationType opType)
        {
            if (tagCreationReq == null)
            {
                throw new HandlerException(HttpStatusCode.BadRequest, "Input payload is missing. API expects input structure ContainerTags", 460);
            }
            // A containerId of 0 counts as missing, so tagset id 0 can never be used here.
            if (tagCreationReq.container == null || tagCreationReq.container.containerId == 0)
            {
                throw new HandlerException(HttpStatusCode.BadRequest, "Input TagSet is missing. tagsetId value must be set in container node of the input payload", 464);
            }
            // Rejects the whole request if any tag has a null or empty name, even though only the
            // first tag is saved below.
            if (tagCreationReq.tags == null || tagCreationReq.tags.Count == 0 || tagCreationReq.tags.Where(t=>string.IsNullOrEmpty(t.name)).Count() > 0)
            {
                throw new HandlerException(HttpStatusCode.BadRequest, "Tag name is missing.", 468);
            }

            // Only tags[0] is used; any further tags are validated and then ignored. On create the
            // tag id is forced to 0 regardless of what the body sends. On modify, tags[0].tagId
            // from the body identifies the tag to change.
            return Ok(dm2MessagesHandler.SaveTag(tagCreationReq.container.containerId, tagCreationReq.tags[0].name, tagCreationReq.tags[0].description, opType == CommonMsg.OperationType.OPERATION_TYPE_CREATE ? 0 : tagCreationReq.tags[0].tagId));
        }

        /// <summary>
        /// Updates the  tag for given tagset. SaveTagSetReq is input message. Which consists of name, taggedSetId and operation type.
        /// </summary>
        /// <param name="TagCreationReq">SaveTagSetReq message required for Tag update</param>
        /// <returns></returns>
        [HttpPut("/EDiscovery/Tags")]
        public IActionResult UpdateTag([FromBody] ContainerTags tagCreationReq)
        {
            // Goes through the same checks as create. The MODIFY type makes SaveTag receive the
            // tag id from the body instead of 0.
            return validateSaveTagRequest(tagCreationReq, CommonMsg.OperationType.OPERATION_TYPE_MODIFY);
        }
        #endregion

        /// <summary>
        /// Lists all TagSets.
        /// GET parameters: site, getEntityOptions
        /// </summary>
        /// <returns>Returns a list of all TagSets based on input options as parameter</returns>
        [HttpGet("/EDiscovery/TagSets")]
        public IActionResult GetTagsets()
        {
            this.Logger.Write(Services.Severity.Verbose, "Request received", "GetTagsets", 489);
            // Defaults to tagsets in SERVER site mode; the query may override the site below.
            GetContainersReq req = new GetContainersReq();
            req.entityType = DM2ContentIndexingDataContract.DM2EntityType.ET_EDISCOVERY_TAG_SET;
            req.site = DM2ContentIndexingDataContract.SiteMode.SERVER;
            int site = this.GetConvertParameter<int>("site", 0, "GetTagsets");
            // Only a positive value that is a defined SiteMode replaces the default. For example,
            // site=0, a missing site or an undefined number all keep SERVER.
            if (site > 0 && Enum.IsDefined(typeof(DM2ContentIndexingDataContract.SiteMode), site))
            {
                req.site = (DM2ContentIndexingDataContract.SiteMode)site;
            }
            // Read before the id check because a lookup by id discards these options again below.
            req.getContainerOptions = getEntityOptionsParam();
            //Get by Id
            int tagSetId = this.GetConvertParameter<int>("tagSetId", 0, "GetTagsets");
            // A positive tagSetId narrows the request to that single container. 0 or a missing
            // value lists all tagsets.
            if (tagSetId > 0)
            {
                req.containers = new List<Container>
                {
                    new Container(){containerId = tagSetId}
                };
                // Resets the options to the enum's zero value, so any getEntityOptions in the
                // query has no effect on a lookup by id. GetAllTags keeps the options when an id
                // is given, so the two routes differ here.
                req.getContainerOptions = default(DM2GetEntityOptions);
            }
            this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.LDB_INFO, $"Requested inputs: Ownership options = {req.getContainerOptions}, id = {tagSetId}, site = {site}", "GetTagsets", 519);
            GetContainersResp tagSets = dm2MessagesHandler.GetContainers(req);
            // Logs 0 when the response or its container list is null.
            this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.LDB_INFO, $"Number of sets returned in current response: {tagSets?.containers?.Count ?? 0}", "GetTagsets", 521);
            return Ok(tagSets);
        }

        /// <summary>
        /// Reads getEntityOptions from the query, defaulting to 0. Any value that is not a defined
        /// DM2GetEntityOptions member, including 0 if 0 is not defined, maps to NONE rather than
        /// failing the request.
        /// </summary>
        private DM2GetEntityOptions getEntityOptionsParam()
        {
            int type = this.GetConvertParameter<int>("getEntityOptions", 0, "getEntityOptionsParam");
            if (!Enum.IsDefined(typeof(DM2GetEntityOptions), type))
            {
                return DM2GetEntityOptions.NONE;
            }
            return (DM2GetEntityOptions)type;
            
        }

        /// <summary>
        /// Lists all tags.
        /// GET parameters: tagsetId, getEntityOptions
        /// </summary>
        /// <returns>Returns a list of all tags based on input options as parameter</returns>
        [HttpGet("/EDiscovery/Tags")]
        public IActionResult GetTags()
        {
            this.Logger.Write(Services.Severity.Verbose, "Request received", "GetTags", 539);
            try
            {
                // Reads its own query parameters; GetTags passes nothing explicitly.
                GetAllContainerResp tagSetRetResult = GetAllTags();

                if (tagSetRetResult?.listOftagSetList?.Count > 0)
                {
                    // The full response is XML-encoded only when LDB_DUMP logging is enabled, so
                    // the serialization cost is paid only at that level.
                    if (this.Logger.IsLogVerboseEnough(DM2WebLib.dmConst.dmLogMsgCategory.LDB_DUMP, "")) { this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.LDB_DUMP, "Tags info returned: [" + XMLHelper.Encode(tagSetRetResult) + "]", "GetTags", 551); }
                }
                else
                {
                    // An empty or null result is logged as an error but still returned with 200.
                    this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.CV_ERROR, "No data found.", "GetTags", 556);
                }
                return Ok(tagSetRetResult);
            }
            catch (Exception exp)
            {
                this.Logger.Write(Services.Severity.Error, exp, "GetTags", 561);
                // Every exception becomes a 500 HandlerException with a fixed message and code
                // 562. The original exception appears only in the log.
                throw new HandlerException(HttpStatusCode.InternalServerError, "Server encounter unhandled exception fetching tags.", 562);
            }

        }

        /// <summary>
        /// Gets all tags.
        /// GET parameters: tagsetId, getEntityOptions
        /// </summary>
        /// <returns>The all tags.</returns>
        public GetAllContainerResp GetAllTags()
        {
            // A tagSetId of 0 or a missing one means all tagsets visible to the user.
            int tagSetId = this.GetConvertParameter<int>("tagSetId", 0, "GetAllTags");
            UserEntity logonUser = null;
            // The session user's GUID scopes the request, so without a logged-in session the
            // initializer below throws.
            this.WebSessionInfo.GetLoggedInUserInfo(ref logonUser);

            GetContainersReq getContainersReq = new GetContainersReq
            {
                entityType = DM2ContentIndexingDataContract.DM2EntityType.ET_EDISCOVERY_TAG_SET,
                userGuid = logonUser.userGUID,
                getContainerOptions = getEntityOptionsParam()
            };
            // Unlike GetTagsets, getContainerOptions is kept when an id is given.
            if (tagSetId > 0)
            {
                getContainersReq.containers = new List<Container>
                {
                    new Container(){containerId = tagSetId}
                };
            }
            this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.LDB_INFO, $"Requested inputs: setId = {tagSetId}, ownership options = {getContainersReq.getContainerOptions}", "GetAllTags", 589);
            // Calls TagsImpl directly rather than going through dm2MessagesHandler.
            return new TagsImpl().GetAllTags(getContainersReq);

        }

        /// <summary>
        /// Performs the container operation based on input message ContainerOperationReq. Example: Create/Update/Delete/Invite/accept invitation
        /// </summary>
        /// <param name="req">inputmessage to specify operation type</param>
        /// <returns></returns>
        [HttpPost("/PerformContainerOperation/")]
        public IActionResult PerformContainerOperation([FromBody]ContainerOperationReq req)
        {
            return Ok(dm2MessagesHandler.PerformContainerOperation(req));
        }

        /// <summary>
        /// Get all entities that are shared with other users or groups.
        /// </summary>
        /// <param name="entityId">ID of container (case, tagset, collection) or the container item (tag)</param>
        /// <param name="entityType">Specifies if entity is container (case, tagset, collection) or tag (value 0 indicates container, 2 tag </param>
        /// <returns>Returns Json array of users and associated groups.</returns>
        [HttpGet("/Ediscovery/{entityId}/{entityType}/SharedObjects")]
        public IActionResult GetSharedObjectsOnEntity(int entityId, int entityType)
        {
            // Both ids come from the route path. Per the doc comment, entityType 0 means a
            // container and 2 means a tag.
            return Ok(dm2MessagesHandler.getSharedObjectsOnEntity(entityId, entityType));
        }

        /// <summary>
        /// Performs the container item operation based on input message PerformContainerItemOperation. Example: Add/Update/Delete
        /// </summary>
        /// <param name="req">message to specify operation type</param>
        /// <returns></returns>
        [HttpPost("/ContainerItems/")]
        public IActionResult PerformContainerItemOperation([FromBody]ContainerItemOpearationReq req)
        {
            return Ok(dm2MessagesHandler.PerformContainerItemOperation(req));
        }

        /// <summary>
        /// Deletes one or more containers from edisocovery database
        /// </summary>
        /// <param name="containerDeleteRequest">request message containing list of caseIds</param>
        /// <returns></returns>
        [HttpPost("/Containers/Action/Delete/")]
        public IActionResult DeleteContainers([FromBody]ContainerDeleteRequest req)
        {
            return Ok(dm2MessagesHandler.DeleteContainers(req));
        }

        /// <summary>
        /// Aws signature validation.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="stringToSign"></param>
        /// <param name="clientIP"></param>
        /// <returns></returns>
        [HttpGet("isAwsSignatureValid")]
        public IActionResult isAwsSignatureValid([FromQuery]string userName, [FromQuery]string stringToSign, [FromQuery]string clientIP)
        {
            return Ok(dm2MessagesHandler.isAwsSignatureValid(userName, stringToSign, clientIP));
        }

        /// <summary>
        /// Gets the download center file stream as response output for mis proxy gateway stream interface
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("Stream/getDownloadCenterFileStream")]
        public IActionResult getDownloadCenterFileStream([FromBody]OpenFileReq req)
        {
            // deletefile="true"
            bool deleteFileAfterStreaming = this.GetConvertParameter<bool>("deletefile", false, "getDownloadCenterFileStream");

            // Must run before the header code below, because this call is what fills
            // downloadFilePath, downloadFileSize and restoreFolderToDelete on the handler.
            Stream responseStream = downloadHandler.getDownloadCenterFileStream(req, deleteFileAfterStreaming);
            // Each header is added only when the handler produced a value; empty paths are left
            // out.
            if (!string.IsNullOrEmpty (downloadHandler.downloadFilePath)) { HttpContext.Response.Headers["DownloadFilePath"] = downloadHandler.downloadFilePath; }
            // -1 marks an unknown size, in which case no DownloadFileSize header is sent.
            if (downloadHandler.downloadFileSize != -1) { HttpContext.Response.Headers["DownloadFileSize"] = downloadHandler.downloadFileSize.ToString(); }
            if (!string.IsNullOrEmpty(downloadHandler.restoreFolderToDelete)) { HttpContext.Response.Headers["RestoreFolderToDelete"] = downloadHandler.restoreFolderToDelete; }

            // The stream itself is returned as the body. The headers above must be set before
            // this, because they cannot be added once the response has started.
            return Ok(responseStream);
        }

        /// <summary>
        /// start and pagesize come from bound query values. orderBy defaults to an empty string and
        /// viewAll to false when absent.
        /// </summary>
        [HttpGet("ViewCommands")]
        public IActionResult ViewCommands([FromQuery]int start, [FromQuery]int pagesize)
        {
            string orderBy = this.GetConvertParameter<string>("orderBy", string.Empty, "ViewCommands");
            bool viewAll = this.GetConvertParameter<bool>("viewAll", false, "ViewCommands");
            return Ok(dm2MessagesHandler.ViewCommands(start, pagesize, orderBy, viewAll));
        }


        /// <summary>
        /// This Get method is to fetch the entity extractor module information.JSON format.
        /// </summary>
        /// <param name="clientInfo">Client information.</param>
        [HttpPost("Entities/Action/Fetch")]
        public IActionResult GetEntityExtractorInfo([FromBody]string request)
        {
            // The body is bound as a single string and passed through as is.
            return Ok(dm2MessagesHandler.GetEntityExtractorInfo(request));
        }

        /// <summary>
        /// Gets the download location or password to open document on download request.
        /// </summary>
        /// <returns>The download.</returns>
        /// <param name="request">Request input message for converting a document.</param>
        [HttpPost("download/PostProcess")]
        public IActionResult PostProcessDownload([FromBody] PostProcessDownloadReq request)
        {
            return Ok(dm2MessagesHandler.PostProcessDownload(request));
        }

        /// <summary>
        /// Gets the RSS feed in json format, given a search phrase and/or preview URL.
        /// </summary>
        /// <returns>The get RSS feed.</returns>
        /// <param name="keyword">Search phrase.</param>
        /// <param name="startIndex">Start index.</param>
        /// <param name="pageSize">Page size.</param>
        /// <param name="userName">Optional user name.</param>
        /// <param name="previewUrlPrefix">Preview URL prefix.</param>
        [HttpGet("doGetRSSFeed")]
        public IActionResult doGetRSSFeed([FromQuery]string keyword, [FromQuery]uint startIndex, [FromQuery]uint pageSize, [FromQuery]string userName, [FromQuery]string previewUrlPrefix)
        {
            // Both paging values are bound as uint and cast to int unchecked. A startIndex of
            // 4294967295 reaches the handler as -1.
            return Ok(dm2MessagesHandler.doGetRSSFeed(keyword, (int)startIndex, (int)pageSize, userName, previewUrlPrefix));
        }

        /// <summary>
        /// DELETE: Delete CI Documents
        /// </summary>
        /// <param name="inputMessage"></param>
        /// <returns></returns>
        [HttpPost("EraseCIDocs")]
        public IActionResult EraseCIDocuments([FromBody] CVSearchReq inputMessage)
        {
            return Ok(dm2MessagesHandler.EraseCIDocuments(inputMessage));
        }
        /// <summary>
        /// POST: Process CI Preview retention rules based on index Id
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("/ContentIndexing/ProcessPreviewRetention")]
        public IActionResult ProcessCIPreviewRetention([FromBody]CVCentralIndexItemReq req)
        {
            return Ok(dm2MessagesHandler.ProcessCIPreviewRetention(req));
        }

        /// <summary>
        /// Gets list of content analyzer clouds
        /// </summary>
        /// <returns>return list of content analyzer clouds</returns>
        [HttpGet("getContentAnalyzerCloud")]
        public IActionResult getContentAnalyzerCloud()
        {
            return Ok(dm2MessagesHandler.getContentAnalyzerCloud());
        }

        /// <summary>
        /// Gets the document detail by document ID
        /// </summary>
        /// <param name="docid">Document ID</param>
        /// <param name="user">User Name</param>
        /// <param name="mode">mode</param>
        /// <returns></returns>
        [HttpGet("GetDocPreview")]
        public IActionResult GetDocPreview([FromQuery]string user, [FromQuery]uint mode, [FromQuery]string docid  )
        {
            // keyword defaults to null and cloudId to 0 when absent from the query.
            string keyword = this.GetConvertParameter<string>("keyword", null, "GetDocPreview");
            int cloudId = this.GetConvertParameter<int>("cloudId", 0, "GetDocPreview");
            // mode is bound as uint and cast to int unchecked before reaching the handler.
            return Ok(dm2MessagesHandler.GetDocPreview(user, (int)mode, docid, keyword, cloudId ));
        }

        /// <summary>
        /// Takes no input; the handler decides what to return.
        /// </summary>
        [HttpGet("GetOutlookCommands")]
        public IActionResult GetOutlookCommands()
        {
            return Ok(dm2MessagesHandler.GetOutlookCommands());
        }

        /// <summary>
        /// Uses the GetContainerItemReq from DM2ContentIndexingMsg, not the type of the same name
        /// in DM2ContentIndexingDataContract used by GetAnalyticsExportItems.
        /// </summary>
        [HttpPost("GetRecentSearches")]
        public IActionResult GetRecentSearches([FromBody] DM2ContentIndexingMsg.GetContainerItemReq inputMessage)
        {
            return Ok(dm2MessagesHandler.GetRecentSearches(inputMessage));
        }

        /// <summary>
        /// The body is forwarded unchanged to the handler.
        /// </summary>
        [HttpPost("GetSearchServer")]
        public IActionResult GetSearchServer_MSG([FromBody]GetSearchServerInfoReq GetSearchServerInfoReq)
        {
            return Ok(dm2MessagesHandler.GetSearchServer_MSG(GetSearchServerInfoReq));
        }

        /// <summary>
        /// The body is forwarded unchanged to the handler.
        /// </summary>
        [HttpPost("SetCommcellProfileReq")]
        public IActionResult SetCommcellProfileReq_MSG([FromBody]CommcellProfileReq CommcellProfileReq)
        {
            return Ok(dm2MessagesHandler.SetCommcellProfileReq_MSG(CommcellProfileReq));
        }
        /// <summary>
        /// GET: Get list of cases under caseManager for user
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        [HttpGet("caseManager/getCaseList")]
        public IActionResult getCaseManagerList([FromQuery]uint userId)
        {
            // Paging defaults to offset 0 and limit 0 when startIndex and pageSize are absent.
            PagingConfig pageConfig = new PagingConfig();
            pageConfig.offset = this.GetConvertParameter<int>("startIndex", 0, "getCaseManagerList");
            pageConfig.limit = this.GetConvertParameter<int>("pageSize", 0, "getCaseManagerList");
            // The sort direction is sent as a string. The default is the enum member's name,
            // "ASC", not its numeric value.
            string sortDir = this.GetConvertParameter<string>("sortDirection", SortDir.ASC.ToString(), "getCaseManagerList");
            pageConfig.sortField = this.GetConvertParameter<string>("sortBy", "", "getCaseManagerList");

            bool isExport = this.GetConvertParameter<bool>("isExport", false, "getCaseManagerList");
            // caseId defaults to 0 and caseIdList to an empty string. The handler receives both
            // alongside the paging settings.
            int caseId = this.GetConvertParameter<int>("caseId", 0, "getCaseManagerList");
            string caseIdList = this.GetConvertParameter<string>("caseIdList", string.Empty, "getCaseManagerList");
            // userId is bound as uint and cast to int unchecked.
            return Ok(dm2MessagesHandler.getCaseManagerList((int)userId, pageConfig, sortDir, isExport, caseId, caseIdList));
        }

        /// <summary>
        /// POST: Gets list of users and clients of a case
        /// </summary>
        /// <param name="caseInfo"></param>
        /// <returns></returns>
        [HttpPost("caseManager/getCaseUserClients")]
        public IActionResult getCaseUserClients([FromBody]CaseInfo inputMessage)
        {
            return Ok(dm2MessagesHandler.getCaseUserClients(inputMessage));
        }

        /// <summary>
        /// POST: Get clients/users/groups which has similar holds as input list
        /// </summary>
        /// <param name="msgRequest"></param>
        /// <returns></returns>
        [HttpPost("caseManager/getClientsOrGroupsApplicableToHold")]
        public IActionResult getClientsOrGroupsApplicableToHold([FromBody]CaseClientEntities msgRequest)
        {
            return Ok(dm2MessagesHandler.getClientsOrGroupsApplicableToHold(msgRequest));
        }

        /// <summary>
        /// Gets the download file stream and delivers it to individual file stream, so that multiple file can be sent back to respone formatter.
        /// </summary>
        /// <returns>The file stream output to be accessed by proxy gateway middle ware or client tool.</returns>
        /// <param name="req">Req specifies all possible parameter for fetching the file stream.</param>
        [HttpPost("/DownloadFileStream")]
        public IActionResult DownloadFileStream([FromBody] OpenFileReq req)
        {
            return Ok(dm2MessagesHandler.DownloadFileStream(req));
        }

        /// <summary>
        /// Get Analytics Application list
        /// </summary>
        /// <returns></returns>
        [HttpGet("getAnalyticsApplication")]
        public IActionResult GetAnalyticsApplication()
        {
            return Ok(dm2MessagesHandler.GetAnalyticsApplication());
        }

        /// <summary>
        /// Get Analytics Client
        /// </summary>
        /// <param name="similarityCheck"></param>
        /// <param name="clientId"></param> 
        /// <returns></returns>
        [HttpGet("getAnalyticsClients")]
        public IActionResult GetAnalyticsClients()
        {
            // -1 marks an absent siteMode and null an absent clientId; the handler must tell these
            // apart from real values.
            int siteMode = this.GetConvertParameter<int>("siteMode", -1, "GetAnalyticsClients");
            string clientId = this.GetConvertParameter<string>("clientId", null, "GetAnalyticsClients");
            return Ok(dm2MessagesHandler.GetAnalyticsClients(siteMode, clientId));
        }

        /// <summary>
        /// Get Analytics Engine by Type
        /// </summary>
        /// <param name="type"></param>  
        /// <returns></returns>
        [HttpGet("getAnalyticsEngineByType")]
        public IActionResult GetAnalyticsEngineByType()
        {
            string type = this.GetConvertParameter<string>("type", null, "GetAnalyticsEngineByType");
            return Ok(dm2MessagesHandler.GetAnalyticsEngineByType(type));
        }


        /// <summary>
        /// Get Analytics Groups
        /// </summary>
        /// <param name="analyticsReqType"></param>
        /// <returns></returns>
        [HttpGet("getAnalyticsGroups")]
        public IActionResult GetAnalyticsGroups()
        {
            // 1: to identify it is for analytics client group. 2 is for Math Analytics search groups
            int siteMode = this.GetConvertParameter<int>("siteMode", -1, "GetAnalyticsGroups");
            // -1 marks an absent analyticsReqType.
            int analyticsReqType = this.GetConvertParameter<int>("analyticsReqType", -1, "GetAnalyticsGroups");
            string clientGrpId = this.GetConvertParameter<string>("clientGrpId", null, "GetAnalyticsGroups");
            return Ok(dm2MessagesHandler.GetAnalyticsGroups(siteMode, analyticsReqType, clientGrpId));
        }

        /// <summary>
        /// Unlike getAnalyticsGroups, this route takes no siteMode or client group id. It hands the
        /// whole WebSessionInfo to the handler.
        /// </summary>
        [HttpGet("getAnalyticsGroupsMultiCS")]
        public IActionResult getAnalyticsGroupsMultiCS()
        {
            int analyticsReqType = this.GetConvertParameter<int>("analyticsReqType", -1, "getAnalyticsGroupsMultiCS");
            return Ok(dm2MessagesHandler.GetAnalyticsGroupsMultiCS(analyticsReqType, this.WebSessionInfo));
        }

        /// <summary>
        /// Get Search Graph filters
        /// </summary>
        /// <param name="reqWithFilters">CVSearchReq type</param>
        /// <returns>json with wrapped aggregation results</returns>
        [HttpPost("GetFLAAggregates")]
        public IActionResult GetFLAAggregates([FromBody]CVSearchReq req)
        {
            // The session object is passed to the handler together with the request.
            return Ok(dm2MessagesHandler.GetFLAAggregates(req, this.WebSessionInfo));
        }

        /// <summary>
        /// To perform export with item ids
        /// </summary>
        /// <param name="containerItemReq">GetContainerItemReq type</param>
        /// <returns>export status XML</returns>
        [HttpPost("GetAnalyticsExportItems")]
        public IActionResult GetAnalyticsExportItems([FromBody]DM2ContentIndexingDataContract.GetContainerItemReq containerItemReq)
        {
            // Uses the DataContract GetContainerItemReq type, not the DM2ContentIndexingMsg one
            // used by GetRecentSearches.
            return Ok(dm2MessagesHandler.GetAnalyticsExportItems(containerItemReq, this.WebSessionInfo));
        }

        /// <summary>
        /// Takes no input; the handler decides what to return.
        /// </summary>
        [HttpGet("GetCommServTimeZones")]
        public IActionResult GetCommServTimeZones()
        {
            return Ok(dm2MessagesHandler.GetCommServTimeZones());
        }

        /// <summary>
        /// The CVSearchReq body is forwarded unchanged.
        /// </summary>
        [HttpPost("getStats")]
        public IActionResult GetStatistics([FromBody]CVSearchReq searchReq)
        {
            return Ok(dm2MessagesHandler.GetStatistics(searchReq));
        }
        /// <summary>
        /// POST: Gets search suggestions based on given prefix string and cloudID
        /// </summary>
        /// <returns></returns>
        [HttpPost("getSuggestions")]
        public IActionResult GetSuggestions()
        {
            string prefix = this.GetConvertParameter<string>("prefix", "GetSuggestions");
            int siteMode = this.GetConvertParameter<int>("siteMode", "GetSuggestions");
            string cloudID = this.GetConvertParameter<string>("cloudID", "GetSuggestions");
            // apID stays null unless the query holds a positive apid. apid=0, a negative value or
            // a missing value all give null.
            int? apID = null;
            int tempApID = this.GetConvertParameter<int>("apid", 0, "GetSuggestions");
            if (tempApID > 0)
            {
                apID = tempApID;
            }
            string name;
            int userType;
            string guid;
            // Only the session GUID is used for the suggestions; name and userType are read but
            // not used.
            this.WebSessionInfo.GetLoggedInUserInfo(out name, out userType, out guid);
            return Ok(dm2MessagesHandler.GetSearchSuggestions(prefix, guid, siteMode, cloudID, apID));
        }

        /// <summary>
        /// POST: Gets search suggestions based on given field name, prefix string and cloudID
        /// </summary>
        /// <returns></returns>
        [HttpPost("getSuggestionsForField")]
        public IActionResult GetSearchSuggestionsForField()
        {
            string fieldName = this.GetConvertParameter<string>("fieldName", "GetSearchSuggestionsForField");
            string prefix = this.GetConvertParameter<string>("prefix", "GetSearchSuggestionsForField");
            int siteMode = this.GetConvertParameter<int>("siteMode", "GetSearchSuggestionsForField");
            string cloudID = this.GetConvertParameter<string>("cloudID", "GetSearchSuggestionsForField");
            // apID stays null unless the query holds a positive apid, the same as in
            // GetSuggestions.
            int? apID = null;
            int tempApID = this.GetConvertParameter<int>("apid", 0, "GetSearchSuggestionsForField");
            if (tempApID > 0)
            {
                apID = tempApID;
            }
            string name;
            int userType;
            string guid;
            // Only the session GUID is used; name and userType are read but not used.
            this.WebSessionInfo.GetLoggedInUserInfo(out name, out userType, out guid);
            return Ok(dm2MessagesHandler.GetSearchSuggestionsForField(fieldName, prefix, guid, siteMode, cloudID, apID));
        }

        /// <summary>
        /// (WA)
        /// Used to get a list of domains and local users from the parameters passed.
        /// </summary>
        [HttpGet("getWADomains")]
        public IActionResult GetWADomains()
        {
            string WAGUID = this.GetConvertParameter<string>("guid", "GetWADomains");
            return Ok(dm2MessagesHandler.GetWADomains(WAGUID));
        }

        /// <summary>
        /// (WA)
        /// Fetches the reports for a specific WAGUID.
        /// </summary>
        [HttpPost("getWAReports")]
        public IActionResult GetWAReports()
        {
            // The raw body stream goes to the handler without model binding, as in addWAData.
            return Ok(dm2MessagesHandler.GetWAReports(this.Request.Body));
        }

        /// <summary>
        /// (WA)
        /// Fetches the site data from the WA db for a specific WAGUID.
        /// </summary>
        [HttpGet("getWASiteData")]
        public IActionResult GetWASiteData()
        {
            string WAGUID = this.GetConvertParameter<string>("guid", "GetWASiteData");
            return Ok(dm2MessagesHandler.GetWASiteData(WAGUID));
        }


        /// <summary>
        /// (WA)
        /// Fetches a list of views/work areas for a specific email address.
        /// </summary>
        [HttpGet("getWASites")]
        public IActionResult GetWASites()
        {
            string email = this.GetConvertParameter<string>("email", "GetWASites");
            int id = this.GetConvertParameter<int>("id", "GetWASites");
            return Ok(dm2MessagesHandler.GetWASites(email, id));
        }

        /// <summary>
        /// (WA)
        /// Fetches the view/work area title for a specific WA
        /// or fetches the view/work area title based on email and work area id. 
        /// </summary>
        [HttpGet("getWASiteTitle")]
        public IActionResult GetWASiteTitle()
        {
            //WAGUID
            string WAGUID = this.GetConvertParameter<string>("guid", "GetWASiteTitle");

            //email and Work Area ID 
            string email = this.GetConvertParameter<string>("email", "GetWASiteTitle");
            // All three inputs are read on every call, so either lookup style can be used. The
            // handler decides which ones are used.
            int id = this.GetConvertParameter<int>("id", "GetWASiteTitle");
            return Ok(dm2MessagesHandler.GetWASiteTitle(WAGUID, email, id));
        }

        /// <summary>
        /// (WA)
        /// Get the list of users with view only rights for a specific WA.
        /// </summary>
        [HttpGet("getWAViewOnlyUser")]
        public IActionResult GetWAViewOnlyUser()
        {
            string WAGUID = this.GetConvertParameter<string>("guid", "GetWAViewOnlyUser");
            return Ok(dm2MessagesHandler.GetWAViewOnlyUser(WAGUID));
        }

        /// <summary>
        /// GET: Check if user has specific rights on given container or containerItem
        /// </summary>
        /// <returns>iDataAccess Rules permission string</returns>
        [HttpGet("GetUserPermissionsOnEntity")]
        public IActionResult GetUserPermissionsOnEntity()
        {
            int entityType = this.GetConvertParameter<int>("entityType", "GetUserPermissionsOnEntity");
            int entityId = this.GetConvertParameter<int>("entityId", "GetUserPermissionsOnEntity");

            // Both values are read from the query and passed to the handler as they arrive.
            return Ok(dm2MessagesHandler.GetUserPermissionsOnEntity(entityType, entityId));
        }

        #region compliance user search for membership

        /// <summary>
        /// Gets the compliance users and groups.
        /// </summary>
        /// <returns>List of Users and Group on which a given search keyword is matched</returns>
        /// <param name="request">request of type </param>
        [HttpPost("GetComplianceUsersAndGroups")]
        public IActionResult GetComplianceUsersAndGroups([FromBody] GetAllUserAndGroupListReq request)
        {
            return Ok(dm2MessagesHandler.GetComplianceUsersAndGroups(request));
        }

        #endregion

        /// <summary>
        /// Tools exe exporting of PST or native submission
        /// </summary>
        /// <returns>downloadId and other download meta data for export legacy scripting and for eDiscovery web application</returns>
        /// <param name="request">Download request</param>
        [HttpPost("Download")]
        public IActionResult Download([FromBody] DownloadRequest request)
        {
            return Ok(dm2MessagesHandler.Download(request));
        }


        /// <summary>
        /// Enables the inheritance on a tag item.
        /// </summary>
        /// <param name="itemReq">Item req containing container and TagItem information</param>
        [HttpPost("EnableInheritance")]
        public IActionResult EnableInheritance([FromBody]CVCentralIndexItemReq itemReq)
        {
            return Ok(dm2MessagesHandler.EnableInheritance(itemReq));
        }

        /// <summary>
        /// Erases the by query.
        /// </summary>
        /// <param name="inputMessage">Input message CERequestMessage containing request to eRASE</param>
        [HttpPost("EraseByQuery")]
        public IActionResult EraseByQuery([FromBody]CVSearchReq eraseReq)
        {
            return Ok(dm2MessagesHandler.EraseByQuery(eraseReq));
        }

        /// <summary>
        /// Erases the documents.
        /// </summary>
        /// <param name="eraseReq">Erase req.</param>
        [HttpPost("EraseDocs")]
        public IActionResult EraseDocs([FromBody]CVSearchGroup eraseReq)
        {
            return Ok(dm2MessagesHandler.EraseDocs(eraseReq));
        }

        /// <summary>
        /// Gets all children based on CVCentralIndexItemReq input mesage
        /// </summary>
        /// <param name="itemReq">Item req.</param>
        [HttpPost("GetAllChildren")]
        public IActionResult GetAllChildren([FromBody] CVCentralIndexItemReq itemReq)
        {
            // All three flags default to false when absent from the query.
            bool includeDeletedItems = this.GetConvertParameter<bool>("INCLUDE_DELETED_ITEMS", false, "GetAllChildren");
            bool includeCurrentItem = this.GetConvertParameter<bool>("INCLUDE_CURRENT_ITEM", false, "GetAllChildren");
            bool returnTopToBottom = this.GetConvertParameter<bool>("RETURN_FROM_TOP_TO_BOTTOM", false, "GetAllChildren");

            // The two column names set the walk direction: matching PARENT_GUID to CONTENTID
            // descends to children. GetAllParents passes them in reverse, so swapping them here
            // would turn this into a parent walk.
            return Ok(dm2MessagesHandler.GetAllNodes(itemReq, "PARENT_GUID", "CONTENTID", includeCurrentItem, returnTopToBottom, includeDeletedItems));
        }


        /// <summary>
        /// Gets list of all CI states
        /// </summary>
        /// <returns></returns>
        [HttpGet("getAllCIStates")]
        public IActionResult GetAllCIStates()
        {
            return Ok(dm2MessagesHandler.GetAllCIStates());
        }

        /// <summary>
        /// Gets all parents based on CVCentralIndexItemReq input mesage
        /// </summary>
        /// <param name="itemReq">Item req.</param>
        [HttpPost("GetAllParents")]
        public IActionResult GetAllParents([FromBody] CVCentralIndexItemReq itemReq)
        {
            // All three flags default to false, the same as in GetAllChildren.
            bool includeDeletedItems = this.GetConvertParameter<bool>("INCLUDE_DELETED_ITEMS", false, "GetAllParents");
            bool includeCurrentItem = this.GetConvertParameter<bool>("INCLUDE_CURRENT_ITEM", false, "GetAllParents");
            bool returnTopToBottom = this.GetConvertParameter<bool>("RETURN_FROM_TOP_TO_BOTTOM", false, "GetAllParents");

            // Reversed column order from GetAllChildren, so the walk goes up from CONTENTID
            // through PARENT_GUID.
            return Ok(dm2MessagesHandler.GetAllNodes(itemReq, "CONTENTID", "PARENT_GUID", includeCurrentItem, returnTopToBottom, includeDeletedItems));
        }

        /// <summary>
        /// Gets the data for a specific folder.
        /// </summary>
        /// <param name="user">User logon name</param>
        /// <param name="mode">indexServerId value</param>
        /// <param name="folder">folder path</param>
        /// <param name="start">pagination start</param>
        /// <param name="rows">number of rows to be requested</param>
        /// <returns></returns>
        [HttpGet("GetDataForFolder")]
        public IActionResult GetDataForFolder([FromQuery]string user, [FromQuery]int mode, [FromQuery]string folder, [FromQuery]int start, [FromQuery]int rows)
        {
            // All five values are forwarded unchanged from the query.
            return Ok(dm2MessagesHandler.GetDataForFolder(user, mode, folder, start, rows));
        }

        /// <summary>
        /// GFG-OUTLOOK
        /// Gets the folders in a given root path.
        /// </summary>
        /// <param name="user">User full name</param>
        /// <param name="mode">Represents indexServerId</param>
        /// <param name="root">folder root path</param>
        /// <param name="delegateName">delegate user's logon name</param>
        /// <returns> Json string will be returned as response to proxy route for /getFolder include file in OUTLOOK GFG source.</returns>
        [HttpGet("GetFolders")]
        public IActionResult GetFolders([FromQuery]string user, [FromQuery]int mode, [FromQuery]string root)
        {
            // delegateName is optional and defaults to an empty string. The handler receives it
            // with the other three query values.
            string delegateName = this.GetConvertParameter<string>("delegateName", string.Empty, "GetFolders");
            return Ok(dm2MessagesHandler.GetFolders(user, mode, root, delegateName));
        }
        /// <summary>
        /// GFG-OUTLOOK
        /// GET: Gets list of all folders of the given user name with 
        /// a flag indicating if there are any delegates for the folder.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="mode"></param>
        /// <param name="root"></param>
        /// <returns></returns>
        [HttpGet("GetFoldersWithDelegates")]
        public IActionResult GetFoldersWithDelegates([FromQuery]string user, [FromQuery]int mode, [FromQuery]string root)
        {
            return Ok(dm2MessagesHandler.GetFoldersWithDelegates(user, mode, root));
        }

        /// <summary>
        /// Inserts the items.
        /// </summary>
        /// <param name="indexItems">Index items.</param>
        [HttpPost("IndexContentForEdge")]
        public IActionResult IndexContentForEdge([FromBody] CVCentralIndexItemReq indexItems)
        {
            return Ok(dm2MessagesHandler.IndexContentForEdge(indexItems));
        }

        /// <summary>
        /// Inserts the extents.
        /// </summary>
        /// <param name="indexItems">Index items.</param>
        [HttpPost("InsertExtents")]
        public IActionResult InsertExtents([FromBody] CVCentralIndexItemReq indexItems)
        {
            return Ok(dm2MessagesHandler.InsertExtents(indexItems));
        }

        /// <summary>
        /// Inserts the new items.
        /// </summary>
        /// <param name="indexItems">Index items.</param>
        [HttpPost("InsertNewItems")]
        public IActionResult InsertNewItems([FromBody] CVCentralIndexItemReq indexItems)
        {
            return Ok(dm2MessagesHandler.InsertNewItems(indexItems));
        }

        /// <summary>
        /// POST: Perform case operation - create case/rename case/rename case custodian/map clients/map clients
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("performCaseOperation")]
        public IActionResult PerformCaseOperation([FromBody]CaseOperation caseOpReq)
        {
            return Ok(dm2MessagesHandler.PerformCaseOperation(caseOpReq));
        }

        /// <summary>
        /// runImmediateJobForCase
        /// </summary>
        /// <param name="caseId"></param>
        /// <param name="appTypes"></param>
        /// <returns></returns>
	[HttpGet("runImmediateJobForCase")]
        public IActionResult SubmitJobForCase([FromQuery] int caseId, [FromQuery] string appTypes)
        {
            // appTypes is passed as a single string from the query.
            return Ok(dm2MessagesHandler.SubmitJobForCase(caseId, appTypes));
        }

        /// <summary>
        /// Getting list of domains and commserve domain
        /// </summary>
        /// <returns></returns>
        [HttpGet("getActiveDirectoryAndCommCellDomains")]
        public IActionResult getActiveDirectoryAndCommCellDomains()
        {
            return Ok(dm2MessagesHandler.getActiveDirectoryAndCommCellDomains());
        }

        /// <summary>
        /// Get Case Sensitivity
        /// </summary>
        /// <param name="subclientId"></param>
        /// <returns></returns>
        [HttpGet("dblayer/GetCaseSensitivity")]
        public IActionResult GetCaseSensitivity([FromQuery] int subclientId)
        {
            return Ok(dm2MessagesHandler.GetCaseSensitivity(subclientId));
        }

        /// <summary>
        /// Get VM details
        /// </summary>
        /// <param name="subclientId"></param>
        /// <returns></returns>
        [HttpGet("dblayer/VMDetails")]
        public IActionResult GetVMDetails([FromQuery] int subclientId)
        {
            return Ok(dm2MessagesHandler.GetVMDetails(subclientId));
        }

        /// <summary>
        /// Gets the bulk delete threashold.
        /// </summary>
        /// <returns>The bulk delete threashold.</returns>
        /// <param name="subclientId">Subclient identifier.</param>
        [HttpGet("dblayer/GetBulkDeleteThreshold")]
        public IActionResult GetBulkDeleteThreshold([FromQuery] int subclientId)
        {
            return Ok(dm2MessagesHandler.GetBulkDeleteThreshold(subclientId));
        }

        /// <summary>
        /// All four values come from the query. The batch sizes are passed on unchanged, including
        /// 0 or negative values.
        /// </summary>
        [HttpPost("CopyToRSolr")]
        public IActionResult CopyItemsFromDBToRSolr([FromQuery] string containerGuid, [FromQuery] string lastResultSetId, [FromQuery] int dbBatchSize, [FromQuery] int solrBatchSize)
        {
            return Ok(dm2MessagesHandler.CopyItemsFromDBToRSolr(containerGuid, lastResultSetId, dbBatchSize, solrBatchSize));
        }


        /// <summary>
        /// The NameValueMaps body is forwarded unchanged.
        /// </summary>
        [HttpPost("ContentAnalyzer/ValidateRegularExpression")]
        public IActionResult ValidateRegularExpression([FromBody]NameValueMaps request)
        {
            return Ok(dm2MessagesHandler.ValidateRegularExpression(request));
        }

        #region Content Indexing
        /// <summary>
        /// Processes the exchange index retention rules.
        /// </summary>
        /// <returns>The exchange index retention rules.</returns>
        /// <param name="indexItems">Index items.</param>
        [HttpPost("ProcessExchangeIdxRetentionRules")]
        public IActionResult ProcessExchangeIdxRetentionRules([FromBody] CVExchangeIndexItemReq indexItems)
        {
            return Ok(dm2MessagesHandler.ProcessExchangeIdxRetentionRules(indexItems));
        }

        /// <summary>
        /// Processes the exchange index reparation.
        /// </summary>
        /// <returns>The exchange index reparation.</returns>
        /// <param name="reparationReq">Reparation req.</param>
        [HttpPost("ProcessExchangeIdxReparation")]
        public IActionResult ProcessExchangeIdxReparation([FromBody] ExchangeIdxReparationReq reparationReq)
        {
            return Ok(dm2MessagesHandler.ProcessExchangeIdxReparation(reparationReq));
        }

        /// <summary>
        /// Processes the exchange idx stats.
        /// </summary>
        /// <returns>The exchange idx stats.</returns>
        /// <param name="idxStatsReq">Idx stats req.</param>
        [HttpPost("PopulateExchangeIdxStats")]
        public IActionResult ProcessExchangeIdxStats([FromBody] ExchangeIdxStatsReq idxStatsReq)
        {
            return Ok(dm2MessagesHandler.ProcessExchangeIdxStats(idxStatsReq));
        }

        #endregion

        #region Web Access Actions

        /// <summary>
        /// (WA)
        /// Deletes a legacy WA.
        /// </summary>
        [HttpPost("deleteWASite")]
        public IActionResult DeleteWASite([FromBody] WARegisterSiteData siteData)
        {
            return Ok(dm2MessagesHandler.DeleteWASite(siteData));
        }

        /// <summary>
        /// (WA)
        /// Deletes a legacy WA view.
        /// </summary>
        [HttpPost("deleteWAView")]
        public IActionResult DeleteWAView([FromBody]WARegisterSiteData siteData)
        {
            return Ok(dm2MessagesHandler.DeleteWAView(siteData));
        }

        /// <summary>
        /// (WA)
        /// Registers a REST side work area based on WARegisterSiteData.
        /// </summary>
        [HttpPost("registerWASite")]
        public IActionResult RegisterWASite([FromBody] WARegisterSiteData siteData)
        {
            return Ok(dm2MessagesHandler.RegisterWASite(siteData));
        }

        /// <summary>
        /// (WA)
        /// Registers an existing REST side work area from SolrData.
        /// </summary>
        [HttpPost("updateRegisteredWASite")]
        public IActionResult UpdateRegisteredWASite([FromBody] WARegisterSiteData siteData)
        {
            return Ok(dm2MessagesHandler.UpdateRegisteredWASite(siteData));
        }

        #endregion

        #region 11SP18
        //11SP18
        /// <summary>
        /// GET: Gets next results from cached solr response based on resultId
        /// </summary>
        /// <param name="resultId"></param>
        /// <returns></returns>
        [HttpGet("getNextSearchResults")]
        public IActionResult getNextSearchResults([FromQuery]string resultId)
        {
            // Calls SearchImpl directly; the resultId identifies the cached result set to page
            // through.
            return Ok(new SearchImpl().GetNextSearchResults(resultId));
        }

        /// <summary>
        /// GET: Ends read search results
        /// </summary>
        /// <param name="resultId"></param>
        /// <returns></returns>
        [HttpGet("endReadSearchResults")]
        public IActionResult endReadSearchResults([FromQuery]string resultId)
        {
            // Calls SearchImpl directly with the same resultId used by getNextSearchResults.
            return Ok(new SearchImpl().EndReadSearchResults(resultId));
        }

        /// <summary>
        /// POST: Do syncronous search of given message CVSearchReq
        /// </summary>
        /// <param name="reqMsg"></param>
        /// <returns></returns>
        [HttpPost("doSync")]
        public IActionResult DoSyncSearch([FromBody] CVSearchReq searchReq)
        {
            // Only searchResult is returned; the rest of the response object is dropped.
            CVSimpleSearchResp retResult = new SearchImpl().SearchEx(searchReq, SearchType.SYNC_SEARCH);

            // The whole result string is written to the log at CV_INFO on every call, so large
            // results make large log entries.
            this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.CV_INFO, "Sync response string [" + retResult.searchResult + "]", "DoSyncSearch", 1256);
            return Ok(retResult.searchResult);
        }

        /// <summary>
        /// POST: Do Math Analytics search of given message CVSearchReq
        /// </summary>
        /// <param name="reqMsg"></param>
        /// <returns></returns>
        [HttpPost("doMathAnalyticsSearch")]
        public IActionResult DoMathAnalyticsSearch([FromBody] CVSearchReq searchReq)
        {
            // Uses SearchImplMathAnalytics instead of SearchImpl, with the MATH_ANALYTICS_SEARCH
            // type.
            CVSimpleSearchResp retResult = new SearchImplMathAnalytics().SearchEx(searchReq, SearchType.MATH_ANALYTICS_SEARCH);

            // As with DoSyncSearch, the full result is logged and only searchResult is sent back.
            this.Logger.Write(DM2WebLib.dmConst.dmLogMsgCategory.CV_INFO, "doMathAnalyticsSearch response string [" + retResult.searchResult + "]", "DoMathAnalyticsSearch", 1266);
            return Ok(retResult.searchResult);
        }

        /// <summary>
        /// POST: Executes command based on command request received with given id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost("ExecuteCommand")]
        public IActionResult ExecuteCommand([FromQuery]string Id)
        {
            return Ok(dm2MessagesHandler.ExecuteCommand(Id));
        }
        #endregion


        /// <summary>
        /// Export Search Results
        /// </summary>
        /// <param name="exportType"></param>
        /// <param name="writer"></param>
        /// <param name="inputMessage"></param>
        [HttpPost("ExportSearchResults")]
        public IActionResult ExportSearchResults([FromQuery]int exportType, [FromQuery]int writer, [FromBody]Stream reqStream)
        {
            string statsField = this.GetConvertParameter<string>("statsField", string.Empty, "ExportSearchResults");
            string statsFacetField = this.GetConvertParameter<string>("statsFacetField", string.Empty, "ExportSearchResults");
            string filters = this.GetConvertParameter<string>("filters", string.Empty, "ExportSearchResults");
            string exportName = this.GetConvertParameter<string>("exportName", string.Empty, "ExportSearchResults");
            string containerName = this.GetConvertParameter<string>("containerName", string.Empty, "ExportSearchResults");
            string containerGUID = this.GetConvertParameter<string>("containerGUID", string.Empty, "ExportSearchResults");

            // Both types start at their enum's zero value, which is also the default passed to
            // GetConvertParameter below.
            EDMDownloadFileType downloadFileType = default(EDMDownloadFileType);
            DM2ContentIndexingMsg.DM2EntityType containerType = default(DM2ContentIndexingMsg.DM2EntityType);
            int downloadFileTypeID = this.GetConvertParameter<int>("fileType", (int)downloadFileType, "ExportSearchResults");
            int containerTypeID = this.GetConvertParameter<int>("containerType", (int)containerType, "ExportSearchResults");
            // Only a positive id that is a defined member replaces the default. For example,
            // fileType=0 or an undefined number keeps the zero value.
            if (downloadFileTypeID > 0 && Enum.IsDefined(typeof(EDMDownloadFileType), downloadFileTypeID))
            {
                downloadFileType = (EDMDownloadFileType)downloadFileTypeID;
            }
            // containerType follows the same rule: only a positive, defined id replaces the
            // zero-value default.
            if (containerTypeID > 0 && Enum.IsDefined(typeof(DM2ContentIndexingMsg.DM2EntityType), containerTypeID))
            {
                containerType = (DM2ContentIndexingMsg.DM2EntityType)containerTypeID;
            }

            // The body stream is bound directly and forwarded together with the filtered query
            // values.
            return Ok(dm2MessagesHandler.ExportSearchResults(exportType, writer, statsField, statsFacetField, filters, exportName, containerName, containerGUID, downloadFileType, containerType, reqStream));
        }

        /// <summary>
        /// Get clients contents
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        [HttpGet("getClientContents")]
        public IActionResult getClientContents([FromQuery] string clientId)
        {
            return Ok(dm2MessagesHandler.getClientContents(clientId));
        }
        /// <summary>
        /// Erases the items.
        /// </summary>
        /// <param name="deleteReq">Delete req.</param>
        [HttpPost("EraseItems")]
        public IActionResult EraseItems([FromBody] CVCentralIndexItemReq deleteReq)
        {
            return Ok(dm2MessagesHandler.EraseItems(deleteReq));
        }

        [HttpPost("dblayer/GetCIServer")]
        public IActionResult GetCIServer([FromBody]CIServerReq request)
        {
            return Ok(dm2MessagesHandler.GetCIServer(request));
        }

        /// <summary>
        /// Gets the smtp suggestions based on search name input string
        /// </summary>
        /// <returns></returns>
        [HttpGet("SMTPSuggestions")]
        public IActionResult GetSMTPSuggestions([FromQuery]string name, [FromQuery]int offset, [FromQuery]int pageSize)
        {
            return Ok(dm2MessagesHandler.GetSMTPSuggestions(name, offset, pageSize));
        }

        /// <summary>
        /// Export Search Results
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="searchReq"></param>
        [HttpPost("/stream/ExportSearchResults")]
        public IActionResult ExportSearchResultsStream([FromQuery]int writer, [FromBody]string searchReq)
        {
            // The search request arrives as a raw string body and the handler parses it.
            return Ok(dm2MessagesHandler.ExportSearchResultsStream(searchReq, writer));
        }


        /// <summary>
        /// Compare-Browse two time range via header that get messages from body into DataFactory.
        /// </summary>
        /// <param name="requestMessage">Request message required for simple data browse of eDiscovery items.</param> 
        /// <returns>Returns PITCompareBrowseResponse as HTTP body response from the webservice.</returns>
        [HttpPost("/doBrowse/PITCompare")]
        public IActionResult PITCompareBrowse([FromBody] databrowseMsg.PITCompareBrowseRequest compareBrowseRequest, [FromQuery]int writer)
        {
            // All three parts are required before the converter is built, since the factory reads
            // browseReq and the comparison needs both time ranges.
            if (compareBrowseRequest?.browseReq == null || compareBrowseRequest?.timeRange1 == null || compareBrowseRequest.timeRange2 == null)
            {
                throw new Exception("CompareReq is invalid. Either browseReq or timerange information is missing");
            }
            // The converter type is chosen from browseReq, so the same route can serve different
            // browse kinds.
            CVWebService.BrowseConverter convertedRequest = CVWebService.BrowseConverterFactory.Create(compareBrowseRequest.browseReq);
            UserEntity loggedInUser = null;
            // The session user is passed to the comparison, so results are evaluated for the
            // logged-in user rather than one named in the body.
            this.WebSessionInfo.GetLoggedInUserInfo(ref loggedInUser);
            return Ok(convertedRequest.PITCompareBrowse(loggedInUser, compareBrowseRequest, writer));
        }

        /// <summary>
        /// Compare-Search two time range search.
        /// </summary>
        /// <param name="requestMessage">Request message required for simple data browse of eDiscovery items.</param> 
        /// <returns>Returns PITCompareBrowseResponse as HTTP body response from the webservice.</returns>
        [HttpPost("/doWebSearch/PITCompare")]
        public IActionResult PITCompareSearch([FromBody] DM2ContentIndexingMsg.PITCompareSearchReq compareSearchReq, [FromQuery]int writer)
        {
            return Ok(dm2MessagesHandler.PITCompareSearchResults(compareSearchReq, writer));
        }


        /// <summary>
        /// POST method for content analyzer to execute CEConfigParam request
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("DoAnalysis")]
        public IActionResult InvokeDoAnalysis([FromBody]CEConfigParam request)
        {
            return Ok(dm2MessagesHandler.InvokeDoAnalysis(request));
        }

        /// <summary>
        /// Ends the central index task processing.
        /// </summary>
        /// <param name="requestMessage">Request message.</param>
        [HttpPost("EndCITask")]
        public IActionResult EndCITask([FromBody] CITaskMsgReq request)
        {
            return Ok(dm2MessagesHandler.EndCITask(request));
        }

        /// <summary>
        /// Gets the archive rule.
        /// </summary>
        /// <returns>The archive rule for given indexingServerId</returns>
        [HttpGet("GetArchiveRule")]
        public IActionResult GetArchiveRule()
        {
            return Ok(dm2MessagesHandler.GetArchiveRule());
        }

        /// <summary>
        /// POST: Polls the state of collect.
        /// </summary>
        /// <returns>The collect status.</returns>
        /// <param name="itemList">Item list.</param>
        [HttpPost("PollCollectStatus")]
        public IActionResult PollCollectStatus([FromBody] CVCentralIndexItemReq request)
        {
            return Ok(dm2MessagesHandler.PollCollectStatus(request));
        }

        /// <summary>
        /// POST: Processes the collect based on CVCentralIndexItemReq
        /// </summary>
        /// <returns>The collect.</returns>
        /// <param name="itemList">Item list.</param>
        [HttpPost("ProcessCollect")]
        public IActionResult ProcessCollect([FromBody] CVCentralIndexItemReq request)
        {
            return Ok(dm2MessagesHandler.ProcessCollect(request));
        }


        #region Async processing - Export and Analytics

        /// <summary>
        /// Begin, PollStatus and End all take AsyncTaskReq and form one task lifecycle. Each step
        /// forwards to its own handler call.
        /// </summary>
        [HttpPost("Ediscovery/AsyncTask/Action/Begin")]
        public IActionResult BeginAsyncTask([FromBody]DM2ContentIndexingMsg.AsyncTaskReq request)
        {
            return Ok(dm2MessagesHandler.BeginAsyncTask(request));
        }

        /// <summary>
        /// Polls a task started through Begin.
        /// </summary>
        [HttpPost("Ediscovery/AsyncTask/Action/PollStatus")]
        public IActionResult PollAsyncTaskStatus([FromBody]DM2ContentIndexingMsg.AsyncTaskReq request)
        {
            return Ok(dm2MessagesHandler.PollAsyncTaskStatus(request));
        }

        /// <summary>
        /// Closes a task started through Begin.
        /// </summary>
        [HttpPost("Ediscovery/AsyncTask/Action/End")]
        public IActionResult EndAsyncTask([FromBody]DM2ContentIndexingMsg.AsyncTaskReq request)
        {
            return Ok(dm2MessagesHandler.EndAsyncTask(request));
        }

        #endregion

        /// <summary>
        /// POST: Prune deleted items.
        /// </summary>
        /// <param name="request">Request message.</param>
        [HttpPost("PruneDeletedItems")]
        public IActionResult PruneDeletedItems([FromBody] CVCentralIndexItemReq request)
        {
            return Ok(dm2MessagesHandler.PruneDeletedItems(request));
        }

        /// <summary>
        /// POST: Does the central index task.
        /// </summary>
        /// <param name="requestMessage">Request message.</param>
        /// <returns>The central index task response.</returns>
        [HttpPost("DoCITask")]
        public IActionResult DoCITask([FromBody] CITaskMsgReq request)
        {
            return Ok(dm2MessagesHandler.DoCITask(request));
        }

        /// <summary>
        /// GET: Saves the progress of processing into ASYNC_PROC_DATA
        /// </summary>
        /// <returns></returns>
        [HttpGet("SaveAsyncProcProgress")]
        public IActionResult SaveAsyncProcProgress([FromQuery] string jobID, [FromQuery] int state, [FromQuery] int percent, [FromQuery]long size, [FromQuery]string processName, [FromQuery]string exportLocation)
        {
            // Although this is a GET, it writes progress through the handler. All six values come
            // from the query string.
            return Ok(dm2MessagesHandler.SaveAsyncProcProgress(jobID, state, percent, size, processName, exportLocation));
        }

        /// <summary>
        /// POST: Processes the index retention rules.
        /// </summary>
        [HttpPost("/Office365/ProcessIdxRetentionRules")]
        public IActionResult ProcessIdxRetentionRules([FromBody] IdxRetentionReq idxRetentionReq)
        {
            return Ok(dm2MessagesHandler.ProcessIdxRetentionRules(idxRetentionReq));
        }

        /// <summary>
        /// POST: Populates the index stats.
        /// </summary>
        [HttpPost("/Office365/PopulateIdxStats")]
        public IActionResult PopulateIdxStats([FromBody] PopulateIdxStatsReq idxDBStatsReq)
        {
            return Ok(dm2MessagesHandler.PopulateIdxStats(idxDBStatsReq));
        }

        /// <summary>
        /// POST: Starts the space reclamation.
        /// </summary>
        [HttpPost("/Office365/StartSpaceReclamation")]
        public IActionResult StartSpaceReclamation([FromBody] StartSpaceReclamationReq spaceReclamationReq)
        {
            return Ok(dm2MessagesHandler.StartSpaceReclamation(spaceReclamationReq));
        }

        /// <summary>
        /// Configures the analytics role.
        /// </summary>
        /// <returns></returns>
        [HttpPost("/configureAnalyticsRole")]
        public IActionResult configureAnalyticsRole([FromQuery] int clientID, [FromQuery] string indexPath, [FromQuery] int roleType, [FromQuery] int memory)
        {
            // All four values come from the query and are passed on without range checks.
            return Ok(dm2MessagesHandler.configureAnalyticsRole(clientID, indexPath, roleType, memory));
        }

        /// <summary>
        /// GET: Gets the email restore status based on download job table/
        /// </summary>
        /// <returns>The email restore status.</returns>
        /// <param name="downloadId">Download identifier.</param>
        [HttpGet("/Download/{downloadId}/EmailRestoreStatus")]
        public IActionResult GetEmailRestoreStatus(string downloadId)
        {
            // downloadId is taken from the route path as a string.
            return Ok(dm2MessagesHandler.GetEmailRestoreStatus(downloadId));
        }
        #endregion

    }
}
