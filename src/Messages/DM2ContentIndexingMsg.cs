/*
 * Message shapes for content-indexing search and related requests, as plain fields with no
 * behaviour. CVSearchReq carries paging (start, rows), sort, filters, facet fields, the requesting
 * user and a SiteMode. PITCompareSearchReq wraps one such search with two time ranges, and
 * AsyncTaskReq reports a task's progress on top of AppMsg.GenericResp.
 */
using System.Collections.Generic;
using CvEntitiesMsg;

namespace DM2ContentIndexingMsg
{
    public enum SiteMode
    {
        SERVER,
        SITE_DM2_DOWNLOAD_CENTER,
        SITE_DM2_DOWNLOAD_CENTER_ADMIN
    }

    public class CVSearchReq
    {
        public string keyword;
        public int start;
        public int rows;
        public int maxEngineVersion;
        public string sort;
        public List<string> filters, facetFields;
        public UserInfo userInformation;
        public SiteMode mode;
    }

    public enum DM2EntityType
    {
        ET_NONE
    }

    public class GetContainerItemReq
    {
        public int containerId;
    }

    public class GetLogonListReq
    {
        public SiteMode mode;
    }

    public class GetLogonListResp
    {
        public List<string> domains;
    }

    public class PITCompareSearchReq
    {
        public CVSearchReq searchReq;
        public databrowseMsg.TimeRange timeRange1, timeRange2;
    }
    /// <summary>
    /// The CommServ stub's AsyncTasks table keys these rows by jobId.
    /// </summary>
    public class AsyncTaskReq : AppMsg.GenericResp
    {
        public int jobId, state, percent;
        public long size;
        public string name, processName, exportLocation;
    }
}
