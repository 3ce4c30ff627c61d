/*
 * Data contract of content indexing. It holds eDiscovery containers with their shares, items and
 * saved searches, and the requests to get, change and delete them. It also holds download and
 * restore requests that name their items, plus search, task and index maintenance messages.
 * Several request kinds derive from DownloadItems or IdxMaintenanceReq and add no fields, so only
 * their type names tell them apart. Responses derive from GenericResp for their error and warning
 * fields.
 */
using System;
using System.Collections.Generic;
using AppMsg;

namespace DM2ContentIndexingDataContract
{
    public enum DM2EntityType
    {
        /// <summary>
        /// Values are numbered by position from ET_NONE = 0, the default of unset fields. Inserting
        /// a member shifts every later number.
        /// </summary>
        ET_NONE, ET_EDISCOVERY_CASE, ET_EDISCOVERY_TAG_SET, ET_EDISCOVERY_TAG, ET_EDISCOVERY_REVIEW_SET, ET_EDISCOVERY_COLLECTION
    }

    public enum SiteMode
    {
        NONE, SERVER
    }

    public enum DM2GetEntityOptions
    {
        NONE, OWNED, SHARED
    }

    // Cases, tag sets, tags, review sets and collections.
    public class Container
    {
        /// <summary>
        /// containerType tells which of the kinds this container is. parentId and ownerId are plain
        /// ids.
        /// </summary>
        public int containerId, ownerId, parentId;
        public string containerGuid, containerName, description;
        public DM2EntityType containerType;
        public List<ContainerShare> shares;
        public List<ContainerItem> items;
        public List<SearchQuery> searches;
        /// <summary>
        /// Lists of ids.
        /// </summary>
        public List<int> custodians, clients, appTypes;
    }

    public class ContainerShare
    {
        /// <summary>
        /// Either a user or a group can be named. permissions is a plain number.
        /// </summary>
        public int userId, userGroupId, permissions;
        public bool accepted;
    }

    public class ContainerItem
    {
        public string itemId;
        /// <summary>
        /// Ids of tags set on this item.
        /// </summary>
        public List<int> tags;
    }

    public class SearchQuery
    {
        public int containerId;
        public string query;
        public DateTime time;
    }

    public class Tag
    {
        public int tagId;
        public string name, description;
    }

    public class GetContainersReq
    {
        public DM2EntityType entityType;
        /// <summary>
        /// One of NONE or SERVER, with NONE as the default.
        /// </summary>
        public SiteMode site;
        public DM2GetEntityOptions getContainerOptions;
        /// <summary>
        /// Containers that the request names, next to the type and ownership options.
        /// </summary>
        public List<Container> containers;
        public string userGuid;
    }

    public class GetContainersResp : GenericResp
    {
        public int totalRecords;
        /// <summary>
        /// totalRecords is sent apart from the list, so the two can differ.
        /// </summary>
        public List<Container> containers;
    }

    public class ContainerOperationReq
    {
        public string operation;
        /// <summary>
        /// The operation is free text, not an enum.
        /// </summary>
        public Container container;
    }

    public class ContainerDeleteRequest
    {
        public List<int> containerIds;
    }

    public class ContainerTags
    {
        public Container container;
        public List<Tag> tags;
    }

    public class ContainerItemOpearationReq
    {
        public int containerId;
        public string operation;
        public List<ContainerItem> items;
    }

    public class TagSetTags
    {
        public Container tagSet;
        /// <summary>
        /// Tags are Container objects too, listed under their tag set.
        /// </summary>
        public List<Container> tags;
    }

    public class GetAllContainerResp
    {
        public List<TagSetTags> listOftagSetList;
    }

    public class GetContainerItemReq
    {
        public int containerId;
    }

    public class CaseInfo
    {
        public int caseId;
    }

    public class CaseOperation
    {
        public string operation;
        public int caseId;
        public string caseName;
        /// <summary>
        /// Lists of ids.
        /// </summary>
        public List<int> custodians, clients;
    }

    public class CaseClientEntities
    {
        public int caseId;
    }

    public class CaseJobDetailsReq
    {
        public int caseId;
    }

    public class PagingConfig
    {
        /// <summary>
        /// offset and limit are plain numbers, with 0 as their default.
        /// </summary>
        public int offset, limit;
        public string sortField;
    }

    public class DM2CmdRequest
    {
        public string entityType;
    }

    // A work area: a site that its GUID names, with its title, owner e-mail and id, domains,
    // view-only users, data and reports.
    public class WARegisterSiteData : GenericResp
    {
        public string guid, title, email, data;
        public int id;
        /// <summary>
        /// Lists of text.
        /// </summary>
        public List<string> domains, viewOnlyUsers, reports;
    }

    public class GetAdminPrefOperReq
    {
        public Dictionary<string, string> prefs;
    }

    public class CIServerReq
    {
        public int subclientId;
    }

    public class GetAllUserAndGroupListReq
    {
        public string namePattern;
    }


    public enum CIState
    {
        /// <summary>
        /// NOT_INDEXED, with value 0, is the default of an unset state.
        /// </summary>
        NOT_INDEXED, INDEXED, FAILED, SKIPPED, DELETED
    }

    public enum SearchType
    {
        SYNC_SEARCH, MATH_ANALYTICS_SEARCH
    }

    public enum EDMDownloadFileType
    {
        /// <summary>
        /// NONE, with value 0, is the default when no file type is set.
        /// </summary>
        NONE, CSV, JSON, ZIP
    }

    // The items of a request: those of a container or a download, those named, or those that a
    // search finds.
    public class DownloadItems : GenericResp
    {
        public int containerId, downloadId;
        public List<string> contentIds;
        /// <summary>
        /// A full search request can stand for the items in place of a list of ids.
        /// </summary>
        public DM2ContentIndexingMsg.CVSearchReq searchReq;
    }

    /// <summary>
    /// Adds a name, a description and a file type to the items.
    /// </summary>
    public class DownloadRequest : DownloadItems
    {
        public string name, description;
        public EDMDownloadFileType fileType;
    }

    /// <summary>
    /// Everything of the request plus its owner, restore job, state text and file path.
    /// </summary>
    public class DownloadInfo : DownloadRequest
    {
        public int ownerId, restoreJobId;
        public string state, filePath;
    }

    /// <summary>
    /// Derives from DownloadItems and adds nothing, so only the type name tells it apart.
    /// </summary>
    public class DM2CmdValidateActionReq : DownloadItems { }
    public class GDownLoadItem : DownloadRequest { }
    public class RestoreAllReq : DownloadItems { }
    public class GetResultItemsMetaDataReq : DownloadItems { }

    public class EditDownloadReq
    {
        public string name, description;
    }

    public class OpenFileReq
    {
        public int downloadId;
        public string filePath;
    }

    public class PostProcessDownloadReq
    {
        public int downloadId;
        /// <summary>
        /// The operation is free text, not an enum.
        /// </summary>
        public string operation;
    }

    public class CVSimpleSearchResp
    {
        public string searchResult;
    }

    public class CVIndexOperationReq
    {
        public int jobId;
        public List<string> contentIds;
    }

    public class CVIndexOperationResp
    {
        public List<Error> errList;
        /// <summary>
        /// Content ids that were removed, with per-item failures in errList.
        /// </summary>
        public List<string> removed;
    }

    public class CVSearchGroup
    {
        /// <summary>
        /// Several full search requests sent as one group.
        /// </summary>
        public List<DM2ContentIndexingMsg.CVSearchReq> searches;
    }

    public class AnalyzeDataReq
    {
        public int containerId;
        public List<int> entityIds;
    }

    public class CEConfigParam
    {
        public string text;
        public List<int> entityIds;
    }

    public class CITaskMsgReq : GenericResp
    {
        public int taskId, jobId;
        public string taskName, state;
        public List<string> contentIds;
    }

    public class CommcellProfileReq
    {
        public Dictionary<string, string> properties;
    }

    public class GetSearchServerInfoReq
    {
        public int clientId;
    }

    // What the index maintenance requests name: the mailbox (owner) and the retention in days.
    public class IdxMaintenanceReq
    {
        public string owner;
        public int retentionDays;
    }

    /// <summary>
    /// Each of these six types derives from IdxMaintenanceReq and adds nothing, so owner and
    /// retentionDays are all they carry.
    /// </summary>
    public class CVExchangeIndexItemReq : IdxMaintenanceReq { }
    public class ExchangeIdxReparationReq : IdxMaintenanceReq { }
    public class ExchangeIdxStatsReq : IdxMaintenanceReq { }
    public class IdxRetentionReq : IdxMaintenanceReq { }
    public class PopulateIdxStatsReq : IdxMaintenanceReq { }
    public class StartSpaceReclamationReq : IdxMaintenanceReq { }

}

namespace databrowseMsg
{
    public class PITCompareBrowseRequest
    {
        public BrowseReq browseReq;
        /// <summary>
        /// One browse target with two time ranges to compare.
        /// </summary>
        public TimeRange timeRange1, timeRange2;
    }

    public class BrowseReq
    {
        public string clientName, path;
    }

    public class TimeRange
    {
        public System.DateTime fromTime, toTime;
    }
}
