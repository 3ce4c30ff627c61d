/*
 * Job list and job start replies: JobListResp returns one page of JobSummary rows, with
 * totalRecordsWithoutPaging giving the count before paging, and JobStartResp returns the started
 * job's id.
 */
using System;
using System.Collections.Generic;

namespace JobManagerMsg
{
    public class JobSummary
    {
        public int jobId;
        public string jobType;
        public string status;
        public string clientName;
        public DateTime startTime;
        public DateTime endTime;
    }

    public class JobListResp : AppMsg.GenericResp
    {
        public int totalRecordsWithoutPaging;
        public List<JobSummary> jobs;
    }

    public class JobStartResp : AppMsg.GenericResp
    {
        public int jobId;
    }
}
