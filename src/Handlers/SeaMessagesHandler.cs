/*
 * Manages connections, data sources and their index cores: it creates, lists and deletes sources,
 * pushes JSON or CSV documents, edits schemas and runs crawl jobs. State lives in the tables of
 * CommServ.Instance and in IndexServer cores. Each data source gets one core named from its id,
 * plus a default handler. Most entry points resolve a source through DataSource, which hides rows
 * flagged deleted, and report problems through Fail or NotFound. The helpers at the end are shared
 * with the other parts of this class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppMsg;
using com.pelvevel.biz.sea;
using GALLANIX.WebServer.Models;
using GALLANIX.WebServer.Services;
using JobManagerMsg;
using Microsoft.VisualBasic.FileIO;
using Stubs;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class SeaMessagesHandler
    {
        /// <summary>
        /// Result of a search. Statuscode starts as OK, ErrorInfo is null on success, and Response
        /// holds JSON text in both cases.
        /// </summary>
        public class DcubeSearchResp
        {
            public HttpStatusCode Statuscode = HttpStatusCode.OK;
            public Error ErrorInfo;
            public string Response;
        }

        /// <summary>
        /// IncludeFields lets models that use public fields serialize. Names are written in
        /// camelCase and matched without regard to case when read.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Each use reads CommServ.Instance again.
        /// </summary>
        private static CommServ CommServe => CommServ.Instance;

        #region Connections

        public SEConnectionProperty CreateConnection(SEConnectionProperty requestMsg)
        {
            if (string.IsNullOrWhiteSpace(requestMsg?.connectionName))
            {
                return Fail<SEConnectionProperty>(1, "The connection name is missing.");
            }
            // Any id the caller sent is cleared before Insert.
            requestMsg.connectionId = 0;
            return CommServe.Connections.Insert(requestMsg);
        }

        public SEConnectionProperty GetConnection(int connectionId)
        {
            // An unknown id gives error 2 in a SEConnectionProperty, not null.
            return CommServe.Connections.Find(connectionId) ?? Fail<SEConnectionProperty>(2, $"Connection [{connectionId}] does not exist.");
        }

        #endregion

        #region Data sources

        /// <summary>
        /// The checks run in this order: a name and an existing cloud (error 1), a name unique
        /// among non-deleted sources ignoring case (error 3), then the connection when connectionId
        /// is above 0 (error 2). Nothing is written until all of them pass.
        /// </summary>
        public SEDataSourceResp CreateDataSource(CreateDataSourceReq requestMsg)
        {
            var cloud = CommServe.Clouds.Find(requestMsg?.cloudId ?? 0);
            if (string.IsNullOrWhiteSpace(requestMsg?.datasourceName) || cloud == null)
            {
                return Fail<SEDataSourceResp>(1, "A data source needs a name and an existing cloud.");
            }
            if (this.isDataSourceNameExists(requestMsg.datasourceName))
            {
                return Fail<SEDataSourceResp>(3, $"A data source named [{requestMsg.datasourceName}] already exists.");
            }
            if (requestMsg.connectionId > 0 && CommServe.Connections.Find(requestMsg.connectionId) == null)
            {
                return Fail<SEDataSourceResp>(2, $"Connection [{requestMsg.connectionId}] does not exist.");
            }
            var ds = CommServe.DataSources.Insert(new SEDataSource
            {
                datasourceName = requestMsg.datasourceName, datasourceType = requestMsg.datasourceType, cloudId = cloud.cloudId, connectionId = requestMsg.connectionId, status = "Ready",
                properties = requestMsg.properties ?? new Dictionary<string, string>(), metaInfo = new Dictionary<string, string>(), fields = requestMsg.fields ?? new List<SchemaField>()
            });
            // The core id and name come from the id that Insert assigned, so they are set
            // afterwards; e.g. data source 12 gets core ds_12.
            ds.coreId = ds.datasourceId;
            ds.coreName = "ds_" + ds.datasourceId;
            // The core is created on the index server and also recorded in the cloud's list of
            // cores.
            IndexServer.Instance.CreateCore(cloud.cloudId, ds.coreName);
            cloud.cores.Add(ds.coreName);
            // Every new source gets a handler named default with q=*:*, which GetDefaultHandler
            // and PerformReportSearch look up.
            CommServe.Handlers.Insert(new SEHandler { datasourceId = ds.datasourceId, handlerName = "default", ownerId = LoggedInUser().id, defaultParams = new List<DCubeDataContract.NameValuePair> { new DCubeDataContract.NameValuePair { key = "q", value = "*:*" } } });
            // The schema sync runs last, after the core and handler exist.
            new DM2CloudOperations().SyncSchemaByDSId(ds.datasourceId, 0, true);
            return new SEDataSourceResp { datasource = ds };
        }

        public List<SEDataSource> GetDataSources(int datasourceId, int coreId, int type, int summary, string handlersonly, string ignoreFedSearch, string edit)
        {
            // summary 1 returns the trimmed copies from Basic; other values return the stored
            // objects themselves.
            return DataSources(datasourceId, coreId, type, 0).Select(ds => summary == 1 ? Basic(ds, false) : ds).ToList();
        }

        public List<SEDataSource> GetDataSourcesBasicInfo(int datasourceId, int coreId, string type, int cloudId, bool retrieveUrl, bool handlersOnly)
        {
            // A type that does not parse means any type, and cloudId 0 means any cloud.
            return DataSources(datasourceId, coreId, int.TryParse(type, out var dsType) ? dsType : 0, cloudId).Select(ds => Basic(ds, retrieveUrl)).ToList();
        }

        public string GetDataSourceByCloudId(string cloudId, string propName, string propValue)
        {
            // An unparsable cloudId becomes -1 rather than 0, so it is not read as any cloud. Only
            // sources whose propName property equals propValue exactly are returned.
            var found = DataSources(0, 0, 0, int.TryParse(cloudId, out var id) ? id : -1).Where(ds => ds.properties.TryGetValue(propName, out var value) && value == propValue);
            return JsonSerializer.Serialize(found, JsonOptions);
        }

        public bool isDataSourceNameExists(string datasourceName)
        {
            // Deleted sources don't count, so the name of a deleted source can be used again.
            return DataSources(0, 0, 0, 0).Any(ds => string.Equals(ds.datasourceName, datasourceName, StringComparison.OrdinalIgnoreCase));
        }

        public GenericResp DeleteDatasource(string datasourceId, bool hardDelete)
        {
            var ds = CommServe.DataSources.Find(int.TryParse(datasourceId, out var id) ? id : 0);
            if (ds == null)
            {
                return NotFound<GenericResp>(datasourceId);
            }
            // The flag alone is a soft delete: DataSource and DataSources then hide the row, while
            // its core and files stay.
            ds.deleted = true;
            // hardDelete also removes the core and its entry in the cloud, the source's handlers,
            // the row itself and its upload folder.
            if (hardDelete)
            {
                IndexServer.Instance.DeleteCore(ds.cloudId, ds.coreName);
                CommServe.Clouds.Find(ds.cloudId)?.cores.Remove(ds.coreName);
                CommServe.Handlers.Delete(h => h.datasourceId == ds.datasourceId);
                CommServe.DataSources.Delete(d => d.datasourceId == ds.datasourceId);
                if (Directory.Exists(UploadFolder(ds)))
                {
                    Directory.Delete(UploadFolder(ds), true);
                }
            }
            return new GenericResp();
        }

        public GenericResp DeleteDataSourceData(string datasourceId, string deleteQuery)
        {
            var core = Core(DataSource(datasourceId));
            if (core == null)
            {
                return NotFound<GenericResp>(datasourceId);
            }
            // A blank query deletes every document in the core.
            core.DeleteByQuery(string.IsNullOrWhiteSpace(deleteQuery) ? "*:*" : deleteQuery);
            return new GenericResp();
        }

        #endregion

        #region Data in

        public SEStatusResp PostJsonData(string datasourceId, string reqMsgStr)
        {
            // Push calls the reader inside its own try, so parse errors for both formats are
            // handled in one place.
            return Push(DataSource(datasourceId), datasourceId, () => Documents(reqMsgStr, false));
        }

        public SEStatusResp PostCsvData(string datasourceId, string requestBody)
        {
            return Push(DataSource(datasourceId), datasourceId, () => Documents(requestBody, true));
        }

        public string GetUploadInfoPath(int datasourceId, int cloudId, bool parentFolder)
        {
            var ds = CommServe.DataSources.Find(datasourceId);
            // Without a stored source, the path is the cloud's folder under dcube; with one, it is
            // the source's upload folder.
            string folder = ds == null ? Path.Combine(WebServerSettings.DataFolder, "dcube", cloudId.ToString()) : UploadFolder(ds);
            // With parentFolder, the parent of the upload folder is the cloud's folder.
            return parentFolder && ds != null ? Path.GetDirectoryName(folder) : folder;
        }

        public SEStatusResp GetPushCounter(string datasourceId)
        {
            var ds = DataSource(datasourceId);
            return ds == null ? NotFound<SEStatusResp>(datasourceId) : Status(ds, null);
        }

        public GenericResp PopulateMetaInfoInfo(SEGenericMetaInfo req)
        {
            var ds = CommServe.DataSources.Find(req?.datasourceId ?? 0);
            if (ds == null)
            {
                return NotFound<GenericResp>(req?.datasourceId.ToString());
            }
            // Each entry adds or overwrites one key; keys not in the request keep their values.
            foreach (var info in req.metaInfo ?? new Dictionary<string, string>())
            {
                ds.metaInfo[info.Key] = info.Value;
            }
            return new GenericResp();
        }

        // Reads the documents of a text (a JSON array or object, or CSV with the field names in
        // its first line) and adds them to the data source's core.
        internal static SEStatusResp Push(SEDataSource ds, string datasourceId, Func<List<JsonObject>> read)
        {
            var core = Core(ds);
            if (core == null)
            {
                // A missing source or core gives the not-found error.
                return NotFound<SEStatusResp>(datasourceId);
            }
            try
            {
                // read runs inside the try, so JSON, CSV or shape errors become error 1. pushCount
                // grows only after Update returns.
                var docs = read();
                core.Update(docs);
                ds.pushCount += docs.Count;
                return Status(ds, null);
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is ArgumentException || e is MalformedLineException)
            {
                return Fail<SEStatusResp>(1, "The documents can't be read: " + e.Message);
            }
        }

        internal static List<JsonObject> Documents(string text, bool csv)
        {
            // A JSON array gives one object per element; any other value must be an object, and
            // AsObject throws InvalidOperationException otherwise, which Push catches.
            if (!csv)
            {
                var node = JsonNode.Parse(text);
                return node is JsonArray array ? array.Select(n => n.AsObject()).ToList() : new List<JsonObject> { node.AsObject() };
            }
            // Fields are comma separated and may be quoted.
            using (var parser = new TextFieldParser(new StringReader(text)) { Delimiters = new[] { "," }, HasFieldsEnclosedInQuotes = true })
            {
                // The first line gives the names. Empty text gives no names and no documents.
                var names = parser.ReadFields() ?? new string[0];
                var docs = new List<JsonObject>();
                while (!parser.EndOfData)
                {
                    // Every value is stored as a string. Zip stops at the shorter of names and
                    // values, so extra values are dropped and missing ones left out. Example:
                    // "id,title\n1,a" gives {"id":"1","title":"a"}.
                    docs.Add(new JsonObject(names.Zip(parser.ReadFields(), (name, value) => KeyValuePair.Create(name, (JsonNode)value))));
                }
                return docs;
            }
        }

        // The documents of an uploaded file, each with an id made from the file name and its row
        // unless it has its own.
        internal static List<JsonObject> FileDocuments(string path)
        {
            // A file is read as CSV only when its name ends in .csv (case-sensitive); anything
            // else is parsed as JSON.
            var docs = Documents(File.ReadAllText(path), path.EndsWith(".csv"));
            for (int row = 0; row < docs.Count; row++)
            {
                // ??= keeps an id that is already present. Rows count from 0, so the third row of
                // a.csv without an id gets a.csv#2.
                docs[row]["id"] ??= $"{Path.GetFileName(path)}#{row}";
            }
            return docs;
        }

        internal static string UploadFolder(SEDataSource ds)
        {
            // The layout is DataFolder/dcube/cloudId/datasourceId, which GetUploadInfoPath and
            // Crawl use as well.
            return Path.Combine(WebServerSettings.DataFolder, "dcube", ds.cloudId.ToString(), ds.datasourceId.ToString());
        }

        #endregion

        #region Schema

        public ManageSchemaReq GetDataSourceSchema(string datasourceId, string internalCopyField)
        {
            var ds = DataSource(datasourceId);
            // ToList copies the fields, so adding _text_ below does not change the stored source.
            // An unknown source gives no fields and datasourceId 0.
            var fields = ds?.fields.ToList() ?? new List<SchemaField>();
            // Only the exact text "true" adds the _text_ field.
            if (internalCopyField == "true")
            {
                fields.Add(new SchemaField { name = "_text_", stored = false, multiValued = true });
            }
            return new ManageSchemaReq { datasourceId = ds?.datasourceId ?? 0, fields = fields };
        }

        public SchemaSyncResp UpdateSchema(ManageSchemaReq request, string isEdit)
        {
            var ds = CommServe.DataSources.Find(request?.datasourceId ?? 0);
            if (ds == null || ds.deleted)
            {
                return NotFound<SchemaSyncResp>(request?.datasourceId.ToString());
            }
            bool edit = isEdit == "true";
            // In add mode, when isEdit is not "true", every field must be new; in edit mode every
            // field must already exist. Example: editing a field the source lacks lists it under
            // "do not exist", gives error 3 and changes nothing.
            var wrong = (request.fields ?? new List<SchemaField>()).Where(f => ds.fields.Any(d => d.name == f.name) != edit).Select(f => f.name).ToList();
            if (wrong.Count > 0)
            {
                return Fail<SchemaSyncResp>(3, $"These fields {(edit ? "do not exist" : "already exist")}: {string.Join(", ", wrong)}.");
            }
            foreach (var field in request.fields ?? new List<SchemaField>())
            {
                // Each field replaces any field of the same name, so it moves to the end of the
                // list.
                ds.fields.RemoveAll(f => f.name == field.name);
                ds.fields.Add(field);
            }
            return new DM2CloudOperations().SyncSchemaByDSId(ds.datasourceId, 0, false);
        }

        public SchemaSyncResp UpdateSchemaAddFieldTypes(string datasourceId, string requestBody)
        {
            var core = Core(DataSource(datasourceId));
            if (core == null)
            {
                return NotFound<SchemaSyncResp>(datasourceId);
            }
            try
            {
                // The body is one field type object or an array of them.
                var types = JsonNode.Parse(requestBody) is JsonArray array ? array.ToList() : new List<JsonNode> { JsonNode.Parse(requestBody) };
                // Each type replaces the core's type of the same name. A type without a name
                // throws NullReferenceException, which is caught as error 1.
                types.ForEach(t => core.FieldTypes[t["name"].GetValue<string>()] = t.DeepClone());
                return new SchemaSyncResp { synced = true, changedFields = types.Select(t => t["name"].GetValue<string>()).ToList() };
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is NullReferenceException)
            {
                return Fail<SchemaSyncResp>(1, "Field types are JSON objects with a name: " + e.Message);
            }
        }

        public GenericResp DeleteField(string datasourceId, string fieldName)
        {
            var ds = DataSource(datasourceId);
            // A missing source, or a RemoveAll that matched no field, gives error 2.
            if (ds == null || ds.fields.RemoveAll(f => f.name == fieldName) == 0)
            {
                return Fail<GenericResp>(2, $"Data source [{datasourceId}] has no field [{fieldName}].");
            }
            // The core's schema entry goes too; this step is skipped when the core is gone.
            Core(ds)?.Schema.TryRemove(fieldName, out _);
            return new GenericResp();
        }

        public JsonObject PerformLukeHandler(string datasourceId)
        {
            var ds = DataSource(datasourceId);
            var core = Core(ds);
            if (core == null)
            {
                return new JsonObject { ["errorCode"] = 2, ["errorMessage"] = $"Data source [{datasourceId}] does not exist." };
            }
            var (numDocs, counts) = core.Luke();
            // Each field that Luke counted gets its schema type, or text_general when the schema
            // has none, and its document count.
            var fields = counts.Select(c => KeyValuePair.Create(c.Key, (JsonNode)new JsonObject { ["type"] = core.Schema.TryGetValue(c.Key, out var f) ? f.type : "text_general", ["docs"] = c.Value }));
            return new JsonObject { ["index"] = new JsonObject { ["numDocs"] = numDocs }, ["fields"] = new JsonObject(fields) };
        }

        #endregion

        #region Jobs and status

        public SEStatusResp StartJob(string datasourceId, string requestBody, int jobId, string jobOp)
        {
            var ds = DataSource(datasourceId);
            if (ds == null)
            {
                return NotFound<SEStatusResp>(datasourceId);
            }
            // The source shows Running at once. RunJob gets Crawl as the work and a callback that
            // copies the job's status onto the source.
            ds.status = "Running";
            var job = CommServe.RunJob("Data Source Crawl", Entity(ds), j => Crawl(ds, j), j => ds.status = j.status);
            return Status(ds, job);
        }

        public SEStatusResp StopJob(string datasourceId, int jobId, string jobOp)
        {
            var ds = DataSource(datasourceId);
            // jobId 0 picks the source's newest job.
            var job = ds == null ? null : Job(ds, jobId);
            // No job, or a Kill that returns false, gives error 2.
            if (job == null || !CommServe.Kill(job))
            {
                return Fail<SEStatusResp>(2, $"Data source [{datasourceId}] has no running job{(jobId > 0 ? " " + jobId : "")}.");
            }
            ds.status = "Killed";
            return Status(ds, job);
        }

        public SEStatusResp GetStatus(string datasourceId, string jobId)
        {
            var ds = DataSource(datasourceId);
            // A jobId that does not parse becomes 0, which means the newest job.
            return ds == null ? NotFound<SEStatusResp>(datasourceId) : Status(ds, Job(ds, int.TryParse(jobId, out var id) ? id : 0));
        }

        public SEStatusResp SetStatus(string datasourceId, string requestBody)
        {
            var ds = DataSource(datasourceId);
            if (ds == null || string.IsNullOrWhiteSpace(requestBody))
            {
                return Fail<SEStatusResp>(2, $"Data source [{datasourceId}] does not exist or no status was given.");
            }
            // The trimmed body is stored as the status without any check on its value.
            ds.status = requestBody.Trim();
            return Status(ds, null);
        }

        public JobListResp GetDataSourceHistory(string datasourceId)
        {
            var ds = DataSource(datasourceId);
            // Jobs are matched by the entity string datasource/<id>, newest first. An unknown
            // source gives an empty list with error 2.
            var jobs = ds == null ? new List<CommServ.Job>() : CommServe.Jobs.Where(j => j.entity == Entity(ds)).OrderByDescending(j => j.startTime).ToList();
            return new JobListResp
            {
                totalRecordsWithoutPaging = jobs.Count,
                jobs = jobs.Select(j => new JobSummary { jobId = j.id, jobType = j.jobType, status = j.status, startTime = j.startTime, endTime = j.endTime }).ToList(),
                errorCode = ds == null ? 2 : 0,
                errorMessage = ds == null ? $"Data source [{datasourceId}] does not exist." : null
            };
        }

        public List<SEStatusResp> SyncDataSource(string authCode, bool refresh)
        {
            return DataSources(0, 0, 0, 0).Select(ds =>
            {
                var job = Job(ds, 0);
                // A source with no job keeps its own status.
                ds.status = job?.status ?? ds.status;
                return Status(ds, job);
            }).ToList();
        }

        public GenericResp UpdateSchedule(SEDataSource input)
        {
            var ds = CommServe.DataSources.Find(input?.datasourceId ?? 0);
            if (ds == null)
            {
                return NotFound<GenericResp>(input?.datasourceId.ToString());
            }
            // Only the schedule is copied from the input.
            ds.schedule = input.schedule;
            return new GenericResp();
        }

        // Reads the data source's uploaded files, and the files at its connection's path (or at
        // its path property), into its core, until the job is killed.
        private static void Crawl(SEDataSource ds, CommServ.Job job)
        {
            // The path of an existing connection wins; when the connection is missing or has no
            // path, the path property is used.
            string path = CommServe.Connections.Find(ds.connectionId)?.path ?? ds.properties.GetValueOrDefault("path");
            var files = Directory.Exists(UploadFolder(ds)) ? Directory.GetFiles(UploadFolder(ds)).ToList() : new List<string>();
            // The path may be a folder, whose top-level files are taken, or a single file; if it
            // is neither, nothing is added.
            files.AddRange(Directory.Exists(path) ? Directory.GetFiles(path) : File.Exists(path) ? new[] { path } : new string[0]);
            // Only .csv and .json files are read. TakeWhile checks the job status before each
            // file, so a kill takes effect at the next file while the current one still finishes.
            foreach (var file in files.Where(f => f.EndsWith(".csv") || f.EndsWith(".json")).TakeWhile(f => job.status == "Running"))
            {
                var docs = FileDocuments(file);
                Core(ds).Update(docs);
                ds.pushCount += docs.Count;
            }
        }

        private static string Entity(SEDataSource ds) => "datasource/" + ds.datasourceId;

        private static CommServ.Job Job(SEDataSource ds, int jobId)
        {
            // Newest by id first; jobId 0 matches any job of the source.
            return CommServe.Jobs.Where(j => j.entity == Entity(ds) && (jobId == 0 || j.id == jobId)).OrderByDescending(j => j.id).FirstOrDefault();
        }

        private static SEStatusResp Status(SEDataSource ds, CommServ.Job job)
        {
            // numFound comes from the core, or is 0 when the source has no core.
            return new SEStatusResp { datasourceId = ds.datasourceId, status = ds.status, jobId = job?.id ?? 0, jobStatus = job?.status, numFound = Core(ds)?.NumDocs ?? 0, pushCount = ds.pushCount };
        }

        #endregion

        #region Access nodes and drivers

        public List<CloudClient> GetSEAccessNodes(string indexServerClientId, string datasourceType, string dataSourceCrawlType)
        {
            // An unparsable type becomes 0, and clients are kept when their crawler types include
            // it.
            int type = int.TryParse(datasourceType, out var t) ? t : 0;
            return CommServe.Clients.Where(c => c.crawlerTypes.Contains(type)).Select(c => new CloudClient { clientId = c.id, clientName = c.name, hostName = c.hostName }).ToList();
        }

        public List<string> GetJDBCDrivers(string cloudId)
        {
            var cloud = CommServe.Clouds.Find(int.TryParse(cloudId, out var id) ? id : 0);
            // The drivers of the clients on all of the cloud's nodes, without duplicates and
            // sorted.
            return (cloud?.nodes ?? new List<CloudNode>()).SelectMany(n => CommServe.Clients.Find(n.clientId)?.jdbcDrivers ?? new List<string>()).Distinct().OrderBy(d => d).ToList();
        }

        public SECrawlerInfo DownloadFSCrawler(string datasourceId)
        {
            var ds = DataSource(datasourceId);
            // The URLs are relative paths built from the source id.
            return ds == null ? NotFound<SECrawlerInfo>(datasourceId) : new SECrawlerInfo
            {
                datasourceId = ds.datasourceId, coreName = ds.coreName, fields = ds.fields,
                jsonUrl = $"dcube/post/json/{ds.datasourceId}", csvUrl = $"dcube/post/csv/{ds.datasourceId}", uploadUrl = $"dcube/{ds.datasourceId}/file/action/upload"
            };
        }

        #endregion

        internal static SEDataSource DataSource(string datasourceId)
        {
            // An unparsable id becomes 0, and rows flagged deleted count as absent.
            var ds = CommServe.DataSources.Find(int.TryParse(datasourceId, out var id) ? id : 0);
            return ds?.deleted == false ? ds : null;
        }

        internal static (int id, string name, Guid guid) LoggedInUser()
        {
            var user = WebSessionInfo.CurrentUser;
            // Without a current user this gives id 0, a null name and an empty guid.
            return (user?.id ?? 0, user?.name, user?.guid ?? Guid.Empty);
        }

        /// <summary>
        /// The core is looked up by the source's cloud and core name, and is null for a null
        /// source.
        /// </summary>
        internal static Core Core(SEDataSource ds) => ds == null ? null : IndexServer.Instance.GetCore(ds.cloudId, ds.coreName);

        internal static IEnumerable<SEDataSource> DataSources(int datasourceId, int coreId, int type, int cloudId)
        {
            // Each argument of 0 means no filter on that key; deleted rows are always left out.
            return CommServe.DataSources.Where(ds => !ds.deleted && (datasourceId == 0 || ds.datasourceId == datasourceId) && (coreId == 0 || ds.coreId == coreId)
                && (type == 0 || ds.datasourceType == type) && (cloudId == 0 || ds.cloudId == cloudId));
        }

        private static SEDataSource Basic(SEDataSource ds, bool retrieveUrl)
        {
            var node = retrieveUrl ? CommServe.Clouds.Find(ds.cloudId)?.nodes.FirstOrDefault() : null;
            return new SEDataSource
            {
                datasourceId = ds.datasourceId, datasourceName = ds.datasourceName, datasourceType = ds.datasourceType, cloudId = ds.cloudId, coreId = ds.coreId, coreName = ds.coreName, status = ds.status,
                url = node == null ? null : $"http://{CommServe.Clients.Find(node.clientId)?.hostName}:{node.port}/solr/{ds.coreName}"
            };
        }

        /// <summary>
        /// Builds any response derived from GenericResp with only the error fields set.
        /// </summary>
        internal static T Fail<T>(int errorCode, string errorMessage) where T : GenericResp, new()
        {
            return new T { errorCode = errorCode, errorMessage = errorMessage };
        }

        internal static T NotFound<T>(string datasourceId) where T : GenericResp, new()
        {
            // Always error 2, with a message naming the data source id.
            return Fail<T>(2, $"Data source [{datasourceId}] does not exist.");
        }
    }
}
