using System;
using System.IO;
using AppMsg;
using DM2ContentIndexingDataContract;
using DM2ContentIndexingMsg;
using GALLANIX.WebServer.Services;
using CVSearchReq = DM2ContentIndexingMsg.CVSearchReq;
using GetContainerItemReq = DM2ContentIndexingDataContract.GetContainerItemReq;

namespace GALLANIX.WebServer.Handlers.DM2
{
    // The members that "Review and case management, part 2" and "part 3" make work.
    public partial class DM2MessagesHandler
    {
        public CVIndexOperationResp DeleteDocuments(CVIndexOperationReq req, bool isUnsecured) => throw Part2();

        public object DeleteCIDocuments(CVSearchReq req) => throw Part2();

        public object AnalyseReviewSetData(AnalyzeDataReq requestMsg) => throw Part2();

        public object CreateCITask(CITaskMsgReq requestMsg) => throw Part2();

        public object doGetRSSFeed(string keyword, int startIndex, int pageSize, string userName, string previewUrlPrefix) => throw Part2();

        public object EraseCIDocuments(CVSearchReq inputMessage) => throw Part2();

        public object ProcessCIPreviewRetention(CVCentralIndexItemReq req) => throw Part2();

        public object getContentAnalyzerCloud() => throw Part2();

        public object GetDocPreview(string user, int mode, string docid, string keyword, int cloudId) => throw Part2();

        public object GetSearchServer_MSG(GetSearchServerInfoReq request) => throw Part2();

        public object SetCommcellProfileReq_MSG(CommcellProfileReq request) => throw Part2();

        public object GetAnalyticsApplication() => throw Part2();

        public object GetAnalyticsClients(int siteMode, string clientId) => throw Part2();

        public object GetAnalyticsEngineByType(string type) => throw Part2();

        public object GetAnalyticsGroups(int siteMode, int analyticsReqType, string clientGrpId) => throw Part2();

        public object GetAnalyticsGroupsMultiCS(int analyticsReqType, WebSessionInfo session) => throw Part2();

        public object GetFLAAggregates(CVSearchReq req, WebSessionInfo session) => throw Part2();

        public object GetAnalyticsExportItems(GetContainerItemReq containerItemReq, WebSessionInfo session) => throw Part2();

        public object GetStatistics(CVSearchReq searchReq) => throw Part2();

        public object GetSearchSuggestions(string prefix, string userGuid, int siteMode, string cloudID, int? apID) => throw Part2();

        public object GetSearchSuggestionsForField(string fieldName, string prefix, string userGuid, int siteMode, string cloudID, int? apID) => throw Part2();

        public object GetCIServerList(uint mode, int complianceMode) => throw Part2();

        public object doCIBrowse(string keyword, string user, int startIndex, int pageSize, string itemType, string clientName, string path) => throw Part2();

        public object EraseByQuery(CVSearchReq eraseReq) => throw Part2();

        public object EraseDocs(CVSearchGroup eraseReq) => throw Part2();

        public object GetAllNodes(CVCentralIndexItemReq itemReq, string fromField, string toField, bool includeCurrentItem, bool returnTopToBottom, bool includeDeletedItems) => throw Part2();

        public object GetDataForFolder(string user, int mode, string folder, int start, int rows) => throw Part2();

        public object GetFolders(string user, int mode, string root, string delegateName) => throw Part2();

        public object GetFoldersWithDelegates(string user, int mode, string root) => throw Part2();

        public object IndexContentForEdge(CVCentralIndexItemReq indexItems) => throw Part2();

        public object InsertExtents(CVCentralIndexItemReq indexItems) => throw Part2();

        public object InsertNewItems(CVCentralIndexItemReq indexItems) => throw Part2();

        public object CopyItemsFromDBToRSolr(string containerGuid, string lastResultSetId, int dbBatchSize, int solrBatchSize) => throw Part2();

        public object ValidateRegularExpression(NameValueMaps request) => throw Part2();

        public object ProcessExchangeIdxRetentionRules(CVExchangeIndexItemReq indexItems) => throw Part2();

        public object ProcessExchangeIdxReparation(ExchangeIdxReparationReq reparationReq) => throw Part2();

        public object ProcessExchangeIdxStats(ExchangeIdxStatsReq idxStatsReq) => throw Part2();

        public object getClientContents(string clientId) => throw Part2();

        public object EraseItems(CVCentralIndexItemReq deleteReq) => throw Part2();

        public object PITCompareSearchResults(DM2ContentIndexingMsg.PITCompareSearchReq compareSearchReq, int writer) => throw Part2();

        public object InvokeDoAnalysis(CEConfigParam request) => throw Part2();

        public object EndCITask(CITaskMsgReq request) => throw Part2();

        public object GetArchiveRule() => throw Part2();

        public object PollCollectStatus(CVCentralIndexItemReq request) => throw Part2();

        public object ProcessCollect(CVCentralIndexItemReq request) => throw Part2();

        public object PruneDeletedItems(CVCentralIndexItemReq request) => throw Part2();

        public object DoCITask(CITaskMsgReq request) => throw Part2();

        public object ProcessIdxRetentionRules(IdxRetentionReq idxRetentionReq) => throw Part2();

        public object PopulateIdxStats(PopulateIdxStatsReq idxDBStatsReq) => throw Part2();

        public object StartSpaceReclamation(StartSpaceReclamationReq spaceReclamationReq) => throw Part2();

        public object configureAnalyticsRole(int clientID, string indexPath, int roleType, int memory) => throw Part2();

        public object GetEntityExtractorInfo(string request) => throw Part2();

        public object ValidateAction(DM2CmdValidateActionReq reqMsg) => throw Part3();

        public object ValidateExportInputs(GDownLoadItem reqMsg) => throw Part3();

        public object Download(DownloadRequest request) => throw Part3();

        public object PostProcessDownload(PostProcessDownloadReq request) => throw Part3();

        public object DownloadFileStream(OpenFileReq req) => throw Part3();

        public object ExportSearchResults(int exportType, int writer, string statsField, string statsFacetField, string filters, string exportName, string containerName, string containerGUID, EDMDownloadFileType downloadFileType, DM2ContentIndexingMsg.DM2EntityType containerType, Stream reqStream) => throw Part3();

        public object ExportSearchResultsStream(string searchReq, int writer) => throw Part3();

        public object BeginAsyncTask(AsyncTaskReq request) => throw Part3();

        public object PollAsyncTaskStatus(AsyncTaskReq request) => throw Part3();

        public object EndAsyncTask(AsyncTaskReq request) => throw Part3();

        public object SaveAsyncProcProgress(string jobID, int state, int percent, long size, string processName, string exportLocation) => throw Part3();

        public object GetEmailRestoreStatus(string downloadId) => throw Part3();

        private static NotImplementedException Part2() => new NotImplementedException("Review and case management, part 2");

        private static NotImplementedException Part3() => new NotImplementedException("Review and case management, part 3");
    }
}
