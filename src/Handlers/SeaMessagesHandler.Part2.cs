using System;
using AppMsg;
using com.pelvevel.biz.sea;

namespace GALLANIX.WebServer.Handlers.DM2
{
    // The members that "Data cube, part 2" makes work.
    public partial class SeaMessagesHandler
    {
        public DcubeSearchResp PerformDynamicFederatedSearch(string entityType, string entityId, string handler, int datasourceType, bool applyExtendedFileSecurity, bool isVirtualServerData, string requestBody, bool isExport) => throw Part2();

        public object TagOperation(string entityType, string entityIds, string handler, int dsType, bool isExtendedSecurity, string searchInputJson, string tagIds, CommonMsg.OperationType opType, bool isAsync) => throw Part2();

        public DcubeSearchResp PerformReportSearch(string reportType, string entityId, string requestBody, int nodeclientId) => throw Part2();

        public object AddEntity(EntityDetails entityDetails) => throw Part2();

        public object UpdateEntityById(string entityId, EntityDetails entityDetails) => throw Part2();

        public object DeleteEntity(string entityId) => throw Part2();

        public DcubeSearchResp PerformFederatedSearchByPost(string handlerId, string handler, string requestBody) => throw Part2();

        public DcubeSearchResp PerformFederatedSearch(string handlerId, string handler) => throw Part2();

        public object DeleteHandlers(string handlerId) => throw Part2();

        public object DeleteReportView(string reportViewId) => throw Part2();

        public object DeleteSearchView(string searchViewId) => throw Part2();

        public object GetEngineStatsInfo(int cloudId, string datasourceId) => throw Part2();

        public object GetEntitiesBySensitivity() => throw Part2();

        public object GetAllEntities(bool getDisabled) => throw Part2();

        public object GetEntityById(string entityId) => throw Part2();

        public object GetDefaultHandler(string datasourceId) => throw Part2();

        public object GetDynamicFederatedSchema(string entityType, string entityId, string handler, bool internalCopyField, int datasourceType, bool applyExtendedFileSecurity, bool isVirtualServerData) => throw Part2();

        public object GetDynamicParams() => throw Part2();

        public object GetFederatedBasicInfos(int datasourceId, int handlerId) => throw Part2();

        public object GetFederatedHandlers(int datasourceId, int handlerId) => throw Part2();

        public object GetFederatedSchema(string federatedId, string internalCopyField) => throw Part2();

        public object GetFederatedSearchParams() => throw Part2();

        public object GetHandlers(int datasourceId, int handlerId, int start, int offset) => throw Part2();

        public object GetHandlerByHandlerName(string dsId, string handlerName) => throw Part2();

        public object GetHandlersBasicInfo(int datasourceId, int handlerId, int start, int offset, int permission, int type) => throw Part2();

        public object GetHandlerSchema(string handlerId, string internalCopyField) => throw Part2();

        public object GetReportViews(int datasourceId, int reportsViewId, int start, int offset) => throw Part2();

        public object GetSearchParams() => throw Part2();

        public object GetSearchViews(int datasourceId, int searchViewId, int start, int offset) => throw Part2();

        public object GetAllAnalyticsEngine(string retrieveAll) => throw Part2();

        public object GetSECommcell(int commcellId, bool isFlaReq) => throw Part2();

        public object GetApplicationDetails(string dsType) => throw Part2();

        public object GetExportStatus(string handlerId, string token) => throw Part2();

        public object ExportCSV(string handlerId, string searchType, string jsonData) => throw Part2();

        public object ExportDynamicFederatedCSV(string entityType, string entityId, string handler, int datasourceType, bool applyExtendedFileSecurity, bool isVirtualServerData, string jsonData) => throw Part2();

        public object MathAnalyticsJobCreation(AnalyticsJobRequest input) => throw Part2();

        public object MathAnalyticsDeleteJob(string datasourceId, string jobId) => throw Part2();

        public object MathAnalyticsEditJobConfig(AnalyticsJobRequest input) => throw Part2();

        public object MathAnalyticsGetJobConfig(string datasourceId, string jobId) => throw Part2();

        public object MathAnalyticsGetJobDetails(string datasourceId) => throw Part2();

        public object MathAnalyticsGetJobStatus(string datasourceId, string jobId) => throw Part2();

        public object MathAnalyticsStartJob(string datasourceId, string jobId) => throw Part2();

        public object UpdateFederatedInfo(string reqMsgStr) => throw Part2();

        public object UpdateHandlers(string reqMsgStr) => throw Part2();

        public object UpdateReportView(SESearchView input) => throw Part2();

        public object UpdateSearchView(SESearchView input) => throw Part2();

        public object ShareCVApp(UpdateSecurityAssociationRequest shareMsg) => throw Part2();

        public object ShareDatasource(UpdateSecurityAssociationRequest shareMsg) => throw Part2();

        public object ShareHandler(UpdateSecurityAssociationRequest shareMsg) => throw Part2();

        public object ShareReport(UpdateSecurityAssociationRequest shareMsg) => throw Part2();

        public object PingCheckAnalyticsEngine(int cloudId, string coreNames) => throw Part2();

        public object GetReportHandlers(string reportId) => throw Part2();

        public object PopulateAuditCoreDetails(string datasourceId, string jsonData) => throw Part2();

        public object SyncIndexServerStats(int indexServerClientId) => throw Part2();

        public object GetClassifiers(bool getDisabled) => throw Part2();

        public object IndexingStats(string cvApp, string cvEntityType, string cvEntityId, string mode, string interval, string filterQuery) => throw Part2();

        public object ExportAuditDetails(string datasourceId, string jsonData) => throw Part2();

        private static NotImplementedException Part2() => new NotImplementedException("Data cube, part 2");
    }
}
