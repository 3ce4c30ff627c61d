/*
 * Exposes the Download Center's HTTP actions for deleting, saving, importing, reassociating and
 * searching packages and report packages. Most actions ask a fresh DownloadCenterMessagesHandler
 * whether the logged-in user holds the Download Center admin capability. Several then also let
 * packages whose extra properties mark them as SCRIPT category through for users without it. The
 * work itself goes to PackageMgmt, dbPackage, the search implementations or the shared
 * DownloadCenterOperations instance. Most actions catch and log failures and still return HTTP 200
 * with an error code in the body, so callers must inspect the body rather than the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppMsg;
using GALLANIX.WebServer.Common;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.DM2;
using GALLANIX.WebServer.Services;
using CvEntitiesMsg;
using DM2ContentIndexingDataContract;
using DM2ContentIndexingMsg;
using SiteMode = DM2ContentIndexingMsg.SiteMode;
using DM2WebDB.DownloadCenter;
using Microsoft.AspNetCore.Mvc;
using com.pelvevel.biz.downloadCenter;
using com.pelvevel.biz.search;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// Each action builds its request and response objects locally; the only state an instance
    /// keeps between calls is dcOperations and provider.
    /// </summary>
    public class DownloadCenterController : CVControllerBase
    {
        /// <summary>
        /// Shared text for error code 1003, returned whenever an unexpected exception is caught;
        /// the details go only to the log.
        /// </summary>
        private const string UnexpectedError = "Unexpected exception encountered while performing operation. See web server logs.";
        IServiceProvider provider;
        /// <summary>
        /// Created once in the constructor and used by GetWebconsoleUrl and
        /// GetDownloadPackagesResponse_Message.
        /// </summary>
        private DownloadCenterOperations dcOperations { get; }

        public DownloadCenterController(IServiceProvider provider) : base(provider)
        {
            dcOperations = new DownloadCenterOperations();
            this.provider = provider;
        }

        /// <summary>
        /// Passes the repository id straight through; exceptions from DownloadCenterOperations are
        /// not caught here and reach the framework instead of becoming an error body.
        /// </summary>
        [HttpGet("GetWebconsoleUrl")]
        public IActionResult GetWebconsoleUrl([FromQuery] int RepositoryId)
        {
            return Ok(dcOperations.GetWebconsoleUrl(RepositoryId));
        }

        [HttpGet("deleteDownloadCenterPackage")]
        public IActionResult DeleteDownloadCenterPackage([FromQuery] string packageId)
        {
            CVDownloadCenterResp resp = null;
            try
            {
                bool isCategoryAdmin = false;
                DownloadCenterMessagesHandler hnd = new DownloadCenterMessagesHandler();
                hnd.GetLoggedInUserAndCheckCapability(Permissiontype.DOWNLOAD_CENTER_ADMIN, ref isCategoryAdmin);
                // Parses a comma-separated id list and drops empty entries, so "3,,7" gives [3,
                // 7]. A non-numeric entry such as "3,x" makes int.Parse throw FormatException,
                // which is answered with code 1001. A number out of int range throws
                // OverflowException, and a missing packageId fails on Split; both fall through to
                // the generic 1003 handler.
                List<int> packageIds = packageId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(pkgId => int.Parse(pkgId)).ToList();
                // The SCRIPT exemption is checked only for a single-package request; with two or
                // more ids the caller needs the admin capability even if every package is a
                // script.
                if (packageIds.Count == 1)
                {
                    // Allow  script category package deletion for non admin category user.
                    var package = new dbPackage().getPackage(packageIds[0], "");
                    // Each link of the property chain is null-checked, so a package without extra
                    // properties simply keeps the result of the capability check.
                    if (package.extraPropContainer != null && package.extraPropContainer.customScriptDescription != null
                         && package.extraPropContainer.customScriptDescription.appCategory == AppCategory.SCRIPT)
                    {
                        isCategoryAdmin = true;
                    }
                }
                if(isCategoryAdmin)
                {
                    // Flags are read as integers and count as true only when positive:
                    // softDeletePkg=1 turns soft delete on, while 0, a negative value or an absent
                    // parameter leaves it off.
                    int softDelete = GetConvertParameter<int>("softDeletePkg", 0, "DeleteDownloadCenterPackage");
                    int proceedOnFailure = GetConvertParameter<int>("proceedOnFailure", 0, "DeleteDownloadCenterPackage");
                    int isNodeCleanup = 0;  // When the delete is because of node cleanup, the package will not be deleted if any offering instance is attached to it. 
                                            // User has to delete the instance first or associate the package with different offering
                    resp = PackageMgmt.deletePackages(packageIds, softDelete > 0, isNodeCleanup > 0, proceedOnFailure > 0);
                }
                else
                {
                    // Refusal is reported as error 3012 in the error list, not through
                    // MethodNotAllowed as in the other actions.
                    resp = new CVDownloadCenterResp { errList = new List<Error>() };
                    resp.errList.Add(new Error{errorCode = 3012,errLogMessage = "Method not allowed for user"});
                }
            }
            catch (FormatException ex)
            {
                Logger.Write(Severity.Error, ex, "DeleteDownloadCenterPackage");
                resp = new CVDownloadCenterResp { errList = new List<Error>() };
                resp.errList.Add(new Error { errorCode = 1001, errLogMessage = "Invalid packageID(s) found in input. Cannot continue further" });
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "DeleteDownloadCenterPackage");
                resp = new CVDownloadCenterResp { errList = new List<Error> { new Error { errorCode = 1003, errLogMessage = UnexpectedError } } };
            }
            return Ok(resp);
        }
        [HttpGet("GetReportDetail")]
        public IActionResult GetReportDetail([FromQuery]string reportGUID, [FromQuery]int engineVersion)
        {
            // Stays null if GetReportPackage throws; the finally block below replaces it with an
            // empty package.
            DCPackage pack = null;
            try
            {
                // The package is fetched before the capability check because the SCRIPT exemption
                // depends on its category.
                pack = new dbPackage().GetReportPackage(reportGUID, engineVersion);
                bool isCategoryAdmin = false;
                DownloadCenterMessagesHandler hnd = new DownloadCenterMessagesHandler();
                UserEntity loggedInUser = hnd.GetLoggedInUserAndCheckCapability(Permissiontype.DOWNLOAD_CENTER_ADMIN, ref isCategoryAdmin);
                if (pack.extraPropContainer != null && pack.extraPropContainer.customScriptDescription != null
                    && pack.extraPropContainer.customScriptDescription.appCategory == AppCategory.SCRIPT)
                {
                    isCategoryAdmin = true;
                }
                // For a caller who is neither admin nor reading a SCRIPT report, the fetched
                // package is replaced by an empty one that carries only the MethodNotAllowed
                // details.
                if (!isCategoryAdmin)
                {
                    pack = new DCPackage();
                    pack.errorDetail = hnd.MethodNotAllowed(loggedInUser);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetReportDetail");
            }
            finally
            {
                // Guarantees a non-null body: if the fetch throws, the caller receives an empty
                // DCPackage with no error detail.
                if (pack == null)
                {
                    pack = new DCPackage();
                }
            }

            return Ok(pack);
        }

        [HttpGet("ImportPackages")]
        public IActionResult ImportPackages()
        {
            bool isCategoryAdmin = false;
            GenericResp resp = null;
            try
            {
                
                DownloadCenterMessagesHandler hnd = new DownloadCenterMessagesHandler();
                UserEntity loggedInUser = hnd.GetLoggedInUserAndCheckCapability(Permissiontype.DOWNLOAD_CENTER_ADMIN, ref isCategoryAdmin);
                if (isCategoryAdmin)
                {
                    // Only the admin capability is accepted here; imports have no SCRIPT
                    // exemption.
                    resp = PackageMgmt.importPackages(false);
                    // A null result counts as a failed import and becomes error 10415.
                    if (resp == null)
                    {
                        resp = new GenericResp();
                        DownloadCenterHelper.AddErrorToGenericResp(resp, 10415,
                                "Unable to import packages to the analytics engine");
                    } else if (resp.errorCode > 0)
                    {
                        Logger.Write(Severity.Error,
                            string.Format("ErrorCode:[{0}], ErrorMessage:[{1}]",
                                resp.errorCode, resp.errorMessage),
                            "ImportPackages");
                        // The engine's own code and message are copied into the warning fields
                        // before the generic 10415 error is added, so the caller sees both.
                        resp.warningCode = resp.errorCode;
                        resp.warningMessage = resp.errorMessage;
                        DownloadCenterHelper.AddErrorToGenericResp(resp, 10415,
                            "Unable to import packages to the analytics engine");
                    } else
                    {
                        Logger.Write(Severity.Information,
                            "Imported Packages successfully to Download Center (Analytics) Engine", "ImportPackages");
                        // After a successful import the post-upgrade full-import marker is
                        // cleared, and only when it is currently set.
                        if (PackageMgmt.IsFullImportNeededPostUpgrade())
                        {
                            PackageMgmt.UpdateFullImportNeededPostUpgrade(false);
                        }
                    }
                } else
                {
                    resp = hnd.MethodNotAllowed(loggedInUser);
                }
            }
            catch (Exception ex)
            {
                // Any exception discards whatever response was built and returns a fresh one
                // carrying only error 10415.
                resp = new GenericResp();
                DownloadCenterHelper.AddErrorToGenericResp(resp, 10415, "Unable to import packages to the analytics engine");
                Logger.Write(Severity.Error, ex, "ImportPackages");
            }

            return Ok(resp);
        }

        [HttpPost("reassociateDownloadCenterPackages")]
        public IActionResult ReassociateDownloadCenterPackages(
            [FromQuery]int entityType, [FromQuery]int oldEntityId, [FromQuery]int newEntityId)
        {
            // Created before the try so the catch block can set code 1003 on it without a null
            // check.
            GenericResp resp = new GenericResp();
            try
            {
                Logger.Write(Severity.Information,
                    "Call recieved for the packages reassociate", "ReassociateDownloadCenterPackages");

                bool isCategoryAdmin = false;
                DownloadCenterMessagesHandler hnd = new DownloadCenterMessagesHandler();
                UserEntity loggedInUser = hnd.GetLoggedInUserAndCheckCapability(Permissiontype.DOWNLOAD_CENTER_ADMIN, ref isCategoryAdmin);
                if (isCategoryAdmin)
                {
                    // The entity type and both ids are passed to the data layer unchanged.
                    resp = new dbPackage().ReassociatePackages(entityType, oldEntityId, newEntityId);
                }
                else
                {
                    resp = hnd.MethodNotAllowed(loggedInUser);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex,
                    "ReassociateDownloadCenterPackages");
                resp.errorCode = 1003;
                resp.errorMessage = UnexpectedError;
            }

            return Ok(resp);
        }

        [HttpPost("saveDownloadCenterLookupEntities")]
        public IActionResult SaveDownloadCenterLookupEntities([FromBody]DCSaveLookupEntityReq req)
        {
            // Returns the data layer's result directly; any exception reaches the framework.
            return Ok(new dbDCLookupEntity().SaveLookupEntities(req));
        }
        [HttpPost("saveDownloadCenterPackage")]
        public IActionResult SaveDownloadCenterPackage([FromBody]DCPackage dcPackage)
        {
            try
            {
                bool isCategoryAdmin = false;
                DownloadCenterMessagesHandler hnd = new DownloadCenterMessagesHandler();
                var loggedInUser = hnd.GetLoggedInUserAndCheckCapability(Permissiontype.DOWNLOAD_CENTER_ADMIN, ref isCategoryAdmin);
                // savedBy is set from the session user before the permission decision, overwriting
                // any value the client sent.
                dcPackage.savedBy = loggedInUser.userId;
                // Looked up by the incoming id to learn the stored category; a packageId of 0 in
                // this result marks a package that does not exist yet.
                var stored = new dbPackage().getPackage(dcPackage.packageId, "");
                // The SCRIPT exemption needs the incoming package to be SCRIPT and the stored one
                // to be either new or already SCRIPT. For example, a user without the capability
                // who sends an existing package of another category with appCategory set to SCRIPT
                // is still refused, so the category cannot be switched to gain write access.
                if (dcPackage.extraPropContainer != null && dcPackage.extraPropContainer.customScriptDescription != null
                    && dcPackage.extraPropContainer.customScriptDescription.appCategory == AppCategory.SCRIPT
                    && (stored.packageId == 0 || stored.extraPropContainer?.customScriptDescription?.appCategory == AppCategory.SCRIPT))
                {
                    isCategoryAdmin = true;
                }
                if (isCategoryAdmin)
                {
                    // The package returned by PackageMgmt replaces the request object and becomes
                    // the response.
                    dcPackage = PackageMgmt.savePackage(dcPackage);
                }
                else
                {
                    dcPackage = new DCPackage();
                    dcPackage.errorDetail = hnd.MethodNotAllowed(loggedInUser);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "SaveDownloadCenterPackage");
                dcPackage = new DCPackage { errorDetail = new GenericResp { errorCode = 1003, errorMessage = UnexpectedError } };
            }
            return Ok(dcPackage);
        }

        [HttpPost("saveDownloadCenterSubCategory")]
        public IActionResult SaveDownloadCenterSubCategory([FromBody]DCSaveSubCategoriesMsg req)
        {
            // Passes the request straight to the data layer without a capability check or
            // exception handling.
            return Ok(new dbSubCategory().SaveSubCategories(req));
        }

        [HttpPost("searchPackages")]
        public IActionResult DownloadCenterSearch([FromBody]CVSearchReq clientSearchReq)
        {
            // A release below 11, including the default 0 when the parameter is absent, selects
            // the older V10 response format; release=11 or higher keeps the current structure.
            bool isV11Request = GetConvertParameter<int>("release", 0, "DownloadCenterSearch") >= 11;
            CVDownloadCenterResp resp = null;
            try
            {
                UserEntity loggedInUser = null;
                // The session user supplies the GUID, and any userInformation the client sent is
                // replaced.
                WebSessionInfo.GetLoggedInUserInfo(ref loggedInUser);
                clientSearchReq.userInformation = new UserInfo();
                clientSearchReq.userInformation.userGuid = loggedInUser.userGUID;
                // Runs before Search so the request already carries the admin or regular site mode
                // that matches the caller's capability.
                setDownloadCenterSearchRequestSiteMode(clientSearchReq);

                resp = new SearchImplDownloadCenter().Search(clientSearchReq);
                if (!isV11Request)
                {
                    Logger.Write(Severity.Information, "Converting response to V10 structure", "DownloadCenterSearch");
                    // Conversion runs on the finished search result, after all searching is done.
                    resp = DownloadCenterHelper.GetV10EncodedXMLResp(resp);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "DownloadCenterSearch");
                resp = new CVDownloadCenterResp { errorCode = 1003, errorMessage = UnexpectedError };
            }
            return Ok(resp);
        }
        [HttpPost("searchReports")]
        public IActionResult ReportStoreSearch([FromBody]CVSearchReq clientSearchReq)
        {
            bool isV11Request = GetConvertParameter<int>("release", 0, "ReportStoreSearch") >= 11;
            // transformValue defaults to 0 and allowDuplicatePackages to false; both are handed to
            // the transformation helpers below.
            int transformValue = GetConvertParameter<int>("transformValue", 0, "ReportStoreSearch");
            bool allowDuplicatePackages = GetConvertParameter<bool>("allowDuplicatePackages", false, "ReportStoreSearch");
            CVDownloadCenterResp resp = null;
            try
            {
                UserEntity loggedInUser = null;
                WebSessionInfo.GetLoggedInUserInfo(ref loggedInUser);
                clientSearchReq.userInformation = new UserInfo(){userGuid = loggedInUser.userGUID};
                if (!isV11Request)
                {
                    Logger.Write(Severity.Debug, "Detected pre-11 request for report store.", "ReportStoreSearch");
                    // For pre-11 callers the request is adjusted first, so the later
                    // transformation works on the adjusted request.
                    SearchImplDownloadCenter.ApplyPre11SearchRequestInvariant(clientSearchReq);
                }
                // Order matters: the request transformation precedes SearchCategory, the response
                // transformation follows it, and V10 conversion comes last so it encodes the
                // transformed result.
                SearchImplDownloadCenter.ApplyRequestTransformation(clientSearchReq, transformValue);
                resp = new SearchImplSoftwareStore().SearchCategory(clientSearchReq);
                SearchImplDownloadCenter.ApplyResponseTransformation(resp, transformValue,
                    allowDuplicatePackages);
                if (!isV11Request)
                {
                    Logger.Write(Severity.Information, "Converting response to V10 structure", "ReportStoreSearch");
                    resp = DownloadCenterHelper.GetV10EncodedXMLResp(resp);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "ReportStoreSearch");
                resp = new CVDownloadCenterResp { errorCode = 1003, errorMessage = UnexpectedError };
            }

            return Ok(resp);
        }
        [HttpGet("DownloadPackages")]
        public IActionResult GetDownloadPackages()
        {
            // Returned only when an exception escapes; the success path returns from inside the
            // try.
            MachineBrowseResp resp = new MachineBrowseResp();
            try
            {
                GetDownloadPackagesReq req = new GetDownloadPackagesReq();
                UserEntity loggedInUser = null;
                WebSessionInfo.GetLoggedInUserInfo(ref loggedInUser);
                req.user = loggedInUser;
                return Ok(GetDownloadPackagesResponse_Message(req));
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetDownloadPackages");
            }
            return Ok(resp);
        }
        
        /// <summary>
        /// Chooses the search mode from the admin capability: admins get
        /// SITE_DM2_DOWNLOAD_CENTER_ADMIN and everyone else SITE_DM2_DOWNLOAD_CENTER. It does its
        /// own capability lookup, separate from the session lookup in DownloadCenterSearch.
        /// </summary>
        private void setDownloadCenterSearchRequestSiteMode(CVSearchReq searchReq)
        {
            bool isCategoryAdmin = false;
            DownloadCenterMessagesHandler hnd = new DownloadCenterMessagesHandler();
            hnd.GetLoggedInUserAndCheckCapability(Permissiontype.DOWNLOAD_CENTER_ADMIN, ref isCategoryAdmin);
            if (isCategoryAdmin)
            {
                searchReq.mode = SiteMode.SITE_DM2_DOWNLOAD_CENTER_ADMIN;
            }
            else
            {
                searchReq.mode = SiteMode.SITE_DM2_DOWNLOAD_CENTER;
            }
        }

        /// <summary>
        /// Public wrapper around DownloadCenterOperations.GetDownloadPackages. A null request or an
        /// exception yields an empty MachineBrowseResp, so a null result can only come from the
        /// operation itself.
        /// </summary>
        public MachineBrowseResp GetDownloadPackagesResponse_Message(GetDownloadPackagesReq req)
		{
            MachineBrowseResp getDownloadpackagesResp = new MachineBrowseResp();
            try
            {
                if (req == null)
                {
                    return getDownloadpackagesResp;
                }

                // If this call throws, the assignment never happens and the empty response created
                // above is returned.
                getDownloadpackagesResp = dcOperations.GetDownloadPackages(req);
            }
			catch (Exception ex)
			{
				Logger.Write(Severity.Error, ex, "GetDownloadPackagesResponse_Message");
			}
            return getDownloadpackagesResp;
        }
    }
}
