/*
 * Serves search and analytics-server HTTP endpoints by reading route, query and body values and
 * passing them to a new handler object for each call, wrapping each result in a 200 OK response.
 * The constructor captures the logged-in user id and locale from the web session first. Only
 * GetSearchEngines uses them, sending a message through the base class's ProcessMessage instead of
 * a handler. Parameters read through GetConvertParameter are named after the calling action.
 */
using System;
using System.Security.Principal;
using GALLANIX.WebServer.Handlers;
using CVDM2WebBusiness;
using CVWebController;
using DM2ContentIndexingDataContract;
using DM2ContentIndexingMsg;
using GetContainerItemReq = DM2ContentIndexingDataContract.GetContainerItemReq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace GALLANIX.WebServer.Controllers {
	public class WebSearchController: CVControllerBase {
		/// <summary>
		/// Set once in the constructor and read only by GetSearchEngines when it sends its request.
		/// </summary>
		private int LoggedInUserId;
		private int CurrentLocaleId;

		public WebSearchController( IServiceProvider provider ) : base( provider ) {
			Guid userCloudObjId;
			string userName;

			// The cloud object id and user name are required out arguments but are not used
			// afterwards.
			WebSessionInfo.GetLoggedInUserInfo( out userCloudObjId, out LoggedInUserId, out userName );
			CurrentLocaleId = WebSessionInfo.LocaleId;
		}

		[HttpGet( "AnalyticsServers" )] 
		public IActionResult GetAnalyticsServers() {
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().GetAnalyticsServers() );
		}

		/// <summary>
		/// Route parameter names match action parameters case-insensitively, so {cloudid} binds to
		/// cloudId.
		/// </summary>
		[HttpGet( "AnalyticsServers/id/{cloudid}" )]
		public IActionResult GetAnalyticsServerById( int cloudId ) {
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().GetAnalyticsServerById( cloudId ) );
		}

		/// <summary>
		/// The catch-all {*cloudid} takes the rest of the path after the role name, and model
		/// binding converts it to the int cloudId.
		/// </summary>
		[HttpGet( "AnalyticsServers/{rolename}/{*cloudid}" )]
		public IActionResult GetAnalyticsServerByRoleAndId( string rolename, int cloudId ) {
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().GetAnalyticsServerByRoleAndId( rolename, cloudId ) );
		}

		[HttpGet( "AnalyticsServers/indexserverclient/{indexserverClientId}" )]
		public IActionResult GetAnalyticsServerByIndexServerClientId( int indexserverClientId ) {
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().GetAnalyticsServerByIndexServerClientId( indexserverClientId ) );
		}

		[HttpGet( "IndexServers" )]
		public IActionResult AnalyticsServersWithPermission() {
			// The query value is read with 31 as its default. The check below also turns an
			// explicit 0 into 31, so 0 can never reach the handler.
			int permissionId = GetConvertParameter<int>( "permissionId", 31,
														 "AnalyticsServersWithPermission" );
			if( permissionId == 0 ) {
				permissionId = 31;
			}

			int cloudId = GetConvertParameter<int>( "cloudId", 0, "AnalyticsServersWithPermission" );
			int cloudType = GetConvertParameter<int>( "cloudType", 0, "AnalyticsServersWithPermission" );
			string roleIds = GetConvertParameter<string>( "roleIds", String.Empty, "AnalyticsServersWithPermission" );
			// Defaults to "OR" when no roleIds operator is given. roleIds defaults to an empty
			// string.
			string roleOp = GetConvertParameter<string>( "roleOp", "OR", "AnalyticsServersWithPermission" );

			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().AnalyticsServersWithPermission( permissionId, cloudId, cloudType, roleIds, roleOp ) );
		}

		[HttpPost( "convertSOAPXml" )]
		public IActionResult convertSOAPXml( [FromBody] string payload ) {
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().convertSOAPXml( payload ) );
		}

		[HttpGet( "getClientNameSuggestions" )]
		public IActionResult getClientNameSuggestions() {
			// The query key "site" supplies the client id. These reads pass no default, unlike
			// those in AnalyticsServersWithPermission.
			int clientId = GetConvertParameter<int>( "site", "getClientNameSuggestions" );
			string name = GetConvertParameter<string>( "name", "getClientNameSuggestions" );
			int offset = GetConvertParameter<int>( "offset", "getClientNameSuggestions" );
			int pageSize = GetConvertParameter<int>( "pageSize", "getClientNameSuggestions" );
			int exactMatch = GetConvertParameter<int>( "exactMatch", "getClientNameSuggestions" );

			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().getClientNameSuggestions( clientId, name, offset, pageSize, exactMatch ) );
		}

		[HttpPost( "submitLegalHoldJob" )]
		public IActionResult submitLegalHoldJob( [FromBody] ContainerItemOpearationReq requestObj ) {
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().submitLegalHoldJob( requestObj ) );
		}

		[HttpPost( "performSearch" )]
		public IActionResult SecuredSearch( [FromBody] CVSearchReq searchReq ) {
			// Unlike the other actions, this one goes to the DM2 messages handler rather than
			// WebSearch.
			return Ok( new GALLANIX.WebServer.Handlers.DM2.DM2MessagesHandler().processSearchRequest( searchReq ) );
		}

		[HttpPost( "{templatename}/addToReviewSet" )] 
		public IActionResult addItemsToReviewSet( string templatename,
												 [FromQuery] string keyword,
												 [FromQuery] string containerName ) {
			// keyword and containerName come from query binding. rawquery and searchengine are
			// read separately with empty-string defaults.
			string rawqueryExp = GetConvertParameter<string>( "rawquery", String.Empty, "addItemsToReviewSet" );
			string searchengine = GetConvertParameter<string>( "searchengine", String.Empty, "addItemsToReviewSet" );

			// The query parameter collection is also passed whole, so the handler can use query
			// values beyond the named arguments.
			var searchParams = GetQueryParameters();
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().addItemsToReviewSet( templatename, keyword, containerName, rawqueryExp, searchengine, searchParams ) );
		}

		[HttpPost( "addSearchResultsToReviewSet" )]
		public IActionResult addSearchResultsToReviewSet( [FromQuery] string containerName,
														  [FromQuery] bool isSoapXML,
														  [FromBody] string payload ) {

			// The body arrives as a raw string. isSoapXML, taken from the query, tells the handler
			// how to treat it.
			string rawqueryExp = GetConvertParameter<string>( "rawquery", String.Empty, "addSearchResultsToReviewSet" );
			string searchengine = GetConvertParameter<string>( "searchengine", String.Empty, "addSearchResultsToReviewSet" );
			var searchParams = GetQueryParameters();

			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().addSearchResultsToReviewSet( containerName, isSoapXML, payload, rawqueryExp, searchengine, searchParams ) );
		}

		[HttpPost( "getContainerItems" )]
		public IActionResult GetContainerItems( [FromBody] GetContainerItemReq req ) {
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().GetContainerItems( req ) );
		}

		[HttpGet( "{templatename}/Search" )]
		public IActionResult TemplateSearch( string templatename,
											 [FromQuery] string keyword,
											 [FromQuery] int offset,
											 [FromQuery] uint pagesize ) {
			// These are the same rawquery/searchengine reads and query passing as
			// addItemsToReviewSet, with paging taken from offset and pagesize.
			string rawqueryExp = GetConvertParameter<string>( "rawquery", String.Empty, "TemplateSearch" );
			string searchengine = GetConvertParameter<string>( "searchengine", String.Empty, "TemplateSearch" );

			var searchParams = GetQueryParameters();
			return Ok( new GALLANIX.WebServer.Handlers.WebSearch().TemplateSearch( templatename, keyword, offset, pagesize, rawqueryExp, searchengine, searchParams ) );
		}

		[HttpGet( "SearchEngines" )]
		public IActionResult GetSearchEngines() {
			// The request is built with no fields set, and ProcessMessage sends it with the user
			// and locale captured in the constructor.
			EVGuiMsg.FASTCloudListReq request = new EVGuiMsg.FASTCloudListReq();
			// ProcessMessage is told to expect a FASTCloudListResp, and its result is cast to
			// ProcessingInfoBase before being returned.
			return Ok( ( ProcessingInfoBase )ProcessMessage( request, typeof( EVGuiMsg.FASTCloudListResp ), LoggedInUserId, CurrentLocaleId, "GetSearchEngines", (int)TransactionNames.TASK_TM_GET_EV_SEARCHENGINES_REQ ) );
		}
	}
}
