/*
 * Answers search, browsing, indexing and maintenance requests over the central index. Most methods
 * build a query with CentralIndex.Query, Filters or Term, pass it with filter strings to
 * CentralIndex.Items or Docs, and then shape the result in memory: counting, paging, folder
 * matching, comparing time ranges or walking parent links. Changes go back through
 * SearchImpl.Change, UpdateItems, UpdateMetadata or CentralIndex.Remove, and removals answer the
 * ids removed. Tasks, jobs, clients, clouds, entities and the profile are CommServe records;
 * DoCITask and StartSpaceReclamation run their work through CommServe.RunJob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AppMsg;
using com.pelvevel.biz.search;
using DM2ContentIndexingDataContract;
using GALLANIX.WebServer.Services;
using Stubs;
using CVSearchReq = DM2ContentIndexingMsg.CVSearchReq;
using GetContainerItemReq = DM2ContentIndexingDataContract.GetContainerItemReq;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class DM2MessagesHandler
    {
        #region Search

        public Dictionary<string, double> GetStatistics(CVSearchReq searchReq)
        {
            // Stats and counts below come from one query that applies the search and its filters.
            var docs = CentralIndex.Docs(CentralIndex.Query(searchReq), CentralIndex.Filters(searchReq));
            // Each facet field's stats from CentralIndex.Stats are flattened into field.stat keys,
            // so field size with stat sum becomes size.sum; numFound adds the document count. A
            // facet field listed twice throws, as ToDictionary rejects duplicate keys.
            return (searchReq?.facetFields ?? new List<string>()).ToDictionary(f => f, f => CentralIndex.Stats(docs, f)).SelectMany(s => s.Value.Select(v => KeyValuePair.Create($"{s.Key}.{v.Key}", v.Value)))
                .Append(KeyValuePair.Create("numFound", (double)docs.Count)).ToDictionary(p => p.Key, p => p.Value);
        }

        // The documents counted by each value of the asked fields.
        public Dictionary<string, Dictionary<string, int>> GetFLAAggregates(CVSearchReq req, WebSessionInfo session)
        {
            var docs = CentralIndex.Docs(CentralIndex.Query(req), CentralIndex.Filters(req));
            // Documents lacking the field are left out, and values are grouped by their string
            // form.
            return (req?.facetFields ?? new List<string>()).ToDictionary(f => f, f => docs.Where(d => d[f] != null).GroupBy(d => d[f].ToString()).ToDictionary(g => g.Key, g => g.Count()));
        }

        /// <summary>
        /// Suggests from _text_, which the method below treats as every value of the document.
        /// </summary>
        public List<string> GetSearchSuggestions(string prefix, string userGuid, int siteMode, string cloudID, int? apID) => this.GetSearchSuggestionsForField("_text_", prefix, userGuid, siteMode, cloudID, apID);

        // The words of the field that start with the prefix, in the documents that the user owns or
        // that have no owner.
        public List<string> GetSearchSuggestionsForField(string fieldName, string prefix, string userGuid, int siteMode, string cloudID, int? apID)
        {
            // The user is matched by the string form of the GUID; no match gives a null name.
            string user = CommServe.Users.FirstOrDefault(u => u.guid.ToString() == userGuid)?.name;
            // Non-word characters are stripped from the prefix before the wildcard query, so
            // "re-port" queries field:report*; the last filter keeps documents with no owner or
            // owned by the user.
            var docs = CentralIndex.Docs($"{fieldName}:{Regex.Replace(prefix ?? "", @"\W", "")}*", "deleted:false", $"(*:* -owner:*) OR {CentralIndex.Term("owner", user)}");
            // For _text_ every property value of each document is split into words, for another
            // field only that field's value; words are lower-cased.
            var words = docs.SelectMany(d => fieldName == "_text_" ? d.Select(p => p.Value?.ToString()) : new[] { d[fieldName]?.ToString() }).SelectMany(v => Regex.Matches(v ?? "", @"\w+").Select(m => m.Value.ToLower()));
            // Words are tested against the prefix lower-cased but not stripped; at most 10
            // distinct words come back in alphabetical order.
            return words.Where(w => w.StartsWith(prefix?.ToLower() ?? "")).Distinct().OrderBy(w => w).Take(10).ToList();
        }

        public string doGetRSSFeed(string keyword, int startIndex, int pageSize, string userName, string previewUrlPrefix)
        {
            // A blank keyword matches all documents; paging happens in memory after the query, and
            // a pageSize of 0 or less means 10.
            var items = CentralIndex.Items(string.IsNullOrWhiteSpace(keyword) ? "*:*" : keyword, "deleted:false", $"(*:* -owner:*) OR {CentralIndex.Term("owner", userName)}").Skip(startIndex).Take(pageSize > 0 ? pageSize : 10);
            // Every piece of inserted text goes through SecurityElement.Escape, so names, paths
            // and the keyword can't break the XML.
            return $"<rss version=\"2.0\"><channel><title>{SecurityElement.Escape(keyword)}</title>"
                + string.Concat(items.Select(i => $"<item><title>{SecurityElement.Escape(i.name)}</title><link>{SecurityElement.Escape(previewUrlPrefix + i.contentId)}</link><description>{SecurityElement.Escape(i.path)}</description></item>")) + "</channel></rss>";
        }

        // The document's content with the keyword's words in bold.
        public string GetDocPreview(string user, int mode, string docid, string keyword, int cloudId)
        {
            // Only the first item with the id is used.
            string content = CentralIndex.Items(CentralIndex.Term("id", docid)).FirstOrDefault()?.content;
            // Keyword words are regex-escaped so they match literally.
            var words = Regex.Matches(keyword ?? "", @"\w+").Select(m => Regex.Escape(m.Value)).ToList();
            // A missing document, or a keyword with no words, returns the content as stored,
            // unescaped. Otherwise the content is escaped first so only the added <b> tags are
            // markup, and whole words are matched without case: keyword "tax" turns "Tax due" into
            // "<b>Tax</b> due".
            return content == null || words.Count == 0 ? content : Regex.Replace(SecurityElement.Escape(content), @"\b(" + string.Join("|", words) + @")\b", "<b>$1</b>", RegexOptions.IgnoreCase);
        }

        // The items of the client right under the path that the keyword and item type find.
        public List<CVCentralIndexItem> doCIBrowse(string keyword, string user, int startIndex, int pageSize, string itemType, string clientName, string path)
        {
            // Keeps only direct children: an item counts when Parent of its path equals the asked
            // path without trailing slash, so /a/ keeps /a/b but not /a/b/c. A null path means /,
            // trimmed to the empty string, which matches top-level paths like /x.
            var items = CentralIndex.Items(string.IsNullOrWhiteSpace(keyword) ? "*:*" : keyword, "deleted:false", CentralIndex.Term("clientName", clientName))
                .Where(i => Parent(i.path) == (path ?? "/").TrimEnd('/') && (string.IsNullOrEmpty(itemType) || i.metadata?.GetValueOrDefault("itemType") == itemType));
            // Sorted by path before paging; a pageSize of 0 or less returns everything from
            // startIndex.
            return items.OrderBy(i => i.path).Skip(startIndex).Take(pageSize > 0 ? pageSize : int.MaxValue).ToList();
        }

        // The documents that the search finds in one time range (by mtime) and not in the other.
        public Dictionary<string, List<string>> PITCompareSearchResults(DM2ContentIndexingMsg.PITCompareSearchReq compareSearchReq, int writer)
        {
            // Both ranges are tested against this one search result.
            var items = CentralIndex.Items(CentralIndex.Query(compareSearchReq?.searchReq), CentralIndex.Filters(compareSearchReq?.searchReq));
            return Compare(items, compareSearchReq?.timeRange1, compareSearchReq?.timeRange2);
        }

        internal static Dictionary<string, List<string>> Compare(List<CVCentralIndexItem> items, databrowseMsg.TimeRange first, databrowseMsg.TimeRange second)
        {
            // A range includes both ends and a null range matches nothing, so then every item of
            // the other range is reported as only in it. Items are keyed by path, or by contentId
            // when the path is null.
            List<string> In(databrowseMsg.TimeRange r) => items.Where(i => r != null && i.mtime >= r.fromTime && i.mtime <= r.toTime).Select(i => i.path ?? i.contentId).ToList();
            // Example: A in both ranges and B only in the first gives onlyInFirst [B] and
            // onlyInSecond [].
            return new Dictionary<string, List<string>> { ["onlyInFirst"] = In(first).Except(In(second)).ToList(), ["onlyInSecond"] = In(second).Except(In(first)).ToList() };
        }

        /// <summary>
        /// Text before the last slash, ignoring a trailing one: /a/b and /a/b/ both give /a, while
        /// /x and a path with no slash give the empty string.
        /// </summary>
        private static string Parent(string path) => (path ?? "").Contains('/') ? path.Substring(0, path.TrimEnd('/').LastIndexOf('/')) : "";

        #endregion

        #region Central index items

        public GenericResp InsertNewItems(CVCentralIndexItemReq indexItems) => new SearchImpl().UpdateItems(indexItems);

        /// <summary>
        /// Appends the given extents to those already stored; duplicates are kept.
        /// </summary>
        public GenericResp InsertExtents(CVCentralIndexItemReq indexItems) => SearchImpl.Change(indexItems, (item, given) => item.extents = (item.extents ?? new List<string>()).Concat(given.extents ?? new List<string>()).ToList());

        /// <summary>
        /// Stores the given content and marks the item INDEXED.
        /// </summary>
        public GenericResp IndexContentForEdge(CVCentralIndexItemReq indexItems) => SearchImpl.Change(indexItems, (item, given) => (item.content, item.state) = (given.content, CIState.INDEXED));

        /// <summary>
        /// Drops the stored content; ProcessCollect would then mark such an item FAILED.
        /// </summary>
        public GenericResp ProcessCIPreviewRetention(CVCentralIndexItemReq req) => SearchImpl.Change(req, (item, given) => item.content = null);

        // The items under (PARENT_GUID to CONTENTID) or over (CONTENTID to PARENT_GUID) the first
        // item of the request, walked level by level.
        public List<CVCentralIndexItem> GetAllNodes(CVCentralIndexItemReq itemReq, string fromField, string toField, bool includeCurrentItem, bool returnTopToBottom, bool includeDeletedItems)
        {
            // Only PARENT_GUID maps to parentGuid; any other name means contentId.
            string Field(string name) => name == "PARENT_GUID" ? "parentGuid" : "contentId";
            // Only the first item of the request is the starting point.
            var current = CentralIndex.Items(CentralIndex.Term("id", itemReq?.items?.FirstOrDefault()?.contentId));
            var found = includeCurrentItem ? current.ToList() : new List<CVCentralIndexItem>();
            while (current.Count > 0)
            {
                // Reads the toField value of each current item by reflection on its public field;
                // an item with null there ends its branch.
                var values = current.Select(i => typeof(CVCentralIndexItem).GetField(Field(toField)).GetValue(i) as string).Where(v => v != null).ToList();
                // The next level is the items whose fromField equals one of those values,
                // contentId being queried as id; items already found are dropped, which also stops
                // the loop on a cycle among found items. With from PARENT_GUID and to CONTENTID
                // this fetches the children of the current level.
                current = values.Count == 0 ? new List<CVCentralIndexItem>() : CentralIndex.Items(string.Join(" OR ", values.Select(v => CentralIndex.Term(Field(fromField) == "contentId" ? "id" : Field(fromField), v))))
                    .Where(i => found.All(f => f.contentId != i.contentId)).ToList();
                found.AddRange(current);
            }
            // Deleted items are walked through and only dropped from the result here.
            found = found.Where(i => includeDeletedItems || !i.deleted).ToList();
            // found is in walk order, nearest level first; it is reversed when walking upward
            // (from CONTENTID) and top to bottom is asked, or walking downward and bottom to top
            // is asked.
            if ((fromField == "CONTENTID") == returnTopToBottom)
            {
                found.Reverse();
            }
            return found;
        }

        /// <summary>
        /// Collects an empty list, so only the state counts are computed.
        /// </summary>
        public GenericResp PollCollectStatus(CVCentralIndexItemReq request) => this.ProcessCollect(new CVCentralIndexItemReq { items = new List<CVCentralIndexItem>() });

        // The states of the items, counted; the items given are first collected (indexed).
        public GenericResp ProcessCollect(CVCentralIndexItemReq request)
        {
            // Items whose stored content is null are marked FAILED, the rest INDEXED.
            var resp = SearchImpl.Change(request, (item, given) => item.state = item.content == null ? CIState.FAILED : CIState.INDEXED);
            // warningMessage counts states over the whole index, e.g. "INDEXED: 4, FAILED: 1".
            resp.warningMessage = string.Join(", ", CentralIndex.Items("*:*").GroupBy(i => i.state).Select(g => $"{g.Key}: {g.Count()}"));
            return resp;
        }

        // The container's items put in the index in batches; answers the last item copied.
        public string CopyItemsFromDBToRSolr(string containerGuid, string lastResultSetId, int dbBatchSize, int solrBatchSize)
        {
            // An unknown container gives an empty batch and a null answer.
            var items = CommServe.Containers.FirstOrDefault(c => c.containerGuid == containerGuid)?.items ?? new List<ContainerItem>();
            // Resumes after lastResultSetId: items up to and including it are skipped, a null id
            // starts at the beginning, and an id not in the container skips everything. A
            // dbBatchSize of 0 or less takes the rest.
            var batch = items.SkipWhile(i => lastResultSetId != null && i.itemId != lastResultSetId).Skip(lastResultSetId == null ? 0 : 1).Take(dbBatchSize > 0 ? dbBatchSize : int.MaxValue).ToList();
            // Each chunk of solrBatchSize items is one UpdateMetadata call carrying only the
            // item's tags, joined by spaces.
            foreach (var chunk in batch.Chunk(solrBatchSize > 0 ? solrBatchSize : int.MaxValue))
            {
                new SearchImpl().UpdateMetadata(new CVCentralIndexItemReq { items = chunk.Select(i => new CVCentralIndexItem { contentId = i.itemId, metadata = new Dictionary<string, string> { ["tags"] = string.Join(" ", i.tags) } }).ToList() });
            }
            // The caller passes this back as lastResultSetId for the next batch; null means
            // nothing was copied.
            return batch.LastOrDefault()?.itemId;
        }

        /// <summary>
        /// Removes every item flagged deleted, whatever the request holds.
        /// </summary>
        public CVIndexOperationResp PruneDeletedItems(CVCentralIndexItemReq request) => Removed(CentralIndex.Remove("deleted:true"));

        #endregion

        #region Deleting and erasing

        /// <summary>
        /// Removes by the listed ids.
        /// </summary>
        public CVIndexOperationResp DeleteDocuments(CVIndexOperationReq req, bool isUnsecured) => Removed(RemoveIds(req?.contentIds));

        public CVIndexOperationResp DeleteCIDocuments(CVSearchReq req) => Removed(CentralIndex.Remove(CentralIndex.Query(req), CentralIndex.Filters(req)));

        public CVIndexOperationResp EraseCIDocuments(CVSearchReq inputMessage) => this.DeleteCIDocuments(inputMessage);

        public CVIndexOperationResp EraseByQuery(CVSearchReq eraseReq) => this.DeleteCIDocuments(eraseReq);

        /// <summary>
        /// Runs each search's removal in turn and joins the removed ids.
        /// </summary>
        public CVIndexOperationResp EraseDocs(CVSearchGroup eraseReq) => Removed((eraseReq?.searches ?? new List<CVSearchReq>()).SelectMany(s => this.DeleteCIDocuments(s).removed).ToList());

        public CVIndexOperationResp EraseItems(CVCentralIndexItemReq deleteReq) => Removed(RemoveIds(deleteReq?.items?.Select(i => i.contentId)));

        private static List<string> RemoveIds(IEnumerable<string> ids)
        {
            // Null ids are dropped; an empty list returns without touching the index.
            var list = (ids ?? new string[0]).Where(i => i != null).ToList();
            return list.Count == 0 ? list : CentralIndex.Remove(string.Join(" OR ", list.Select(i => CentralIndex.Term("id", i))));
        }

        /// <summary>
        /// errList is always empty; removals report only the ids.
        /// </summary>
        private static CVIndexOperationResp Removed(List<string> ids) => new CVIndexOperationResp { removed = ids, errList = new List<Error>() };

        #endregion

        #region Content indexing tasks

        public CITaskMsgReq CreateCITask(CITaskMsgReq requestMsg)
        {
            // A null request or blank name gives errorCode 1 and stores nothing.
            if (string.IsNullOrWhiteSpace(requestMsg?.taskName))
            {
                return new CITaskMsgReq { errorCode = 1, errorMessage = "A task needs a name." };
            }
            (requestMsg.taskId, requestMsg.state, requestMsg.contentIds) = (0, "Created", requestMsg.contentIds ?? new List<string>());
            // The request object itself is stored, with state Created and a non-null id list.
            return CommServe.CITasks.Insert(requestMsg);
        }

        // Indexes the task's items as a job: those with content become INDEXED, the others FAILED.
        public CITaskMsgReq DoCITask(CITaskMsgReq request)
        {
            var task = CommServe.CITasks.Find(request?.taskId ?? 0);
            // Only a Created task runs, so each task runs at most once; an unknown task gets the
            // same errorCode 2.
            if (task?.state != "Created")
            {
                return new CITaskMsgReq { errorCode = 2, errorMessage = $"Task [{request?.taskId}] does not exist or has run." };
            }
            // Only the ids are passed; the collect callback decides FAILED or INDEXED from each
            // stored item's content.
            var items = new CVCentralIndexItemReq { items = task.contentIds.Select(id => new CVCentralIndexItem { contentId = id }).ToList() };
            // The job runs under citask/ plus the task id, and its status becomes the task's
            // state.
            var job = CommServe.RunJob("Content Indexing", "citask/" + task.taskId, j => this.ProcessCollect(items));
            (task.jobId, task.state) = (job.id, job.status);
            return task;
        }

        public CITaskMsgReq EndCITask(CITaskMsgReq request)
        {
            var task = CommServe.CITasks.Find(request?.taskId ?? 0);
            if (task != null)
            {
                // Ending doesn't touch the job; a task ended before running can't run afterwards,
                // as DoCITask needs Created.
                task.state = "Ended";
            }
            return task ?? new CITaskMsgReq { errorCode = 2, errorMessage = $"Task [{request?.taskId}] does not exist." };
        }

        #endregion

        #region Analytics engines and clients

        public List<CloudInfo> GetCIServerList(uint mode, int complianceMode) => CommServe.Clouds.ToList();

        public List<CloudInfo> GetAnalyticsApplication() => this.GetAnalyticsEngineByType("DataAnalytics");

        /// <summary>
        /// Clouds that hold a role with exactly this name.
        /// </summary>
        public List<CloudInfo> GetAnalyticsEngineByType(string type) => CommServe.Clouds.Where(c => c.roles.Any(r => r.roleName == type)).ToList();

        public List<CloudInfo> getContentAnalyzerCloud() => this.GetAnalyticsEngineByType("ContentAnalyzer");

        // The clients that are nodes of analytics engines.
        public List<CloudNode> GetAnalyticsClients(int siteMode, string clientId)
        {
            // Nodes of all DataAnalytics clouds, one per clientId, keeping the first found;
            // clientId filters by its string form.
            return this.GetAnalyticsApplication().SelectMany(c => c.nodes).Where(n => clientId == null || n.clientId.ToString() == clientId).GroupBy(n => n.clientId).Select(g => g.First()).ToList();
        }

        // The client groups that hold analytics clients, with those clients.
        public Dictionary<string, List<string>> GetAnalyticsGroups(int siteMode, int analyticsReqType, string clientGrpId)
        {
            var clients = this.GetAnalyticsClients(siteMode, null).Select(n => n.clientId).ToList();
            // Groups holding at least one analytics client, each mapped to the names of those
            // clients only; two groups with the same name make ToDictionary throw.
            return CommServe.ClientGroups.Where(g => (clientGrpId == null || g.id.ToString() == clientGrpId) && g.clients.Any(clients.Contains))
                .ToDictionary(g => g.name, g => g.clients.Where(clients.Contains).Select(id => CommServe.Clients.Find(id).name).ToList());
        }

        public Dictionary<string, List<string>> GetAnalyticsGroupsMultiCS(int analyticsReqType, WebSessionInfo session) => this.GetAnalyticsGroups(0, analyticsReqType, null);

        /// <summary>
        /// The first cloud with a node on the client; null when there is none.
        /// </summary>
        public CloudInfo GetSearchServer_MSG(GetSearchServerInfoReq request) => CommServe.Clouds.FirstOrDefault(c => c.nodes.Any(n => n.clientId == request?.clientId));

        public Dictionary<string, string> SetCommcellProfileReq_MSG(CommcellProfileReq request)
        {
            foreach (var property in request?.properties ?? new Dictionary<string, string>())
            {
                // Adds or overwrites each given property; the whole profile is returned.
                CommServe.Profile[property.Key] = property.Value;
            }
            return CommServe.Profile;
        }

        // The documents of the container's items.
        public List<CVCentralIndexItem> GetAnalyticsExportItems(GetContainerItemReq containerItemReq, WebSessionInfo session)
        {
            // An unknown container gives an empty list and no query.
            var ids = CommServe.Containers.Find(containerItemReq?.containerId ?? 0)?.items.Select(i => i.itemId).ToList() ?? new List<string>();
            return ids.Count == 0 ? new List<CVCentralIndexItem>() : CentralIndex.Items(string.Join(" OR ", ids.Select(i => CentralIndex.Term("id", i))));
        }

        // The client as an analytics node: of the cloud named after it, made when missing, with the role (added when missing) and memory.
        public CloudResp configureAnalyticsRole(int clientID, string indexPath, int roleType, int memory)
        {
            var client = CommServe.Clients.Find(clientID);
            // The cloud is found by the client's name.
            var cloud = CommServe.Clouds.FirstOrDefault(c => c.cloudName == client?.name);
            var clouds = new DM2CloudOperations();
            // A missing cloud is created with the client as its only node and the index path; an
            // existing cloud is used as it is.
            var resp = cloud == null ? clouds.CreateCloud(new CloudInfo { cloudName = client?.name, nodes = new List<CloudNode> { new CloudNode { clientId = clientID, indexDirectory = indexPath } } }, Me.id, 0)
                : new CloudResp { cloudId = cloud.cloudId, cloud = cloud };
            // The role is added only if the previous step succeeded and the cloud doesn't have it
            // yet.
            if (resp.errorCode == 0 && !resp.cloud.roles.Any(r => r.roleId == roleType))
            {
                resp = clouds.UpdateRole(new RoleOperation { cloudId = resp.cloudId, opType = CommonMsg.OperationType.OperationAdd, role = new CloudRole { roleId = roleType } }, Me.id, 0);
            }
            // The null-conditional assignment is skipped when the answer carries no cloud; memory
            // is stored as a string.
            resp.cloud?.properties["memory"] = memory.ToString();
            return resp;
        }

        #endregion

        #region Content analysis

        // The words of the text that each enabled entity (all, or those asked) finds by its pattern or keywords.
        public Dictionary<string, List<string>> InvokeDoAnalysis(CEConfigParam request)
        {
            // A null entityIds means every enabled entity.
            var entities = CommServe.Entities.Where(e => e.enabled && (request?.entityIds == null || request.entityIds.Contains(e.entityId)));
            // Hits are the pattern's regex matches plus each keyword found as a whole word without
            // case, duplicates removed; keywords [tax] with text "Tax due" yields [tax]. Entities
            // without hits are dropped.
            return entities.ToDictionary(e => e.entityName, e => (e.pattern != null ? Regex.Matches(request?.text ?? "", e.pattern).Select(m => m.Value) : new string[0])
                .Concat((e.keywords ?? new List<string>()).Where(k => Regex.IsMatch(request?.text ?? "", @"\b" + Regex.Escape(k) + @"\b", RegexOptions.IgnoreCase))).Distinct().ToList())
                .Where(p => p.Value.Count > 0).ToDictionary(p => p.Key, p => p.Value);
        }

        public Dictionary<string, string> ValidateRegularExpression(NameValueMaps request)
        {
            // Each value is compiled: a valid pattern answers "valid", an invalid one the parser's
            // message; null counts as the empty pattern.
            return (request?.nameValues ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p =>
            {
                try
                {
                    _ = new Regex(p.Value ?? "");
                    return "valid";
                }
                catch (ArgumentException e)
                {
                    return e.Message;
                }
            });
        }

        // The entity definitions named in the comma separated request, or all.
        public List<com.pelvevel.biz.sea.EntityDetails> GetEntityExtractorInfo(string request)
        {
            // An empty request lists all entities; names are trimmed and matched exactly.
            var names = (request ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return CommServe.Entities.Where(e => names.Length == 0 || names.Contains(e.entityName)).ToList();
        }

        // The entities found in the content of each item of the review set.
        public Dictionary<string, Dictionary<string, List<string>>> AnalyseReviewSetData(AnalyzeDataReq requestMsg)
        {
            var items = this.GetAnalyticsExportItems(new GetContainerItemReq { containerId = requestMsg?.containerId ?? 0 }, null);
            // Keyed by contentId, with the request's entityIds passed on to InvokeDoAnalysis.
            return items.ToDictionary(i => i.contentId, i => this.InvokeDoAnalysis(new CEConfigParam { text = i.content, entityIds = requestMsg.entityIds }));
        }

        #endregion

        #region Mailbox folders

        // The user's items right in the folder.
        public List<CVCentralIndexItem> GetDataForFolder(string user, int mode, string folder, int start, int rows)
        {
            // The folder, without trailing slash, is compared to each item's parent; items are
            // paged by path, rows of 0 or less meaning all.
            return CentralIndex.Items("*:*", "deleted:false", CentralIndex.Term("owner", user)).Where(i => Parent(i.path) == folder?.TrimEnd('/')).OrderBy(i => i.path).Skip(start).Take(rows > 0 ? rows : int.MaxValue).ToList();
        }

        // The folders right under the root in the mailbox of the user, or of the delegate named.
        public List<string> GetFolders(string user, int mode, string root, string delegateName)
        {
            // The prefix ends in one slash: root /Inbox/ gives /Inbox/, a null root gives /.
            string prefix = (root ?? "").TrimEnd('/') + "/";
            // The delegate's mailbox is read when one is named. From each item's parent folder
            // only the first level below root is kept: with root /Inbox, an item /Inbox/A/B/m
            // gives /Inbox/A.
            return CentralIndex.Items("*:*", "deleted:false", CentralIndex.Term("owner", string.IsNullOrEmpty(delegateName) ? user : delegateName)).Select(i => Parent(i.path) + "/")
                .Where(p => p.StartsWith(prefix) && p.Length > prefix.Length).Select(p => prefix + p.Substring(prefix.Length).Split('/')[0]).Distinct().OrderBy(p => p).ToList();
        }

        // The folders of the user's mailbox and of the mailboxes that name the user as a delegate.
        public Dictionary<string, List<string>> GetFoldersWithDelegates(string user, int mode, string root)
        {
            // Owners of items whose comma separated delegates metadata lists the user, plus the
            // user; names are matched exactly, untrimmed.
            var owners = CentralIndex.Items("*:*", "deleted:false").Where(i => i.metadata?.GetValueOrDefault("delegates")?.Split(',').Contains(user) == true).Select(i => i.owner).Append(user).Distinct();
            // Each owner's folders under root, from GetFolders.
            return owners.ToDictionary(o => o, o => this.GetFolders(user, mode, root, o));
        }

        #endregion

        #region Index maintenance and client contents

        public CVIndexOperationResp ProcessExchangeIdxRetentionRules(CVExchangeIndexItemReq indexItems) => Retain(indexItems);

        public CVIndexOperationResp ProcessIdxRetentionRules(IdxRetentionReq idxRetentionReq) => Retain(idxRetentionReq);

        public GenericResp ProcessExchangeIdxReparation(ExchangeIdxReparationReq reparationReq)
        {
            // Failed items are looked up by the numeric value of the FAILED state.
            var failed = CentralIndex.Items($"state:{(int)CIState.FAILED}", CentralIndex.Term("owner", reparationReq?.owner));
            // Collecting again marks those that now have content INDEXED.
            return this.ProcessCollect(new CVCentralIndexItemReq { items = failed });
        }

        public Dictionary<string, int> ProcessExchangeIdxStats(ExchangeIdxStatsReq idxStatsReq) => Stats(idxStatsReq);

        public Dictionary<string, int> PopulateIdxStats(PopulateIdxStatsReq idxDBStatsReq) => Stats(idxDBStatsReq);

        // Removes the mailbox's deleted items and compacts the index, as a job.
        public JobManagerMsg.JobStartResp StartSpaceReclamation(StartSpaceReclamationReq spaceReclamationReq)
        {
            // The job runs under mailbox/ plus the owner.
            var job = CommServe.RunJob("Space Reclamation", "mailbox/" + spaceReclamationReq?.owner, j =>
            {
                CentralIndex.Remove("deleted:true", CentralIndex.Term("owner", spaceReclamationReq?.owner));
                // Optimize runs on the whole core, not only this mailbox.
                CentralIndex.Core.Optimize();
            });
            return new JobManagerMsg.JobStartResp { jobId = job.id };
        }

        public List<CVCentralIndexItem> getClientContents(string clientId)
        {
            // A non-numeric id looks up 0; an unknown client gives an empty list.
            string name = CommServe.Clients.Find(int.TryParse(clientId, out var id) ? id : 0)?.name;
            return name == null ? new List<CVCentralIndexItem>() : CentralIndex.Items("*:*", "deleted:false", CentralIndex.Term("clientName", name));
        }

        public Dictionary<string, string> GetArchiveRule() => CommServe.ArchiveRule;

        // Removes the mailbox's items last changed more than the retention days ago.
        private static CVIndexOperationResp Retain(IdxMaintenanceReq req)
        {
            // The cutoff is now in UTC minus retentionDays, so 30 keeps items changed in the last
            // 30 days; a null request or 0 days removes everything changed before now, deleted or
            // not.
            var old = CentralIndex.Items("*:*", CentralIndex.Term("owner", req?.owner)).Where(i => i.mtime < DateTime.UtcNow.AddDays(-(req?.retentionDays ?? 0))).Select(i => i.contentId);
            return Removed(RemoveIds(old.ToList()));
        }

        private static Dictionary<string, int> Stats(IdxMaintenanceReq req)
        {
            // Deleted items count under DELETED whatever their state; the others by their state
            // name.
            return CentralIndex.Items("*:*", CentralIndex.Term("owner", req?.owner)).GroupBy(i => i.deleted ? "DELETED" : i.state.ToString()).ToDictionary(g => g.Key, g => g.Count());
        }

        #endregion
    }
}
