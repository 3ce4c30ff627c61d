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

    public class InventoryInfo
    {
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

    public class EdiscoveryArchiveReq
    {
    }

    public class EDiscoveryBrowseReq
    {
    }
}

namespace WebReportMsg
{
    public class EDiscoveryCreateTaskReq
    {
    }

    public class GetCommcellProfileReq
    {
        public List<int> requestIds;
    }
}
