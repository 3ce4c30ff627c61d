/*
 * Answers web queries about the CommServ singleton's clouds, clients, containers and data cube
 * handlers, and returns each result as camel-cased JSON text. The analytics server lookups filter
 * the cloud list by role, node, permission and server type. A template search finds a handler and
 * runs a q/start/rows query on it. The review set methods take such results, or SOAP converted to
 * JSON, pull document ids out of the text and add them to a review set, which is created by name
 * when it is missing. The legal hold job marks items as held through the central index metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AppMsg;
using com.pelvevel.biz.search;
using DM2ContentIndexingDataContract;
using GALLANIX.WebServer.Handlers.DM2;
using GALLANIX.WebServer.Services;
using Newtonsoft.Json;
using Stubs;
using CVSearchReq = DM2ContentIndexingMsg.CVSearchReq;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace GALLANIX.WebServer.Handlers
{
    // Answers are JSON text.
    public class WebSearch
    {
        /// <summary>
        /// IncludeFields makes public fields serialize as well as properties, and the naming policy
        /// writes member names in camel case.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        private static CommServ CommServe => CommServ.Instance;

        private static string Json(object value) => JsonSerializer.Serialize(value, Options);

        #region Analytics servers

        public string[] GetAnalyticsServers() => CommServe.Clouds.Select(Json).ToArray();

        public string GetAnalyticsServerById(int cloudId) => Json(CommServe.Clouds.Find(cloudId));

        // The clouds with the role, only the one of cloudId when it is given.
        public string GetAnalyticsServerByRoleAndId(string rolename, int cloudId)
        {
            // A cloudId of 0 means any cloud. A cloud matches when at least one of its roles has
            // exactly this name, compared case-sensitively.
            return Json(CommServe.Clouds.Where(c => c.roles.Any(r => r.roleName == rolename) && (cloudId == 0 || c.cloudId == cloudId)).ToList());
        }

        public string GetAnalyticsServerByIndexServerClientId(int indexserverClientId) => Json(CommServe.Clouds.Where(c => c.nodes.Any(n => n.clientId == indexserverClientId)).ToList());

        // The clouds on which the user holds the permission, of the cloud and type asked (0 any),
        // with all (roleOp AND) or any (OR) of the roles.
        public string AnalyticsServersWithPermission(int permissionId, int cloudId, int cloudType, string roleIds, string roleOp)
        {
            // roleIds is a comma list such as "3,7". Empty entries are dropped, and an entry that
            // is not a number makes int.Parse throw. An empty list applies no role filter.
            var roles = (roleIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            int userId = WebSessionInfo.CurrentUser.id;
            // Any roleOp other than exactly "AND" acts as OR. For roles 3,7, AND needs both on the
            // cloud, while OR needs either one.
            return Json(CommServe.Clouds.Where(c => CommServe.HasPermission(userId, "cloud", c.cloudId, permissionId) && (cloudId == 0 || c.cloudId == cloudId) && (cloudType == 0 || c.serverType == cloudType)
                && (roles.Count == 0 || (roleOp == "AND" ? roles.All(r => c.roles.Any(x => x.roleId == r)) : roles.Any(r => c.roles.Any(x => x.roleId == r))))).ToList());
        }

        #endregion

        // The JSON of the message in the SOAP envelope's body.
        public string convertSOAPXml(string payload)
        {
            // Takes the first child of the first element whose local name is Body, whatever its
            // namespace. First throws if there is no Body or it has no child.
            var message = XDocument.Parse(payload).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
            foreach (var element in message.DescendantsAndSelf())
            {
                // Namespace declarations and prefixes are removed so that the JSON keys come out
                // as plain local names.
                element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                element.Name = element.Name.LocalName;
            }
            return JsonConvert.SerializeXNode(message);
        }

        public string getClientNameSuggestions(int site, string name, int offset, int pageSize, int exactMatch)
        {
            // When exactMatch is 1, whole names are compared ignoring case. Otherwise names that
            // start with the fragment match, and a null fragment matches every name.
            var names = CommServe.Clients.Select(c => c.name).Where(n => exactMatch == 1 ? string.Equals(n, name, StringComparison.OrdinalIgnoreCase) : n.StartsWith(name ?? "", StringComparison.OrdinalIgnoreCase));
            // Names are sorted before paging. A pageSize of 0 or less returns every name after
            // offset.
            return Json(names.OrderBy(n => n).Skip(offset).Take(pageSize > 0 ? pageSize : int.MaxValue).ToList());
        }

        // A job that puts the items (and the container's) on legal hold in the index.
        public string submitLegalHoldJob(ContainerItemOpearationReq requestObj)
        {
            // The ids are the request's items plus every item of the container, with duplicates
            // removed. The query is lazy, so it is evaluated when the job body runs.
            var ids = (requestObj?.items ?? new List<ContainerItem>()).Select(i => i.itemId).Concat(CommServe.Containers.Find(requestObj?.containerId ?? 0)?.items.Select(i => i.itemId) ?? new string[0]).Distinct();
            var job = CommServe.RunJob("Legal Hold", "container/" + requestObj?.containerId, j =>
            {
                var held = new SearchImpl().UpdateMetadata(new CVCentralIndexItemReq { items = ids.Select(i => new CVCentralIndexItem { contentId = i, metadata = new Dictionary<string, string> { ["legalHold"] = "true" } }).ToList() });
                // A nonzero error code from the metadata update is turned into an exception inside
                // the job body.
                if (held.errorCode != 0) throw new InvalidOperationException(held.errorMessage);
            });
            // errorCode is 0 only when the job's status reads "Completed" at this point. Any other
            // status gives 1.
            return Json(new JobManagerMsg.JobStartResp { jobId = job.id, errorCode = job.status == "Completed" ? 0 : 1, errorMessage = job.failureReason });
        }

        #region Templates and review sets

        // The search of the data cube handler named templatename (on the data source that searchengine
        // names, when given) with the raw query or the keyword.
        public string TemplateSearch(string templatename, string keyword, int offset, uint pagesize, string rawquery, string searchengine, Dictionary<string, string> searchParams) => Find(templatename, keyword, offset, pagesize, rawquery, searchengine).Response;

        private static SeaMessagesHandler.DcubeSearchResp Find(string templatename, string keyword, int offset, uint pagesize, string rawquery, string searchengine)
        {
            // Picks the first handler with exactly this name. When searchengine is given, that
            // handler's data source must also have that name. With no match, handler stays null
            // and is passed on as it is.
            var handler = CommServe.Handlers.FirstOrDefault(h => h.handlerName == templatename && (string.IsNullOrEmpty(searchengine) || CommServe.DataSources.Find(h.datasourceId)?.datasourceName == searchengine));
            // rawquery takes precedence over keyword, and with neither the query matches every
            // document (*:*). A pagesize of 0 becomes 10 rows.
            var query = new[] { KeyValuePair.Create("q", string.IsNullOrEmpty(rawquery) ? (string.IsNullOrEmpty(keyword) ? "*:*" : keyword) : rawquery), KeyValuePair.Create("start", offset.ToString()), KeyValuePair.Create("rows", (pagesize > 0 ? pagesize : 10).ToString()) };
            return SeaMessagesHandler.Search(handler, null, query);
        }

        public string addItemsToReviewSet(string templatename, string keyword, string containerName, string rawquery, string searchengine, Dictionary<string, string> searchParams)
        {
            // A page size of int.MaxValue asks for every match in one answer.
            var found = Find(templatename, keyword, 0, int.MaxValue, rawquery, searchengine);
            // A failed search returns its own response and leaves the review set untouched.
            return found.ErrorInfo != null ? found.Response : AddToReviewSet(containerName, found.Response);
        }

        // The results in the body (the JSON of a search, or SOAP XML) added to the review set.
        public string addSearchResultsToReviewSet(string containerName, bool isSoapXML, string payload, string rawquery, string searchengine, Dictionary<string, string> searchParams)
        {
            return AddToReviewSet(containerName, isSoapXML ? this.convertSOAPXml(payload) : payload);
        }

        public string GetContainerItems(GetContainerItemReq req) => Json(CommServe.Containers.Find(req?.containerId ?? 0)?.items ?? new List<ContainerItem>());

        // The ids of the documents in the results added to the review set, made when missing.
        private static string AddToReviewSet(string containerName, string results)
        {
            // Ids are matched by pattern anywhere in the raw text as the string value of an "id"
            // or "contentId" key. For example, {"id":"d1"} yields d1.
            var ids = Regex.Matches(results ?? "", "\"(?:id|contentId)\"\\s*:\\s*\"([^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
            var handler = new DM2MessagesHandler();
            // An existing review set is matched by exact name. Otherwise a create operation runs,
            // and the first container it returns is used.
            var set = CommServe.Containers.FirstOrDefault(c => c.containerType == DM2EntityType.ET_EDISCOVERY_REVIEW_SET && c.containerName == containerName)
                ?? handler.PerformContainerOperation(new ContainerOperationReq { operation = "create", container = new Container { containerName = containerName, containerType = DM2EntityType.ET_EDISCOVERY_REVIEW_SET } }).containers?.FirstOrDefault();
            var resp = set == null ? null : handler.PerformContainerItemOperation(new ContainerItemOpearationReq { containerId = set.containerId, operation = "add", items = ids.Select(i => new ContainerItem { itemId = i }).ToList() });
            // With no set, the answer carries code 1 and the fixed message. Otherwise it carries
            // the add operation's own code and message.
            return Json(new { containerId = set?.containerId ?? 0, added = ids, errorCode = resp?.errorCode ?? 1, errorMessage = set == null ? "The review set needs a name." : resp.errorMessage });
        }

        #endregion
    }
}

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class DM2MessagesHandler
    {
        public JsonNode processSearchRequest(CVSearchReq searchReq) => JsonNode.Parse(new SearchImpl().SearchEx(searchReq, SearchType.SYNC_SEARCH).searchResult);
    }
}
