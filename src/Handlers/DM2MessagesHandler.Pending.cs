using System;
using System.IO;
using AppMsg;
using DM2ContentIndexingDataContract;
using DM2ContentIndexingMsg;

namespace GALLANIX.WebServer.Handlers.DM2
{
    // The members that "Review and case management, part 3" makes work.
    public partial class DM2MessagesHandler
    {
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

        private static NotImplementedException Part3() => new NotImplementedException("Review and case management, part 3");
    }
}
