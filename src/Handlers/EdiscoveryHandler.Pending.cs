using System;
using System.Collections.Generic;
using ApiMsg;
using AppMsg;
using DM2ContentIndexingMsg;

namespace GALLANIX.WebServer.Handlers
{
    // The members that "eDiscovery, part 2" makes work.
    public partial class EdiscoveryHandler
    {
        public object ListInventories() => throw Part2();

        public object InventoryDetails(int inventoryId) => throw Part2();

        public object CreateInventoryV2(InventoryInfo request) => throw Part2();

        public object EditInventory(InventoryInfo request) => throw Part2();

        public object RemoveAssets(int inventoryId, InventoryInfo request) => throw Part2();

        public object BrowseAsset(int inventoryId, EDiscoveryBrowseReq request) => throw Part2();

        public object AddObjectStoreAssets(int inventoryId, CreatePseudoClientRequest request) => throw Part2();

        public object DeleteInventory(int inventoryId) => throw Part2();

        public object ConfigureEDiscoveryTask(WebReportMsg.EDiscoveryCreateTaskReq request) => throw Part2();

        public object CreateEDiscoveryTask(WebReportMsg.EDiscoveryCreateTaskReq request) => throw Part2();

        public object UpdateTask(string taskId, NameValueMaps request) => throw Part2();

        public object DeleteTask(string taskId) => throw Part2();

        public object DeleteByTaskId(string taskId) => throw Part2();

        public object ExportByTaskId(string taskId) => throw Part2();

        public object ProceedByTaskId(string taskId) => throw Part2();

        public object InvokeWorkflow(string taskId) => throw Part2();

        public object AuditById(int entityId, int entityType) => throw Part2();

        public object GetBulkJobStatus(string entityId, int entityType) => throw Part2();

        public object ArchiveData(EdiscoveryArchiveReq request) => throw Part2();

        public object UpdateArchiveData(EdiscoveryArchiveReq request) => throw Part2();

        public object GetArchivingSubclientForRule(EdiscoveryArchiveReq request) => throw Part2();

        public object GetArchAssociatedDatasources() => throw Part2();

        public object GetArchivingSubclientsInfo(int DatasourceId) => throw Part2();

        public object GetArchiveRule(int subClientId) => throw Part2();

        public object EditSecurity(UpdateSecurityAssociationRequest request, int appType) => throw Part2();

        private static Dictionary<string, long> InventoryCounts() => throw Part2();

        private static NotImplementedException Part2() => new NotImplementedException("eDiscovery, part 2");
    }
}
