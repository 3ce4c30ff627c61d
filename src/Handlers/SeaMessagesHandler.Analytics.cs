/*
 * Serves tagging, entity rules, CSV export, math analytics jobs and index statistics for data
 * sources and their cores. Searches go through Search and come back through Docs, which throws on
 * a reported error; Export and the code inside jobs work on these parsed documents. Tagging and
 * math analytics run their work inside CommServe.RunJob and read the outcome from the job once
 * RunJob returns. Errors are reported through Fail with a code and message rather than thrown, and
 * the shared AllRows parameters make each search return every matching document with all its
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppMsg;
using com.pelvevel.biz.sea;
using GALLANIX.WebServer.Services;
using Stubs;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class SeaMessagesHandler
    {
        /// <summary>
        /// Asks for int.MaxValue rows and every stored field; callers use Append or Concat to add
        /// to it, which build new sequences and leave this array unchanged.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] AllRows = { KeyValuePair.Create("rows", int.MaxValue.ToString()), KeyValuePair.Create("fl", "*") };

        #region Tagging

        // Adds the tags to, or removes them from, the documents that the search picks in the
        // entities' data sources, as a job.
        public SETaggingResp TagOperation(string entityType, string entityIds, string handler, int dsType, bool isExtendedSecurity, string searchInputJson, string tagIds, CommonMsg.OperationType opType, bool isAsync)
        {
            // Empty pieces are dropped, so ",3,,4" gives the two tags "3" and "4".
            var tags = (tagIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (tags.Length == 0 || string.IsNullOrEmpty(entityIds))
            {
                return Fail<SETaggingResp>(1, "Tags and entities are needed.");
            }
            // With extended security, a filter query from SecurityFilter narrows each search.
            var extra = isExtendedSecurity ? AllRows.Append(KeyValuePair.Create("fq", SecurityFilter())).ToArray() : AllRows;
            // Captured by the job body and read after RunJob returns, so it holds the documents
            // tagged by then.
            int tagged = 0;
            var job = CommServe.RunJob("Tagging", $"entity/{entityType}/{entityIds}", j =>
            {
                // ToList fixes the data source list before any core is updated.
                foreach (var ds in EntityDataSources(entityType, entityIds, dsType).ToList())
                {
                    // A null handler name falls back to "default".
                    var docs = Docs(Search(DataSourceHandler(ds.datasourceId.ToString(), handler ?? "default"), searchInputJson, extra));
                    foreach (var doc in docs)
                    {
                        // A missing or non-array "tags" field counts as no tags.
                        var values = doc["tags"] is JsonArray old ? old.Select(t => t.ToString()).ToList() : new List<string>();
                        // Except and Union also drop duplicates: tags ["1","2"] with "2","3" added
                        // give ["1","2","3"], and deleting "2" leaves ["1"].
                        doc["tags"] = new JsonArray((opType == CommonMsg.OperationType.OperationDelete ? values.Except(tags) : values.Union(tags)).Select(t => (JsonNode)t).ToArray());
                    }
                    // The whole updated documents are written back to the data source's core.
                    Core(ds).Update(docs);
                    tagged += docs.Count;
                }
            });
            // errorCode is 0 only when the job ended as "Completed"; the job's failure reason
            // becomes the message.
            return new SETaggingResp { jobId = job.id, taggedItems = tagged, errorCode = job.status == "Completed" ? 0 : 1, errorMessage = job.failureReason };
        }

        private static List<JsonObject> Docs(DcubeSearchResp resp)
        {
            // A reported search error becomes an InvalidOperationException, which Export catches
            // and answers as error 1.
            if (resp.ErrorInfo != null)
            {
                throw new InvalidOperationException(resp.ErrorInfo.errLogMessage);
            }
            // Takes the documents from the response's response.docs array.
            return JsonNode.Parse(resp.Response)["response"]["docs"].AsArray().Select(d => d.AsObject()).ToList();
        }

        #endregion

        #region Entities and classifiers

        public EntityDetails AddEntity(EntityDetails entityDetails)
        {
            // Names are compared exactly, so "PII" and "pii" count as different entities.
            if (string.IsNullOrWhiteSpace(entityDetails?.entityName) || CommServe.Entities.Any(e => e.entityName == entityDetails.entityName))
            {
                return Fail<EntityDetails>(1, "An entity needs a name that no other entity has.");
            }
            // Any id the caller sent is cleared before the insert.
            entityDetails.entityId = 0;
            return CommServe.Entities.Insert(entityDetails);
        }

        public EntityDetails UpdateEntityById(string entityId, EntityDetails entityDetails)
        {
            // An unknown or unparsable id returns the lookup's error entity unchanged.
            var entity = this.GetEntityById(entityId);
            if (entity.errorCode == 0 && entityDetails != null)
            {
                // The stored id is kept and a null name falls back to the old one; every other
                // field is replaced by the given entity as is.
                entityDetails.entityId = entity.entityId;
                entityDetails.entityName ??= entity.entityName;
                CommServe.Entities.Update(entityDetails);
                return entityDetails;
            }
            return entity;
        }

        public GenericResp DeleteEntity(string entityId)
        {
            // An id that isn't a number becomes 0.
            int id = int.TryParse(entityId, out var e) ? e : 0;
            // Delete answers how many entities were removed; 0 means none matched.
            return CommServe.Entities.Delete(x => x.entityId == id) == 0 ? Fail<GenericResp>(2, $"Entity [{entityId}] does not exist.") : new GenericResp();
        }

        public List<EntityDetails> GetAllEntities(bool getDisabled) => CommServe.Entities.Where(e => getDisabled || e.enabled).ToList();

        public EntityDetails GetEntityById(string entityId)
        {
            // An unparsable id is looked up as 0, and a miss answers error 2.
            return CommServe.Entities.Find(int.TryParse(entityId, out var id) ? id : 0) ?? Fail<EntityDetails>(2, $"Entity [{entityId}] does not exist.");
        }

        public Dictionary<int, List<EntityDetails>> GetEntitiesBySensitivity()
        {
            // Only enabled entities are grouped, keyed by their sensitivity.
            return CommServe.Entities.Where(e => e.enabled).GroupBy(e => e.sensitivity).OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Disabled classifiers are included only when getDisabled is true.
        /// </summary>
        public List<EntityDetails> GetClassifiers(bool getDisabled) => this.GetAllEntities(getDisabled).Where(e => e.isClassifier).ToList();

        #endregion

        #region Export

        public SEExportResp ExportCSV(string handlerId, string searchType, string jsonData)
        {
            // The export is keyed by the handler id, which becomes the start of the file name.
            return Export(handlerId, () => Docs(Search(HandlerById(handlerId), jsonData, AllRows)));
        }

        public SEExportResp ExportDynamicFederatedCSV(string entityType, string entityId, string handler, int datasourceType, bool applyExtendedFileSecurity, bool isVirtualServerData, string jsonData)
        {
            var extra = applyExtendedFileSecurity ? AllRows.Append(KeyValuePair.Create("fq", SecurityFilter())).ToArray() : AllRows;
            // Searches each of the entity's data sources through the named handler, skips data
            // sources without it and writes all documents to one file.
            return Export(handler, () => EntityDataSources(entityType, entityId, datasourceType).Select(ds => DataSourceHandler(ds.datasourceId.ToString(), handler)).Where(h => h != null).SelectMany(h => Docs(Search(h, jsonData, extra))).ToList());
        }

        public SEExportResp GetExportStatus(string handlerId, string token)
        {
            // Exports are written before Export returns, so a token either has its file and is
            // "Completed" or is unknown.
            string file = ExportFile(handlerId, token);
            return File.Exists(file) ? new SEExportResp { token = token, state = "Completed", file = file } : Fail<SEExportResp>(2, $"Export [{token}] does not exist.");
        }

        public GenericResp PopulateAuditCoreDetails(string datasourceId, string jsonData)
        {
            var ds = DataSource(datasourceId);
            if (ds == null)
            {
                return NotFound<GenericResp>(datasourceId);
            }
            try
            {
                // Audit records go into a separate core named after the data source's core with
                // "_audit", on the same cloud.
                IndexServer.Instance.CreateCore(ds.cloudId, ds.coreName + "_audit").Update(Documents(jsonData, false));
                return new GenericResp();
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is ArgumentException)
            {
                // Unreadable input gives error 1; other exceptions are not caught here.
                return Fail<GenericResp>(1, "The audit records can't be read: " + e.Message);
            }
        }

        public SEExportResp ExportAuditDetails(string datasourceId, string jsonData)
        {
            var ds = DataSource(datasourceId);
            // The audit core is only looked up here, not made, so a data source that never had
            // audit records gives error 2.
            var core = ds == null ? null : IndexServer.Instance.GetCore(ds.cloudId, ds.coreName + "_audit");
            // The core's raw response is wrapped in a DcubeSearchResp so Docs can parse it like a
            // search result.
            return core == null ? Fail<SEExportResp>(2, $"Data source [{datasourceId}] has no audit records.")
                : Export("audit" + datasourceId, () => Docs(new DcubeSearchResp { Response = core.Select(BodyParameters(jsonData).Concat(AllRows)) }));
        }

        // Writes the documents as a CSV file under the data folder; the token names it.
        private static SEExportResp Export(string key, Func<List<JsonObject>> read)
        {
            // A new GUID in "N" format, 32 hex digits, so each export gets its own file.
            string token = Guid.NewGuid().ToString("N");
            try
            {
                var docs = read();
                // Columns are all keys of all documents in first-seen order, so each document gets
                // an empty field for any key it lacks.
                var columns = docs.SelectMany(d => d.Select(p => p.Key)).Distinct().ToList();
                // The header line is put first and its names are escaped like the values.
                var lines = docs.Select(d => string.Join(",", columns.Select(c => Csv(d[c])))).Prepend(string.Join(",", columns.Select(c => Csv(JsonValue.Create(c)))));
                // CreateDirectory does nothing when the folder exists.
                Directory.CreateDirectory(Path.Combine(WebServerSettings.DataFolder, "exports"));
                // The file is named from the key and token, and WriteAllLines replaces any file of
                // that name.
                File.WriteAllLines(ExportFile(key, token), lines);
                return new SEExportResp { token = token, state = "Completed", file = ExportFile(key, token) };
            }
            catch (Exception e) when (e is InvalidOperationException || e is JsonException || e is FormatException)
            {
                // Other exceptions, such as file errors, are not caught and reach the caller.
                return Fail<SEExportResp>(1, "The search can't be exported: " + e.Message);
            }
        }

        private static string ExportFile(string key, string token)
        {
            // GetFileName drops any directory part of the key, so key "a/b" gives "b_<token>.csv"
            // directly in exports; GetExportStatus builds the same path.
            return Path.Combine(WebServerSettings.DataFolder, "exports", Path.GetFileName($"{key}_{token}.csv"));
        }

        /// <summary>
        /// Array values are joined with ";", so ["a","b"] becomes a;b before escaping.
        /// </summary>
        private static string Csv(JsonNode value) => CsvField(value is JsonArray array ? string.Join(";", array.Select(v => v?.ToString())) : value?.ToString());

        // A CSV field: quoted when it holds a comma, a quote or a line break.
        internal static string CsvField(string text)
        {
            // Null becomes an empty field.
            text ??= string.Empty;
            // Quotes inside are doubled: a,b becomes "a,b" and say "hi" becomes "say ""hi""".
            return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        #endregion

        #region Math analytics

        public AnalyticsJobRequest MathAnalyticsJobCreation(AnalyticsJobRequest input)
        {
            // The job needs an existing data source and a non-blank field.
            if (DataSource(input?.datasourceId.ToString()) == null || string.IsNullOrWhiteSpace(input.field))
            {
                return Fail<AnalyticsJobRequest>(1, "A math analytics job needs an existing data source and a field.");
            }
            // The job id is cleared and the job starts as "Created" whatever the caller sent.
            input.jobId = 0;
            input.status = "Created";
            return CommServe.AnalyticsJobs.Insert(input);
        }

        public AnalyticsJobRequest MathAnalyticsEditJobConfig(AnalyticsJobRequest input)
        {
            // Only field and query can be changed, and null keeps the old value; errors from the
            // lookup pass through.
            var job = this.MathAnalyticsGetJobConfig(input?.datasourceId.ToString(), input?.jobId.ToString());
            if (job.errorCode == 0)
            {
                job.field = input.field ?? job.field;
                job.query = input.query ?? job.query;
            }
            return job;
        }

        public AnalyticsJobRequest MathAnalyticsGetJobConfig(string datasourceId, string jobId)
        {
            // An unparsable job id is looked up as 0.
            var job = CommServe.AnalyticsJobs.Find(int.TryParse(jobId, out var id) ? id : 0);
            // A job is answered only when its data source id, as text, equals the given one, so a
            // job of another data source gives error 2.
            return job?.datasourceId.ToString() == datasourceId ? job : Fail<AnalyticsJobRequest>(2, $"Data source [{datasourceId}] has no math analytics job [{jobId}].");
        }

        public List<AnalyticsJobRequest> MathAnalyticsGetJobDetails(string datasourceId) => CommServe.AnalyticsJobs.Where(j => j.datasourceId.ToString() == datasourceId).ToList();

        /// <summary>
        /// Status is not kept apart; the stored job, with its status and result, is the answer.
        /// </summary>
        public AnalyticsJobRequest MathAnalyticsGetJobStatus(string datasourceId, string jobId) => this.MathAnalyticsGetJobConfig(datasourceId, jobId);

        // Computes count, sum, min, max and mean of the field's numbers over the documents that
        // the job's query picks, as a job, and keeps them on the job.
        public AnalyticsJobRequest MathAnalyticsStartJob(string datasourceId, string jobId)
        {
            // A missing job returns its error; a missing data source returns the job unchanged.
            var job = this.MathAnalyticsGetJobConfig(datasourceId, jobId);
            var ds = DataSource(datasourceId);
            if (job.errorCode != 0 || ds == null)
            {
                return job;
            }
            var run = CommServe.RunJob("Math Analytics", Entity(ds), j =>
            {
                // A blank query falls back to *:*, which matches every document.
                var query = AllRows.Append(KeyValuePair.Create("q", string.IsNullOrWhiteSpace(job.query) ? "*:*" : job.query));
                // The statistics are kept on the stored job object inside the run.
                job.result = com.pelvevel.biz.search.CentralIndex.Stats(Docs(Search(DataSourceHandler(datasourceId, "default"), null, query)), job.field);
            });
            // The job takes the final status of the run.
            job.status = run.status;
            return job;
        }

        public GenericResp MathAnalyticsDeleteJob(string datasourceId, string jobId)
        {
            // The job is deleted only when it belongs to the data source; the lookup's error code
            // and message are passed on either way.
            var job = this.MathAnalyticsGetJobConfig(datasourceId, jobId);
            if (job.errorCode == 0)
            {
                CommServe.AnalyticsJobs.Delete(j => j.jobId == job.jobId);
            }
            return new GenericResp { errorCode = job.errorCode, errorMessage = job.errorMessage };
        }

        #endregion

        #region Engines and statistics

        public List<CloudInfo> GetAllAnalyticsEngine(string retrieveAll)
        {
            // Only the exact text "true" lists every cloud; otherwise only clouds with a
            // "DataAnalytics" role are listed.
            return CommServe.Clouds.Where(c => retrieveAll == "true" || c.roles.Any(r => r.roleName == "DataAnalytics")).ToList();
        }

        public Dictionary<string, bool> PingCheckAnalyticsEngine(int cloudId, string coreNames)
        {
            // Blank names take all the cloud's cores, and an unknown cloud gives none. Names are
            // split on commas without trimming, so "a, b" gives "a" and " b", and a name given
            // twice makes ToDictionary throw.
            var names = string.IsNullOrWhiteSpace(coreNames) ? CommServe.Clouds.Find(cloudId)?.cores ?? new List<string>() : coreNames.Split(',').ToList();
            // True where the core can be found on the cloud.
            return names.ToDictionary(n => n, n => IndexServer.Instance.GetCore(cloudId, n) != null);
        }

        public List<SECoreStats> GetEngineStatsInfo(int cloudId, string datasourceId)
        {
            var ds = DataSource(datasourceId);
            // A known data source narrows the stats to its core on its own cloud, and cloudId is
            // then not used.
            var cores = ds != null ? new List<string> { ds.coreName } : CommServe.Clouds.Find(cloudId)?.cores ?? new List<string>();
            int id = ds?.cloudId ?? cloudId;
            // Cores that can't be found are left out.
            return cores.Select(c => IndexServer.Instance.GetCore(id, c)).Where(c => c != null)
                .Select(c => new SECoreStats { cloudId = id, coreName = c.Name, numDocs = c.NumDocs, sizeInBytes = c.SizeInBytes }).ToList();
        }

        // Keeps the documents and size of the cloud's cores on the cloud's properties.
        public List<SECoreStats> SyncIndexServerStats(int indexServerClientId)
        {
            // The index server client id is used as the cloud id, both here and for the stats
            // below.
            var cloud = CommServe.Clouds.Find(indexServerClientId);
            var stats = this.GetEngineStatsInfo(indexServerClientId, null);
            if (cloud != null)
            {
                // Totals are kept as text on the cloud's properties.
                cloud.properties["numDocs"] = stats.Sum(s => s.numDocs).ToString();
                cloud.properties["sizeInBytes"] = stats.Sum(s => s.sizeInBytes).ToString();
            }
            return stats;
        }

        public Dictionary<string, object> GetSECommcell(int commcellId, bool isFlaReq)
        {
            // Only the commcell's own id is answered.
            if (commcellId != CommServe.CommcellId)
            {
                return new Dictionary<string, object> { ["errorCode"] = 2, ["errorMessage"] = $"Commcell [{commcellId}] is not known." };
            }
            return new Dictionary<string, object>
            {
                ["commcellId"] = commcellId, ["commcellName"] = CommServe.Clients.Find(commcellId)?.name, ["clients"] = CommServe.Clients.Count(),
                ["clouds"] = CommServe.Clouds.Count(), ["datasources"] = DataSources(0, 0, 0, 0).Count()
            };
        }

        public Dictionary<string, long> GetApplicationDetails(string dsType)
        {
            // A dsType that isn't a number becomes 0, and that parsed value is what
            // "datasourceType" reports.
            var sources = DataSources(0, 0, int.TryParse(dsType, out var type) ? type : 0, 0).ToList();
            return new Dictionary<string, long> { ["datasourceType"] = type, ["datasources"] = sources.Count, ["documents"] = sources.Sum(ds => (long)(Core(ds)?.NumDocs ?? 0)) };
        }

        // Documents indexed into the entity's data sources (cvApp a data source type, or all) per
        // hour, or per day with interval "day".
        public SortedDictionary<string, int> IndexingStats(string cvApp, string cvEntityType, string cvEntityId, string mode, string interval, string filterQuery)
        {
            // Both formats are fixed width with the year first, so the keys sort as text in time
            // order.
            string format = interval == "day" ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:00";
            // Each core's update log gives (time, count) entries; a data source without a core
            // adds none.
            var updates = EntityDataSources(cvEntityType, cvEntityId, int.TryParse(cvApp, out var type) ? type : 0).SelectMany(ds => Core(ds)?.UpdateLog.ToArray() ?? new (DateTime, int)[0]);
            // Entries with the same hour or day are added up, and the SortedDictionary orders the
            // result by key.
            return new SortedDictionary<string, int>(updates.GroupBy(u => u.time.ToString(format)).ToDictionary(g => g.Key, g => g.Sum(u => u.count)));
        }

        #endregion
    }
}
