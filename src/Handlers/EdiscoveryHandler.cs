/*
 * Serves eDiscovery requests from the shared CommServ singleton and from the data sources that
 * SeaMessagesHandler lists, linking the two through each data source's "clientId" property. Client
 * reads turn each client into a dictionary row through Client, which counts the client's data
 * sources and, when asked, their core documents. List reads then pass these rows through Page,
 * which sorts by a field picked from the column tables and cuts out a page. Deletes, crawls and
 * crawl status first check that the data source belongs to the client and then hand the work to a
 * new SeaMessagesHandler. Requests kept for the request manager are launched later through the
 * same crawl path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using ApiMsg;
using AppMsg;
using com.pelvevel.biz.sea;
using DM2ContentIndexingDataContract;
using DM2ContentIndexingMsg;
using GALLANIX.WebServer.Handlers.DM2;
using JobManagerMsg;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

namespace GALLANIX.WebServer.Handlers
{
    // eDiscovery clients are pseudo clients and the clients that hold data sources (by their
    // clientId property); their data sources are data cube data sources.
    public partial class EdiscoveryHandler
    {
        /// <summary>
        /// Every client, group, job, request and container lookup in this class goes through this
        /// one shared instance, so changes made here are seen by the other handlers that use it.
        /// </summary>
        private static CommServ CommServe => CommServ.Instance;

        /// <summary>
        /// The session user of the request that built this handler, resolved once in the
        /// constructor.
        /// </summary>
        private readonly CommServ.User user;

        public EdiscoveryHandler(IServiceProvider provider)
        {
            // GetRequiredService throws when no IHttpContextAccessor is registered, so the handler
            // can only be built inside an HTTP request pipeline.
            this.user = Services.WebSessionInfo.UserOf(provider.GetRequiredService<IHttpContextAccessor>().HttpContext);
        }

        #region Clients

        public List<Dictionary<string, object>> GetEDiscoveryClients(string eDiscoverySubType)
        {
            // A null or empty subtype keeps every eDiscovery client; rows are built without
            // document counts, so "documents" is 0 on each.
            return Clients().Where(c => string.IsNullOrEmpty(eDiscoverySubType) || c.subType == eDiscoverySubType).Select(c => Client(c, false)).ToList();
        }

        /// <summary>
        /// An unknown id makes FirstOrDefault give null, which Client turns into an error row with
        /// code 2.
        /// </summary>
        public Dictionary<string, object> GetEDiscoveryClientProperties(int clientId) => Client(Clients().FirstOrDefault(c => c.id == clientId), false);

        public Dictionary<string, object> SetEDiscoveryClientProperties(int clientId, SetEDiscoveryClientPropertiesRequest Request)
        {
            // Unlike the reads above, this looks in all clients, not only those with data sources
            // or the pseudo flag.
            var client = CommServe.Clients.Find(clientId);
            // When the client is missing, the loop runs over an empty dictionary, so nothing is
            // written and Client(null) answers the error row.
            foreach (var property in client == null ? new Dictionary<string, string>() : Request.eDiscoveryClientProp)
            {
                // Given keys overwrite existing values and other existing properties are kept, so
                // this merges rather than replaces.
                client.eDiscoveryProps[property.Key] = property.Value;
            }
            return Client(client, false);
        }

        // The clients with data sources of the type, in the group, whose names hold clientName,
        // sorted by the column that sortBy names (name where the rows have none), ascending with sortDir 0, paged.
        public Dictionary<string, object> GetEdiscoveryClients(string datasourceType, int clientGroup, int offset, int limit, string clientName, int clientGroupFilter, int sortBy, int sortDir)
        {
            // One member list per positive group id; zero or negative ids are skipped. An unknown
            // group gives an empty list, which no client can be in, so the result is then empty.
            // Example: clientGroup 3 and clientGroupFilter 0 give one list, the members of group
            // 3.
            var groups = new[] { clientGroup, clientGroupFilter }.Where(g => g > 0).Select(g => CommServe.ClientGroups.Find(g)?.clients ?? new List<int>()).ToList();
            // A client must belong to every listed group, so two groups act as an intersection; a
            // null clientName becomes "", which every name contains.
            var clients = Clients().Where(c => (string.IsNullOrEmpty(datasourceType) || Sources(c.id).Any(d => d.datasourceType.ToString() == datasourceType)) && groups.All(g => g.Contains(c.id))
                && c.name.Contains(clientName ?? "", StringComparison.OrdinalIgnoreCase));
            // Rows are built with document counts so that sorting by "documents" (code 5) compares
            // real values. Example: sortBy 1 hits a null slot and sortBy 9 is out of range, so
            // both sort by clientName.
            return Page(clients.Select(c => Client(c, true)), offset, limit, ClientColumns.ElementAtOrDefault(sortBy) ?? "clientName", sortDir == 0);
        }

        // The client's data sources, filtered, sorted by the column that sortBy names (name where the
        // rows have none), descending with sortDir 0, paged.
        public Dictionary<string, object> GetEdiscoveryClientDetails(int clientId, int includeDocCount, int offset, int limit, string datasourceType, string datasourceName, string planNameFilter, string crawlTypeFilter, int sortBy, int sortDir)
        {
            // The client is read only for its plan, so the plan filter keeps either all of the
            // client's data sources or none of them.
            var client = CommServe.Clients.Find(clientId);
            var sources = Sources(clientId).Where(d => (string.IsNullOrEmpty(datasourceType) || d.datasourceType.ToString() == datasourceType) && d.datasourceName.Contains(datasourceName ?? "", StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(planNameFilter) || client?.plan == planNameFilter) && (string.IsNullOrEmpty(crawlTypeFilter) || d.properties.GetValueOrDefault("crawlType") == crawlTypeFilter));
            // Example: sortBy 12 sorts by "sizeInBytes"; sortBy 0 hits a null slot and falls back
            // to "datasourceName".
            return Page(sources.Select(d => Source(d, includeDocCount > 0)), offset, limit, SourceColumns.ElementAtOrDefault(sortBy) ?? "datasourceName", sortDir != 0);
        }

        public Dictionary<string, object> GetEdiscoveryClientGroupDetails(int clientGroupId, int includeDocCount)
        {
            // An unknown group gives an empty member list, so the result is an empty page with
            // totalCount 0.
            var members = CommServe.ClientGroups.Find(clientGroupId)?.clients ?? new List<int>();
            // Offset 0 and limit 0 make Page return every row, sorted by name ascending.
            return Page(Clients().Where(c => members.Contains(c.id)).Select(c => Client(c, includeDocCount > 0)), 0, 0, "clientName", true);
        }

        public Dictionary<string, object> CreateEdiscoveryClient(CreatePseudoClientRequest request)
        {
            // The name is checked against all clients, ignoring case, not only eDiscovery clients,
            // so "Lab" is refused when "lab" exists.
            if (string.IsNullOrWhiteSpace(request?.clientName) || CommServe.Clients.Any(c => c.name.Equals(request.clientName, StringComparison.OrdinalIgnoreCase)))
            {
                // A null request still gives this error, with an empty name in the message.
                return Error(3, $"A client named [{request?.clientName}] can't be made.");
            }
            // The new client is marked pseudo, which makes Clients() list it even before it has a
            // data source; missing properties become an empty dictionary.
            return Client(CommServe.Clients.Insert(new CommServ.Client { name = request.clientName, hostName = "localhost", pseudo = true, plan = request.plan, subType = request.subType, eDiscoveryProps = request.properties ?? new Dictionary<string, string>() }), false);
        }

        // Deletes the client's data sources with their documents, and the client when it is a pseudo client.
        public Dictionary<string, object> EDiscoveryDeleteClient(int clientId)
        {
            // Looked up among all clients, so a client that is neither pseudo nor holds data
            // sources is still accepted here.
            var client = CommServe.Clients.Find(clientId);
            if (client == null)
            {
                return Error(2, $"Client [{clientId}] does not exist.");
            }
            // ToList takes a snapshot first, because Sources reads the live data source list that
            // DeleteDatasource changes while the loop runs.
            Sources(clientId).ToList().ForEach(d => new SeaMessagesHandler().DeleteDatasource(d.datasourceId.ToString(), true));
            // The pseudo condition in the predicate leaves non-pseudo clients in place; only their
            // data sources go.
            CommServe.Clients.Delete(c => c.id == clientId && c.pseudo);
            return new Dictionary<string, object> { ["clientId"] = clientId, ["deleted"] = true };
        }

        /// <summary>
        /// Reads all clients, so archived clients are listed even when they are not eDiscovery
        /// clients.
        /// </summary>
        public List<Dictionary<string, object>> GetArchivedClients() => CommServe.Clients.Where(c => c.archived).Select(c => Client(c, false)).ToList();

        // The clients that can crawl data for an inventory: the access nodes.
        public List<Dictionary<string, object>> GetSupportedServers() => CommServe.Clients.Where(c => c.crawlerTypes.Count > 0).Select(c => Client(c, false)).ToList();

        /// <summary>
        /// A client counts as an eDiscovery client when it is pseudo or owns at least one data
        /// source; Sources scans every data source once per client.
        /// </summary>
        private static IEnumerable<CommServ.Client> Clients() => CommServe.Clients.Where(c => c.pseudo || Sources(c.id).Any());

        /// <summary>
        /// Matches the "clientId" property as text, so client 7 matches "7" but not "07".
        /// </summary>
        private static IEnumerable<SEDataSource> Sources(int clientId) => SeaMessagesHandler.DataSources(0, 0, 0, 0).Where(d => d.properties.GetValueOrDefault("clientId") == clientId.ToString());

        /// <summary>
        /// Both list and single reads go through here; with docCount false "documents" is 0 rather
        /// than counted, which is cheaper because no core is read.
        /// </summary>
        private static Dictionary<string, object> Client(CommServ.Client c, bool docCount)
        {
            // Sources is only read for an existing client; for null the error row below is
            // returned.
            var sources = c == null ? null : Sources(c.id).ToList();
            // Document counts are summed as long across the client's cores, and a data source
            // without a core adds 0.
            return c == null ? Error(2, "The client does not exist.") : new Dictionary<string, object>
            {
                ["clientId"] = c.id, ["clientName"] = c.name, ["pseudo"] = c.pseudo, ["plan"] = c.plan, ["subType"] = c.subType, ["archived"] = c.archived, ["properties"] = c.eDiscoveryProps,
                ["datasources"] = sources.Count, ["documents"] = docCount ? sources.Sum(d => (long)(SeaMessagesHandler.Core(d)?.NumDocs ?? 0)) : 0
            };
        }

        /// <summary>
        /// Builds one data source row; every field named in SourceColumns is set here, so Page can
        /// sort these rows by any of them.
        /// </summary>
        private static Dictionary<string, object> Source(SEDataSource d, bool docCount)
        {
            // The core is read once and serves both the document count and the size; a missing
            // core gives 0 for both.
            var core = SeaMessagesHandler.Core(d);
            // "errors" counts the failed jobs whose entity is "datasource/" followed by this id.
            return new Dictionary<string, object>
            {
                ["datasourceId"] = d.datasourceId, ["datasourceName"] = d.datasourceName, ["datasourceType"] = d.datasourceType, ["crawlType"] = d.properties.GetValueOrDefault("crawlType"),
                ["documents"] = docCount ? core?.NumDocs ?? 0 : 0, ["sizeInBytes"] = core?.SizeInBytes ?? 0, ["status"] = d.status,
                ["errors"] = CommServe.Jobs.Count(j => j.entity == "datasource/" + d.datasourceId && j.status == "Failed")
            };
        }

        // The fields of the rows that the sortBy codes of the client and data source lists name.
        private static readonly string[] ClientColumns = { "clientName", null, "archived", null, "plan", "documents" };
        /// <summary>
        /// Indexed by the sortBy code; a null slot or a code past the end falls back to
        /// datasourceName, and code 12 sorts by sizeInBytes.
        /// </summary>
        private static readonly string[] SourceColumns = { null, "datasourceName", "status", "errors", "datasourceType", null, null, null, null, "crawlType", null, null, "sizeInBytes" };

        // A page of the sorted rows: offset counts pages of limit rows.
        private static Dictionary<string, object> Page(IEnumerable<Dictionary<string, object>> rows, int offset, int limit, string sortField, bool ascending)
        {
            // Materialised once, so the rows are built a single time and totalCount and sorting
            // see the same rows.
            var list = rows.ToList();
            // Each row must hold the sort field as a key, which Client and Source rows do for
            // every name in the column tables.
            var sorted = ascending ? list.OrderBy(r => r[sortField]) : list.OrderByDescending(r => r[sortField]);
            // With limit > 0, offset is a page number: offset 2 and limit 10 skip 20 rows and take
            // 10. With limit 0, offset is a row count and all remaining rows are taken. totalCount
            // is counted before paging.
            return new Dictionary<string, object> { ["totalCount"] = list.Count, ["items"] = sorted.Skip(limit > 0 ? offset * limit : offset).Take(limit > 0 ? limit : int.MaxValue).ToList() };
        }

        /// <summary>
        /// Error rows share this shape; this class uses code 2 for a missing client or case and 3
        /// for a name that can't be used.
        /// </summary>
        private static Dictionary<string, object> Error(int errorCode, string errorMessage) => new Dictionary<string, object> { ["errorCode"] = errorCode, ["errorMessage"] = errorMessage };

        #endregion

        #region Data sources and crawls

        public SEDataSourceResp CreateEDiscoveryDatasource(ClientDatasource request)
        {
            // The request's properties are copied first, so the "clientId" and "crawlType" set
            // here replace any keys of the same name sent in the request.
            var properties = new Dictionary<string, string>(request?.properties ?? new Dictionary<string, string>()) { ["clientId"] = request?.clientId.ToString(), ["crawlType"] = request?.crawlType };
            // A null request looks up client 0; the data source is created only when the client
            // exists.
            return CommServe.Clients.Find(request?.clientId ?? 0) == null ? new SEDataSourceResp { errorCode = 2, errorMessage = $"Client [{request?.clientId}] does not exist." }
                : new SeaMessagesHandler().CreateDataSource(new CreateDataSourceReq { datasourceName = request.datasourceName, datasourceType = request.datasourceType, cloudId = request.cloudId, properties = properties });
        }

        public SEDataSourceResp EditEDiscoveryDatasource(ClientDatasource request)
        {
            // The data source is found by its id in text form.
            var ds = SeaMessagesHandler.DataSource(request?.datasourceId.ToString());
            if (ds == null)
            {
                return new SEDataSourceResp { errorCode = 2, errorMessage = $"Data source [{request?.datasourceId}] does not exist." };
            }
            // A null name keeps the old one.
            ds.datasourceName = request.datasourceName ?? ds.datasourceName;
            // A null crawlType rewrites the old value, so the key is set even when it was absent,
            // then holding null.
            ds.properties["crawlType"] = request.crawlType ?? ds.properties.GetValueOrDefault("crawlType");
            // Applied after crawlType, so a "crawlType" key in the request's properties wins over
            // the crawlType field.
            foreach (var property in request.properties ?? new Dictionary<string, string>())
            {
                ds.properties[property.Key] = property.Value;
            }
            // The response holds the same data source object that was edited, not a copy made
            // here.
            return new SEDataSourceResp { datasource = ds };
        }

        public GenericResp DeleteEDiscoveryDatasource(int clientId, int datasourceId)
        {
            // The delete runs only when this client owns the data source, so one client's id can't
            // remove another client's data source.
            return Sources(clientId).Any(d => d.datasourceId == datasourceId) ? new SeaMessagesHandler().DeleteDatasource(datasourceId.ToString(), true)
                : new GenericResp { errorCode = 2, errorMessage = $"Client [{clientId}] has no data source [{datasourceId}]." };
        }

        public List<SEDataSource> GetDataSources(int datasourceId, int coreId, int type, int summary, string handlersonly, string ignoreFedSearch, string edit)
        {
            return new SeaMessagesHandler().GetDataSources(datasourceId, coreId, type, summary, handlersonly, ignoreFedSearch, edit);
        }

        // Documents, size and failed crawls of the client's data sources (id 0 any client, type 0 any) whose names hold search, paged.
        public List<Dictionary<string, object>> GetEDiscoveryDatasourceStats(int id, int type, int start, int count, string search)
        {
            // Unlike Page, start counts rows, not pages, and the rows come back in list order
            // without sorting; count 0 takes all. Client id 0 matches every data source.
            return SeaMessagesHandler.DataSources(0, 0, type, 0).Where(d => (id == 0 || d.properties.GetValueOrDefault("clientId") == id.ToString()) && d.datasourceName.Contains(search ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(d => Source(d, true)).Skip(start).Take(count > 0 ? count : int.MaxValue).ToList();
        }

        // The fields of the items' metadata set on the data source's documents; answers how many changed.
        public int UpdateDocuments(string datasourceId, CVCentralIndexItemReq request)
        {
            // A missing data source or core makes the method return 0 below.
            var core = SeaMessagesHandler.Core(SeaMessagesHandler.DataSource(datasourceId));
            // Items without a contentId can't be matched to a document and are dropped.
            var given = (request?.items ?? new List<CVCentralIndexItem>()).Where(i => i.contentId != null).ToList();
            if (core == null || given.Count == 0)
            {
                return 0;
            }
            // Builds one OR query of quoted ids, e.g. items a and b give id:"a" OR id:"b", with
            // rows set to int.MaxValue so that every match is returned in one response.
            var found = JsonNode.Parse(core.Select(new[] { KeyValuePair.Create("q", string.Join(" OR ", given.Select(i => $"id:\"{i.contentId}\""))), KeyValuePair.Create("rows", int.MaxValue.ToString()) }))["response"]["docs"].AsArray();
            // Ids with no document simply yield no entry here, so they are not counted.
            var docs = found.Select(d => d.AsObject()).ToList();
            foreach (var doc in docs)
            {
                // When two items share a contentId, the first one's metadata is used.
                foreach (var field in given.First(i => i.contentId == doc["id"].ToString()).metadata ?? new Dictionary<string, string>())
                {
                    // Each value is stored as a string and replaces the whole field.
                    doc[field.Key] = field.Value;
                }
            }
            // Each object is cloned because a JsonNode that already has a parent (here the parsed
            // array) can't be added to another container.
            core.Update(docs.Select(d => d.DeepClone().AsObject()).ToList());
            // The count is of documents found, including those whose metadata list was empty.
            return docs.Count;
        }

        // A crawl job of the client's data source (operation 1: a full crawl, the documents first removed).
        public SEStatusResp EDiscoveryCrawl(int clientId, int type, int datasourceId, int operation)
        {
            // The ownership check comes first, so no data is deleted for a data source of another
            // client.
            if (!Sources(clientId).Any(d => d.datasourceId == datasourceId))
            {
                return new SEStatusResp { errorCode = 2, errorMessage = $"Client [{clientId}] has no data source [{datasourceId}]." };
            }
            // Removing the documents before the job is what makes operation 1 a full recrawl; any
            // other value crawls over the existing data.
            if (operation == 1)
            {
                new SeaMessagesHandler().DeleteDataSourceData(datasourceId.ToString(), null);
            }
            // The response of StartJob, with its job id, is returned as is.
            return new SeaMessagesHandler().StartJob(datasourceId.ToString(), null, 0, null);
        }

        /// <summary>
        /// When the client doesn't own the data source, the history is asked for id "0" instead of
        /// the given id.
        /// </summary>
        public JobListResp EDiscoveryCrawlHistory(int clientId, int type, int datasourceId) => new SeaMessagesHandler().GetDataSourceHistory(Sources(clientId).Any(d => d.datasourceId == datasourceId) ? datasourceId.ToString() : "0");

        /// <summary>
        /// As with the history, a data source the client doesn't own is replaced by id "0".
        /// </summary>
        public SEStatusResp EDiscoveryStatus(int clientId, int type, int datasourceId) => new SeaMessagesHandler().GetStatus(Sources(clientId).Any(d => d.datasourceId == datasourceId) ? datasourceId.ToString() : "0", null);

        // The job id of the crawl launched, or null when nothing was launched.
        public int? PerformEDiscoveryActionLaunchTask(EDiscoveryActionReq request)
        {
            // "recrawl" maps to operation 1 (delete, then crawl); "refresh" and any other action
            // map to a plain crawl. A null request asks for client 0 and data source 0.
            var status = this.EDiscoveryCrawl(request?.clientId ?? 0, 0, request?.datasourceId ?? 0, request?.action == "recrawl" ? 1 : 0);
            // Any error from the crawl, such as a data source the client doesn't own, gives null
            // instead of a job id.
            return status.errorCode == 0 ? status.jobId : null;
        }

        // A refresh or recrawl request kept, not started, for the request manager.
        public EDiscoveryActionReq PerformEDiscoveryRequest(EDiscoveryActionReq request)
        {
            // Only the actions "refresh" and "recrawl" are kept; a null request gets the same
            // error.
            if (request == null || !new[] { "refresh", "recrawl" }.Contains(request.action))
            {
                return new EDiscoveryActionReq { errorCode = 1, errorMessage = "A request is a refresh or a recrawl." };
            }
            (request.requestId, request.status, request.jobId) = (0, "NotStarted", 0);
            // The fields are reset first so the stored request starts as NotStarted with no job,
            // whatever the caller sent.
            return CommServe.Requests.Insert(request);
        }

        /// <summary>
        /// "All" returns every request; any other value must equal a status exactly.
        /// </summary>
        public List<EDiscoveryActionReq> getRequestList(string statusType) => CommServe.Requests.Where(r => statusType == "All" || r.status == statusType).ToList();

        // The failed and not started requests (those named, else all) run again.
        public List<EDiscoveryActionReq> RetryRequestManagerAction(WebReportMsg.GetCommcellProfileReq inputMessage)
        {
            // Every status other than "Completed" is retried, not only "Failed" and "NotStarted";
            // a null id list takes all such requests.
            var retried = CommServe.Requests.Where(r => r.status != "Completed" && (inputMessage?.requestIds == null || inputMessage.requestIds.Contains(r.requestId))).ToList();
            foreach (var r in retried)
            {
                // Relaunched through the same path as a new request; the new status is read from
                // the job record, or set to "Failed" when no job was started.
                int? jobId = this.PerformEDiscoveryActionLaunchTask(r);
                (r.jobId, r.status) = (jobId ?? 0, jobId == null ? "Failed" : CommServe.Jobs.Find(jobId.Value).status);
            }
            // The requests are updated in place in the store and returned.
            return retried;
        }

        #endregion

        #region Case manager, summaries and index servers

        /// <summary>
        /// Names of the cases whose client list holds this client.
        /// </summary>
        public List<string> GetCaseManagerClientProperties(int clientId) => Cases().Where(c => c.clients.Contains(clientId)).Select(c => c.containerName).ToList();

        public Dictionary<string, object> GetCaseManagerHold(int caseId)
        {
            // Only eDiscovery case containers are searched, so other containers with this id give
            // the error.
            var c = Cases().FirstOrDefault(x => x.containerId == caseId);
            // "definitions" are the queries of the searches kept on the case.
            return c == null ? Error(2, $"Case [{caseId}] does not exist.") : new Dictionary<string, object> { ["caseId"] = caseId, ["clients"] = c.clients, ["custodians"] = c.custodians, ["definitions"] = c.searches.Select(s => s.query) };
        }

        // The definition kept with the case.
        public Dictionary<string, object> CaseDefinitions(IdaMsg.CMDefinitionReq definitionReq)
        {
            // A null request or unknown case id leaves c null, so nothing is added and the hold
            // read below answers error 2.
            var c = Cases().FirstOrDefault(x => x.containerId == definitionReq?.caseId);
            // The definition is appended to the case's searches with the current UTC time.
            c?.searches.Add(new SearchQuery { containerId = c.containerId, query = definitionReq.definition, time = DateTime.UtcNow });
            return this.GetCaseManagerHold(definitionReq?.caseId ?? 0);
        }

        /// <summary>
        /// Cases are the containers of the eDiscovery case entity type.
        /// </summary>
        private static IEnumerable<Container> Cases() => CommServe.Containers.Where(c => c.containerType == DM2ContentIndexingDataContract.DM2EntityType.ET_EDISCOVERY_CASE);

        public List<EntityDetails> GetEntityExtractionRulesSet(ListPropertyLevels propertyLevel, bool getDisabled) => new SeaMessagesHandler().GetAllEntities(getDisabled);

        // "content": clients, data sources, documents and size; "inventory": inventories and their assets.
        public ActivateSummaryResponse getEDiscoverySummary(string summaryType)
        {
            // Data sources without a core are dropped, so "datasources" counts only those that
            // have a core.
            var sources = SeaMessagesHandler.DataSources(0, 0, 0, 0).Select(d => SeaMessagesHandler.Core(d)).Where(c => c != null).ToList();
            // Any summary type other than "content" or "inventory" yields null counts, reported
            // below as error 1.
            var counts = summaryType switch
            {
                "content" => new Dictionary<string, long> { ["clients"] = Clients().Count(), ["datasources"] = sources.Count, ["documents"] = sources.Sum(c => (long)c.NumDocs), ["sizeInBytes"] = sources.Sum(c => c.SizeInBytes) },
                "inventory" => InventoryCounts(),
                _ => null
            };
            return new ActivateSummaryResponse { summaryType = summaryType, counts = counts, errorCode = counts == null ? 1 : 0, errorMessage = counts == null ? "The summary is of content or inventory." : null };
        }

        // Per node of the index server (the cloud whose node is that client, all when 0), or per role:
        // its cores and their documents.
        public Dictionary<string, Dictionary<string, long>> GetIndexServerNodeStats(bool getStatsByRole, int indexServerClientId)
        {
            // Client id 0 keeps every cloud; otherwise only clouds with a node on that client are
            // kept.
            var clouds = CommServe.Clouds.Where(c => indexServerClientId == 0 || c.nodes.Any(n => n.clientId == indexServerClientId)).ToList();
            // Sums the document counts of the named cores on the cloud; a core that can't be found
            // adds 0.
            long Docs(CloudInfo c, IEnumerable<string> cores) => cores.Sum(core => (long)(IndexServer.Instance.GetCore(c.cloudId, core)?.NumDocs ?? 0));
            // By role, each role of each cloud gives its own cores. By node, each node gets the
            // whole cloud's cores: a cloud with 2 nodes and 3 cores of 100 documents in all gives
            // each node 3 cores and 100 documents.
            var rows = getStatsByRole ? clouds.SelectMany(c => c.roles.Select(r => (key: r.roleName, cores: CommServe.Roles.Find(r.roleId).cores.Count, docs: Docs(c, CommServe.Roles.Find(r.roleId).cores))))
                : clouds.SelectMany(c => c.nodes.Select(n => (key: n.clientName, cores: c.cores.Count, docs: Docs(c, c.cores))));
            // Rows with the same key are added up, so a role found in two clouds with 2 and 1
            // cores reports 3 cores.
            return rows.GroupBy(r => r.key).ToDictionary(g => g.Key, g => new Dictionary<string, long> { ["cores"] = g.Sum(r => r.cores), ["documents"] = g.Sum(r => r.docs) });
        }

        // The clouds whose nodes hold the package (server type) and, when given, serve the app type's data sources.
        public List<CloudInfo> GetAllAnalyticsEngineWithSimPackageInstalledType(int simPackageId, int appType)
        {
            // A cloud qualifies when any node's client has the package id among its server types;
            // app type 0 skips the data source check.
            return CommServe.Clouds.Where(c => c.nodes.Any(n => CommServe.Clients.Find(n.clientId)?.serverTypes.Contains(simPackageId) == true)
                && (appType == 0 || SeaMessagesHandler.DataSources(0, 0, appType, c.cloudId).Any())).ToList();
        }

        // The access node that monitors the filer's files for the client: the first that crawls file systems (type 5).
        public Dictionary<string, object> GetProxyRole(int clientId, string filerName, bool pseudoClient)
        {
            // The choice depends on neither the client nor the filer: the first client whose
            // crawler types hold 5 is returned for every request, and none gives id 0 and a null
            // name.
            var proxy = CommServe.Clients.FirstOrDefault(c => c.crawlerTypes.Contains(5));
            return new Dictionary<string, object> { ["clientId"] = clientId, ["filerName"] = filerName, ["pseudoClient"] = pseudoClient, ["proxyClientId"] = proxy?.id ?? 0, ["proxyClientName"] = proxy?.name };
        }

        #endregion
    }
}
