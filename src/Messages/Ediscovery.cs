using System.Collections.Generic;

namespace AppMsg
{
    public class CreatePseudoClientRequest
    {
        public string clientName, plan, subType;
        public Dictionary<string, string> properties;
    }

    public class SetEDiscoveryClientPropertiesRequest
    {
        public Dictionary<string, string> eDiscoveryClientProp;
    }

    // A crawl of a client's data source, launched now or kept as a request for the request manager.
    public class EDiscoveryActionReq : GenericResp
    {
        public int requestId, clientId, datasourceId, jobId;
        public string action, status;
    }
}

namespace ApiMsg
{
    public enum ListPropertyLevels
    {
        COMMCELL, BACKUP_PLAN, CLIENT
    }

    // An evidence gathering collection: assets (clients, data sources, object stores) with notes.
    public class InventoryInfo : AppMsg.GenericResp
    {
        public int inventoryId, ownerId;
        public string name, notes;
        public List<InventoryAsset> assets, removedAssets;
    }

    public class InventoryAsset
    {
        public string assetType;
        public int assetId;
    }
}

namespace IdaMsg
{
    public class CMDefinitionReq
    {
        public int caseId;
        public string definition;
    }
}

namespace DM2ContentIndexingMsg
{
    public class ClientDatasource
    {
        public int clientId, datasourceId, datasourceType, cloudId;
        public string datasourceName, crawlType;
        public Dictionary<string, string> properties;
    }

    public class ActivateSummaryResponse : AppMsg.GenericResp
    {
        public string summaryType;
        public Dictionary<string, long> counts;
    }

    // An archive rule of a data source (olderThanDays, minimumSizeKB) and the subclient that archives for it.
    public class EdiscoveryArchiveReq
    {
        public int datasourceId, subclientId;
        public Dictionary<string, string> rule;
    }

    public class EDiscoveryBrowseReq
    {
        public string assetType;
        public int assetId;
    }
}

namespace WebReportMsg
{
    // A review or processing task: a filter over the documents of data sources, with its configuration.
    public class EDiscoveryCreateTaskReq : AppMsg.GenericResp
    {
        public int taskId, ownerId;
        public string name, filter;
        public List<int> datasourceIds;
        public Dictionary<string, string> configuration;
    }

    public class GetCommcellProfileReq
    {
        public List<int> requestIds;
    }
}
