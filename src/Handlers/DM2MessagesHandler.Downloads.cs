/*
 * Builds download files from index items and hands them back to their owners. Download,
 * ExportSearchResults and the validation calls gather items through Files.Items, which merges ids
 * from the request, its container and an earlier download with any search results, and keeps only
 * the items the current user may read. Files.Write then puts them under the data folder as CSV,
 * JSON or ZIP. The download record is inserted before the file is written because its id names the
 * file, and filePath is stored on it afterwards; PostProcessDownload, RestoreAll and Files.Open
 * find the file again through that record. The async task methods keep a job record and a task
 * record paired by the job's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using AppMsg;
using com.pelvevel.biz.search;
using DM2ContentIndexingDataContract;
using GALLANIX.WebServer.Services;
using Stubs;
using AsyncTaskReq = DM2ContentIndexingMsg.AsyncTaskReq;
using CVSearchReq = DM2ContentIndexingMsg.CVSearchReq;
using GetContainerItemReq = DM2ContentIndexingDataContract.GetContainerItemReq;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class DM2MessagesHandler
    {
        #region Downloads

        // The download file of the items, under the data folder, in the file type asked (CSV by default).
        public DownloadInfo Download(DownloadRequest request)
        {
            // Runs the same checks as ValidateExportInputs, so a named id the user can't reach
            // gives errorCode 2, and a blank name or no items gives errorCode 1; in either case no
            // record is inserted and no file is written.
            var check = Check(request, true, request?.name);
            if (check.errorCode != 0)
            {
                return new DownloadInfo { errorCode = check.errorCode, errorMessage = check.errorMessage };
            }
            // Items are gathered again after the check, and the contentIds stored on the record
            // are the ids found here, in the order Files.Items returns them, not the ids the
            // request listed.
            var items = Files.Items(request);
            // The record is inserted first because the downloadId it comes back with names the
            // file; NONE is stored as CSV so that the stored type, the file's extension and the
            // writer all agree.
            var download = CommServe.Downloads.Insert(new DownloadInfo
            {
                name = request.name, description = request.description, containerId = request.containerId, contentIds = items.Select(i => i.contentId).ToList(),
                fileType = request.fileType == EDMDownloadFileType.NONE ? EDMDownloadFileType.CSV : request.fileType, ownerId = Me.id, state = "Ready"
            });
            // The path carries the type's extension: downloadId 7 with CSV gives downloads/7.csv
            // under the data folder, and the record keeps that path for PostProcessDownload and
            // Files.Open.
            download.filePath = Files.Write(Path.Combine("downloads", download.downloadId.ToString()), items, download.fileType);
            return download;
        }

        /// <summary>
        /// With export false, only the reachability of the named ids is tested; a missing name or
        /// an empty item list is not an error here.
        /// </summary>
        public GenericResp ValidateAction(DM2CmdValidateActionReq reqMsg) => Check(reqMsg, false, null);

        /// <summary>
        /// Applies the export rules as well: every named id reachable, a non-blank name and at
        /// least one item.
        /// </summary>
        public GenericResp ValidateExportInputs(GDownLoadItem reqMsg) => Check(reqMsg, true, reqMsg?.name);

        // Whether the items named exist and the user may read them, and, for an export, that it has a
        // name and items.
        private static GenericResp Check(DownloadItems req, bool export, string name)
        {
            // found holds only the items the user may read, so an id that exists but belongs to
            // another user is reported as missing.
            var found = Files.Items(req);
            // Only ids listed directly in contentIds are tested; ids coming from a container, an
            // earlier download or a search are never reported. Example: contentIds [a, b] with
            // only a found gives errorCode 2 naming b.
            var missing = (req?.contentIds ?? new List<string>()).Except(found.Select(i => i.contentId)).ToList();
            if (missing.Count > 0)
            {
                return new GenericResp { errorCode = 2, errorMessage = $"Items [{string.Join(", ", missing)}] can't be reached." };
            }
            // Missing ids take precedence over the export rules; an export request with a name
            // whose ids, container and search all yield nothing gets errorCode 1.
            return export && (string.IsNullOrWhiteSpace(name) || found.Count == 0) ? new GenericResp { errorCode = 1, errorMessage = "An export needs a name and items." } : new GenericResp();
        }

        // "zip": the download file zipped; "protect": the file encrypted (AES, key from a new password).
        public Dictionary<string, string> PostProcessDownload(PostProcessDownloadReq request)
        {
            // A null request or downloadId looks up id 0.
            var download = CommServe.Downloads.Find(request?.downloadId ?? 0);
            // A download that is not found has a null owner, which differs from the user's id, so
            // it is refused like another user's download; a vanished file or an operation other
            // than zip or protect is refused the same way.
            if (download?.ownerId != Me.id || !File.Exists(download.filePath) || !new[] { "zip", "protect" }.Contains(request.operation))
            {
                return new Dictionary<string, string> { ["errorCode"] = "2", ["errorMessage"] = $"Download [{request?.downloadId}] can't be given [{request?.operation}]." };
            }
            // The output sits beside the download file, e.g. downloads/7.csv becomes
            // downloads/7.csv.zip or downloads/7.csv.enc; deleting it first lets a repeated call
            // succeed, since ZipArchiveMode.Create cannot open a file that already exists.
            string target = download.filePath + (request.operation == "zip" ? ".zip" : ".enc");
            File.Delete(target);
            if (request.operation == "zip")
            {
                using (var zip = ZipFile.Open(target, ZipArchiveMode.Create))
                {
                    // The archive holds one entry named after the download file itself.
                    zip.CreateEntryFromFile(download.filePath, Path.GetFileName(download.filePath));
                }
                return new Dictionary<string, string> { ["file"] = target };
            }
            // A new 12-byte random password, Base64 encoded into 16 characters, is made on each
            // call and only returned in the answer, so the caller must keep it to decrypt the
            // file.
            string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            using (var aes = Aes.Create())
            using (var output = File.Create(target))
            {
                // PBKDF2 with SHA-256 and 100000 iterations turns password and salt into a 32-byte
                // key, i.e. AES-256; the IV is the random one Aes.Create produced, and the mode is
                // the default CBC with PKCS7 padding.
                aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
                // The .enc file is laid out as the 16-byte salt, then the 16-byte IV, then the
                // ciphertext, so a reader can take both from the front before deriving the key.
                output.Write(salt);
                output.Write(aes.IV);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // Disposing the CryptoStream writes the final padded block and closes the
                    // output stream as well.
                    crypto.Write(File.ReadAllBytes(download.filePath));
                }
            }
            return new Dictionary<string, string> { ["file"] = target, ["password"] = password };
        }

        /// <summary>
        /// No handler is passed, so size and restore folder aren't recorded and the file is kept
        /// after the stream closes.
        /// </summary>
        public Stream DownloadFileStream(OpenFileReq req) => Files.Open(req, false, null);

        public Dictionary<string, object> GetEmailRestoreStatus(string downloadId)
        {
            // A non-numeric id becomes 0; an unknown download, or one that RestoreAll never linked
            // to a job, answers ids 0 and status NotRestored.
            var download = CommServe.Downloads.Find(int.TryParse(downloadId, out var id) ? id : 0);
            var job = CommServe.Jobs.Find(download?.restoreJobId ?? 0);
            return new Dictionary<string, object> { ["downloadId"] = download?.downloadId ?? 0, ["jobId"] = job?.id ?? 0, ["status"] = job?.status ?? "NotRestored" };
        }

        #endregion

        #region Exports and async tasks

        // The results of the body's search (and filters), written as a download of the file type.
        public DownloadInfo ExportSearchResults(int exportType, int writer, string statsField, string statsFacetField, string filters, string exportName, string containerName, string containerGUID, EDMDownloadFileType downloadFileType, DM2ContentIndexingMsg.DM2EntityType containerType, Stream reqStream)
        {
            // The body is read to the end synchronously; a null stream or an empty body is parsed
            // as {}, i.e. a search with default values.
            var search = JsonSerializer.Deserialize<CVSearchReq>((reqStream == null ? "" : new StreamReader(reqStream).ReadToEndAsync().GetAwaiter().GetResult()) is var body && body.Length > 0 ? body : "{}", Files.Options);
            // The semicolon separated filters argument is appended to the body's own filters, with
            // empty pieces dropped: "a;;b" adds a and b.
            search.filters = (search.filters ?? new List<string>()).Concat((filters ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)).ToList();
            // Going through Download applies its reachability and export checks; a null or empty
            // exportName becomes "export".
            return this.Download(new DownloadRequest { name = string.IsNullOrEmpty(exportName) ? "export" : exportName, searchReq = search, fileType = downloadFileType });
        }

        // The results of the search as CSV text (writer 0) or JSON (writer 1).
        public string ExportSearchResultsStream(string searchReq, int writer)
        {
            // A null request is parsed as {}.
            var search = JsonSerializer.Deserialize<CVSearchReq>(searchReq ?? "{}", Files.Options);
            // Items come straight from the search rather than through Files.Items, and go through
            // a temporary file named by a new GUID under exports so the same writer formats them;
            // any writer other than 1 gives CSV.
            string file = Files.Write(Path.Combine("exports", Guid.NewGuid().ToString("N")), CentralIndex.Items(CentralIndex.Query(search), CentralIndex.Filters(search)), writer == 1 ? EDMDownloadFileType.JSON : EDMDownloadFileType.CSV);
            string text = File.ReadAllText(file);
            // The temporary file is removed once its text has been read.
            File.Delete(file);
            return text;
        }

        // A task of a process outside: its job runs until the task ends; the process reports progress.
        public AsyncTaskReq BeginAsyncTask(AsyncTaskReq request)
        {
            // The job starts as Running with a UTC start time; EndAsyncTask is what later closes
            // it.
            var job = CommServe.Jobs.Insert(new CommServ.Job { jobType = "Async Task", entity = request?.name, status = "Running", startTime = DateTime.UtcNow });
            // The task is stored under the job's id, which is how the poll, end and progress
            // methods find it.
            return CommServe.AsyncTasks.Insert(new AsyncTaskReq { jobId = job.id, name = request?.name });
        }

        /// <summary>
        /// A missing task or null request answers errorCode 2 with jobId 0 instead of null, so
        /// callers can read the result without a null test.
        /// </summary>
        public AsyncTaskReq PollAsyncTaskStatus(AsyncTaskReq request) => CommServe.AsyncTasks.Find(request?.jobId ?? 0) ?? new AsyncTaskReq { errorCode = 2, errorMessage = $"Task [{request?.jobId}] does not exist." };

        public AsyncTaskReq EndAsyncTask(AsyncTaskReq request)
        {
            // For an unknown task this is the error answer, whose jobId 0 finds no job, so it
            // comes back unchanged.
            var task = this.PollAsyncTaskStatus(request);
            var job = CommServe.Jobs.Find(task.jobId);
            // Only a running job is completed; ending a task twice keeps the first endTime, and
            // percent is forced to 100 only on that first end.
            if (job?.status == "Running")
            {
                (job.status, job.endTime, task.percent) = ("Completed", DateTime.UtcNow, 100);
            }
            return task;
        }

        public AsyncTaskReq SaveAsyncProcProgress(string jobID, int state, int percent, long size, string processName, string exportLocation)
        {
            // A non-numeric jobID looks up 0 and comes back as the error answer; for a found task
            // all five values are overwritten as given, without range checks.
            var task = this.PollAsyncTaskStatus(new AsyncTaskReq { jobId = int.TryParse(jobID, out var id) ? id : 0 });
            if (task.errorCode == 0)
            {
                (task.state, task.percent, task.size, task.processName, task.exportLocation) = (state, percent, size, processName, exportLocation);
            }
            return task;
        }

        #endregion
    }

    /// <summary>
    /// Download center calls that reach the downloads through CommServ.Instance and take the user
    /// from WebSessionInfo.CurrentUser.
    /// </summary>
    public class DM2DownloadHandler
    {
        // Each item's content written to a new restore folder under the data folder, as a job.
        public Dictionary<string, object> RestoreAll(RestoreAllReq req)
        {
            // The items are gathered before the job starts, with the current user's read rights.
            var items = Files.Items(req);
            string folder = null;
            // folder is assigned inside the job body and read after RunJob returns, for the
            // answer.
            var job = CommServ.Instance.RunJob("Restore", "restore", j =>
            {
                folder = Directory.CreateDirectory(Path.Combine(WebServerSettings.DataFolder, "restores", j.id.ToString())).FullName;
                // Each file is named by the last path part of the item's name, or its contentId
                // when the name is null; items sharing a file name write to the same file, the
                // last one remaining.
                items.ForEach(i => File.WriteAllText(Path.Combine(folder, Path.GetFileName(i.name ?? i.contentId)), i.content ?? string.Empty));
            });
            // Linking the job to the download is what lets GetEmailRestoreStatus report it.
            var download = CommServ.Instance.Downloads.Find(req?.downloadId ?? 0);
            if (download != null)
            {
                download.restoreJobId = job.id;
            }
            // restored counts the items gathered, not the files on disk.
            return new Dictionary<string, object> { ["jobId"] = job.id, ["folder"] = folder, ["restored"] = items.Count };
        }

        public List<DownloadInfo> GetDownloads(GetContainerItemReq req)
        {
            // Only the user's own downloads; a null request or containerId 0 lists all of them,
            // otherwise only those of that container.
            return CommServ.Instance.Downloads.Where(d => d.ownerId == WebSessionInfo.CurrentUser.id && (req == null || req.containerId == 0 || d.containerId == req.containerId)).ToList();
        }

        public DownloadInfo EditDownload(string downloadId, EditDownloadReq req)
        {
            // Only the owner may edit; an unknown or non-numeric id is refused the same way, since
            // its null owner differs from the user's id. A null name or description keeps the
            // stored value.
            var download = CommServ.Instance.Downloads.Find(int.TryParse(downloadId, out var id) ? id : 0);
            if (download?.ownerId != WebSessionInfo.CurrentUser.id)
            {
                return new DownloadInfo { errorCode = 2, errorMessage = $"Download [{downloadId}] is not the user's." };
            }
            (download.name, download.description) = (req?.name ?? download.name, req?.description ?? download.description);
            return download;
        }

        public List<CVCentralIndexItem> GetDataContractResultItemsMetaData(GetResultItemsMetaDataReq req) => Files.Items(req);
    }

    /// <summary>
    /// Shared helpers: gathering the items a user may read, writing them to a file, and opening
    /// files under the data folder.
    /// </summary>
    internal static class Files
    {
        /// <summary>
        /// Fields are serialized as well as properties, names are camelCase on write and matched in
        /// any case on read.
        /// </summary>
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

        // The items of a container, a download, a list of ids and a search, that the user may read.
        internal static List<CVCentralIndexItem> Items(DownloadItems req)
        {
            // Ids from three sources are merged with duplicates removed: the request's contentIds,
            // the container's item ids and an earlier download's contentIds; [a, b] plus a
            // container of [b, c] gives a, b, c.
            var ids = (req?.contentIds ?? new List<string>()).Concat(CommServ.Instance.Containers.Find(req?.containerId ?? 0)?.items.Select(i => i.itemId) ?? new string[0])
                .Concat(CommServ.Instance.Downloads.Find(req?.downloadId ?? 0)?.contentIds ?? new List<string>()).Distinct().ToList();
            // One OR query of id terms fetches them all; with no ids the index isn't queried.
            var items = ids.Count == 0 ? new List<CVCentralIndexItem>() : CentralIndex.Items(string.Join(" OR ", ids.Select(i => CentralIndex.Term("id", i))));
            if (req?.searchReq != null)
            {
                // Search results are appended and grouped by contentId keeping the first, so an
                // item both named by id and found by the search appears once, at its id position.
                items = items.Concat(CentralIndex.Items(CentralIndex.Query(req.searchReq), CentralIndex.Filters(req.searchReq))).GroupBy(i => i.contentId).Select(g => g.First()).ToList();
            }
            var user = WebSessionInfo.CurrentUser;
            // Kept: items with no owner, the user's own items, and every item when the user holds
            // capability "*".
            return items.Where(i => i.owner == null || i.owner == user.name || user.capabilities.Contains("*")).ToList();
        }

        // Writes the items under the data folder as CSV (a line of fields each), JSON, or a ZIP of their contents.
        internal static string Write(string name, List<CVCentralIndexItem> items, EDMDownloadFileType type)
        {
            // The extension is the lower-case enum name, e.g. JSON gives .json.
            string path = Path.Combine(WebServerSettings.DataFolder, name + "." + type.ToString().ToLower());
            // Creates the parent folder, such as downloads or exports, when it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (type == EDMDownloadFileType.ZIP)
            {
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    foreach (var item in items)
                    {
                        // using var disposes the writer at the end of each pass, closing the entry
                        // before the next is created; in Create mode only one entry may be open at
                        // a time. Each entry is named contentId.txt.
                        using var writer = new StreamWriter(zip.CreateEntry(item.contentId + ".txt").Open());
                        writer.Write(item.content);
                    }
                }
            }
            else
            {
                // CSV gets a header row, then one row per item with each field passed through
                // SeaMessagesHandler.CsvField and mtime in round-trip format, rows joined by
                // newlines with one at the end; with no items only the header is written. JSON
                // serializes the whole list with Options.
                File.WriteAllText(path, type == EDMDownloadFileType.JSON ? JsonSerializer.Serialize(items, Options)
                    : string.Join("\n", items.Select(i => string.Join(",", new[] { i.contentId, i.name, i.path, i.owner, i.clientName, i.mtime.ToString("o") }.Select(SeaMessagesHandler.CsvField))).Prepend("contentId,name,path,owner,clientName,mtime")) + "\n");
            }
            return path;
        }

        // The file of a download of the user's, or a file under the data folder.
        internal static Stream Open(OpenFileReq req, bool delete, DownloadHandler handler)
        {
            // A download the user owns takes precedence over filePath; otherwise filePath is
            // resolved against the data folder.
            var download = CommServ.Instance.Downloads.Find(req?.downloadId ?? 0);
            // root ends in a separator so that the prefix test below can't match a sibling folder,
            // such as data2 when the data folder is data.
            string root = Path.GetFullPath(WebServerSettings.DataFolder) + Path.DirectorySeparatorChar;
            string path = download?.ownerId == WebSessionInfo.CurrentUser.id ? download.filePath : Path.GetFullPath(Path.Combine(root, req?.filePath ?? ""));
            // Refused unless the full path lies under the data folder and the file exists; a
            // download's stored path must pass the same test.
            if (path == null || !path.StartsWith(root) || !File.Exists(path))
            {
                throw new HandlerException(System.Net.HttpStatusCode.NotFound, $"File [{req?.filePath ?? req?.downloadId.ToString()}] can't be found.", 2);
            }
            if (handler != null)
            {
                (handler.downloadFilePath, handler.downloadFileSize) = (path, new FileInfo(path).Length);
                // For a file in a restore folder, e.g. root/restores/12/a.txt, this names
                // root/restores/12; for a file elsewhere it is null.
                string restores = Path.Combine(root, "restores") + Path.DirectorySeparatorChar;
                handler.restoreFolderToDelete = path.StartsWith(restores) ? restores + path.Substring(restores.Length).Split(Path.DirectorySeparatorChar)[0] : null;
            }
            // FileShare.Delete lets the file be removed while it is open; with delete true,
            // DeleteOnClose removes it when the stream is disposed.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, delete ? FileOptions.DeleteOnClose : FileOptions.None);
        }
    }
}

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Records what Files.Open learned about the file opened through it, for the caller to read
    /// after the stream is handed out.
    /// </summary>
    public class DownloadHandler
    {
        /// <summary>
        /// restoreFolderToDelete is set only for a file inside a restores subfolder; this class
        /// deletes nothing itself.
        /// </summary>
        public string downloadFilePath, restoreFolderToDelete;
        /// <summary>
        /// Stays -1 until a file has been opened through this handler.
        /// </summary>
        public long downloadFileSize = -1;

        // The file's bytes; with deleteFileAfterStreaming the file goes when the stream closes.
        public Stream getDownloadCenterFileStream(OpenFileReq req, bool deleteFileAfterStreaming) => DM2.Files.Open(req, deleteFileAfterStreaming, this);
    }
}
