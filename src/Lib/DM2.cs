/*
 * Serves several service classes from the CommServ singleton's in-memory lists and from one
 * central index core. These cover login domains, command rights, tag sets, user resolution,
 * directory lookups and XML encoding. Search items are stored as JSON documents in that core and
 * queried with q, fq, start and rows parameters. Paging works by caching the next request in
 * WebServerCache under "search:" plus a result id: reading a page consumes that entry, and Page
 * stores a new one while more results remain. The analytics subclass reruns the whole query to add
 * numeric statistics for each facet field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Serialization;
using AppMsg;
using CvEntitiesMsg;
using DM2ContentIndexingDataContract;
using DM2ContentIndexingMsg;
using GALLANIX.WebServer.Handlers.DM2;
using GALLANIX.WebServer.Services;
using Stubs;

namespace com.pelvevel.biz.common
{
    public class _Login
    {
        // The domains that users sign in with: the CommCell's own and the directory's.
        public GetLogonListResp GetDomains(GetLogonListReq request)
        {
            // "CommCell" is always listed first, ahead of the directory domains in their stored
            // order.
            return new GetLogonListResp { domains = CommServ.Instance.Domains.Select(d => d.domainName).Prepend("CommCell").ToList() };
        }
    }
}

namespace com.pelvevel.biz.commands
{
    public class Commands
    {
        // The commands on the entity type that the user holds the capability of.
        public List<CommServ.Command> GetCommands(DM2CmdRequest req, string userName)
        {
            var user = CommServ.Instance.Users.FirstOrDefault(u => u.name == userName);
            // A null request matches only commands whose entityType is null. An unknown user gets
            // no commands, because MayRun needs a user.
            return CommServ.Instance.Commands.Where(c => c.entityType == req?.entityType && MayRun(user, c)).ToList();
        }

        public bool HasCommandRights(string userGuid)
        {
            // Users are matched by the default string form of their guid, so userGuid must be
            // written in that form.
            var user = CommServ.Instance.Users.FirstOrDefault(u => u.guid.ToString() == userGuid);
            return user != null && (user.capabilities.Contains("*") || user.capabilities.Contains("COMMAND_CENTER"));
        }

        internal static bool MayRun(CommServ.User user, CommServ.Command command)
        {
            // Any known user may run a command that has no capability. A user holding "*" may run
            // every command.
            return user != null && (string.IsNullOrEmpty(command.capability) || user.capabilities.Contains("*") || user.capabilities.Contains(command.capability));
        }
    }
}

namespace com.pelvevel.biz.tags
{
    public class TagsImpl
    {
        // The tag sets that the request picks, each with its tags.
        public GetAllContainerResp GetAllTags(GetContainersReq req)
        {
            var sets = new DM2MessagesHandler().GetContainers(req).containers ?? new List<Container>();
            return new GetAllContainerResp
            {
                listOftagSetList = sets.Select(s => new TagSetTags { tagSet = s, tags = CommServ.Instance.Containers.Where(t => t.containerType == DM2ContentIndexingDataContract.DM2EntityType.ET_EDISCOVERY_TAG && t.parentId == s.containerId).ToList() }).ToList()
            };
        }
    }
}

namespace com.pelvevel.biz.search
{
    // The central index: its items are documents of a core of the index server.
    internal static class CentralIndex
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

        internal static Core Core
        {
            get
            {
                // Each read of Core asks for core 0 named "centralindex" and makes sure the four
                // string fields are present. TryAdd keeps a field definition that already exists.
                var core = IndexServer.Instance.CreateCore(0, "centralindex");
                foreach (var name in new[] { "parentGuid", "owner", "clientName", "path" })
                {
                    core.Schema.TryAdd(name, new com.pelvevel.biz.sea.SchemaField { name = name, type = "string" });
                }
                return core;
            }
        }

        /// <summary>
        /// Wraps the value as a quoted phrase and escapes inner quotes, so a"b becomes path:"a\"b".
        /// A null value gives an empty phrase.
        /// </summary>
        internal static string Term(string field, string value) => $"{field}:\"{value?.Replace("\"", "\\\"")}\"";

        internal static void Put(IEnumerable<CVCentralIndexItem> items)
        {
            Core.Update(items.Select(i =>
            {
                // Each item is serialized in camel case, and then its metadata entries are copied
                // on as top-level fields, overwriting fields with the same name.
                var doc = JsonSerializer.SerializeToNode(i, Options).AsObject();
                // An item without a contentId gets a new GUID as its id, so putting it twice
                // stores two documents.
                doc["id"] = i.contentId ?? Guid.NewGuid().ToString();
                foreach (var pair in i.metadata ?? new Dictionary<string, string>())
                {
                    doc[pair.Key] = pair.Value;
                }
                return doc;
            }).ToList());
        }

        // The documents that q and the filters select, all of them from start.
        internal static List<JsonObject> Docs(string q, params string[] filters)
        {
            // Each filter becomes its own fq parameter, and rows set to int.MaxValue fetches every
            // match in one answer.
            var answer = Core.Select(filters.Select(f => KeyValuePair.Create("fq", f)).Append(KeyValuePair.Create("q", q)).Append(KeyValuePair.Create("rows", int.MaxValue.ToString())));
            return JsonNode.Parse(answer)["response"]["docs"].AsArray().Select(d => d.AsObject()).ToList();
        }

        internal static List<CVCentralIndexItem> Items(string q, params string[] filters) => Docs(q, filters).Select(d => d.Deserialize<CVCentralIndexItem>(Options)).ToList();

        internal static List<string> Remove(string q, params string[] filters)
        {
            // The ids are read before deleting, so the caller learns which documents were removed.
            var ids = Docs(q, filters).Select(d => d["id"].ToString()).ToList();
            Core.DeleteById(ids);
            return ids;
        }

        internal static string Query(CVSearchReq req) => string.IsNullOrWhiteSpace(req?.keyword) ? "*:*" : req.keyword;

        /// <summary>
        /// Every search is limited to documents whose deleted field is false, in addition to the
        /// request's own filters.
        /// </summary>
        internal static string[] Filters(CVSearchReq req) => (req?.filters ?? new List<string>()).Append("deleted:false").ToArray();

        // count, sum, min, max and mean of the field's numbers in the documents.
        internal static Dictionary<string, double> Stats(IEnumerable<JsonObject> docs, string field)
        {
            // Missing values, and values that do not parse as invariant-culture numbers, are
            // skipped. For 2, "x", 4 the result is count 2, sum 6, min 2, max 4, mean 3.
            var numbers = docs.Select(d => double.TryParse(d[field]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? (double?)n : null).Where(n => n != null).Select(n => n.Value).ToList();
            var stats = new Dictionary<string, double> { ["count"] = numbers.Count, ["sum"] = numbers.Sum() };
            // min, max and mean are present only when at least one number was found. With none,
            // only count 0 and sum 0 appear.
            if (numbers.Count > 0)
            {
                (stats["min"], stats["max"], stats["mean"]) = (numbers.Min(), numbers.Max(), numbers.Average());
            }
            return stats;
        }
    }

    public class SearchImpl
    {
        // Puts the items in the index, in their order, or removes those whose operation is "delete".
        public GenericResp SubmitTransaction(CVCentralIndexItemReq req)
        {
            foreach (var item in req?.items ?? new List<CVCentralIndexItem>())
            {
                // Items are applied one at a time in request order, so a put followed by a delete
                // of the same id leaves the item removed.
                if (item.operation == "delete") CentralIndex.Core.DeleteById(new[] { item.contentId });
                else CentralIndex.Put(new[] { item });
            }
            return new GenericResp();
        }

        /// <summary>
        /// Given metadata is merged over the existing metadata, and on a repeated key the given
        /// value wins because it comes last. {a:1,b:2} merged with {b:3} gives {a:1,b:3}.
        /// </summary>
        public GenericResp UpdateMetadata(CVCentralIndexItemReq req) => Change(req, (item, given) => item.metadata = (item.metadata ?? new Dictionary<string, string>()).Concat(given.metadata ?? new Dictionary<string, string>()).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value));

        public GenericResp UpdatePath(CVCentralIndexItemReq req) => Change(req, (item, given) => item.path = given.path);

        public GenericResp UpdateItems(CVCentralIndexItemReq req)
        {
            CentralIndex.Put(req?.items ?? new List<CVCentralIndexItem>());
            return new GenericResp();
        }

        // A change to items of the index that exist.
        internal static GenericResp Change(CVCentralIndexItemReq req, Action<CVCentralIndexItem, CVCentralIndexItem> change)
        {
            // Items are keyed by contentId, with a null id becoming the empty string. A repeated
            // id makes ToDictionary throw.
            var given = (req?.items ?? new List<CVCentralIndexItem>()).ToDictionary(i => i.contentId ?? string.Empty);
            // One query fetches every existing item by quoted id, so the ids x and y give id:("x"
            // OR "y").
            var items = given.Count == 0 ? new List<CVCentralIndexItem>() : CentralIndex.Items("id:(" + string.Join(" OR ", given.Keys.Select(k => $"\"{k}\"")) + ")");
            items.ForEach(i => change(i, given[i.contentId]));
            // Only items already in the index are rewritten. Ids that are not found are not
            // created; they are reported with errorCode 2.
            CentralIndex.Put(items);
            var missing = given.Keys.Except(items.Select(i => i.contentId)).ToList();
            return missing.Count == 0 ? new GenericResp() : new GenericResp { errorCode = 2, errorMessage = $"Items [{string.Join(", ", missing)}] are not in the index." };
        }

        // A page of the search; when more remain, the answer names a resultId whose next pages
        // getNextSearchResults reads until endReadSearchResults releases it.
        public virtual CVSimpleSearchResp SearchEx(CVSearchReq searchReq, SearchType searchType) => Page(searchReq ?? new CVSearchReq(), Guid.NewGuid().ToString("N"));

        public string GetNextSearchResults(string resultId)
        {
            // TryRemove consumes the stored request, so each cached page can be read only once.
            // Page then stores the following request only if more results remain.
            var next = WebServerCache.Entries.TryRemove("search:" + resultId, out var entry) ? entry.value as CVSearchReq : null;
            return next == null ? "{\"errorCode\":2,\"errorMessage\":\"The result is not being read.\"}" : Page(next, resultId).searchResult;
        }

        private static CVSimpleSearchResp Page(CVSearchReq req, string resultId)
        {
            // A rows value of 0 or less becomes 10 and is written back onto the request, so the
            // cached next request keeps the same page size.
            req.rows = req.rows > 0 ? req.rows : 10;
            var parameters = CentralIndex.Filters(req).Select(f => KeyValuePair.Create("fq", f)).Concat(new[]
            {
                KeyValuePair.Create("q", CentralIndex.Query(req)), KeyValuePair.Create("start", req.start.ToString()), KeyValuePair.Create("rows", req.rows.ToString()),
                KeyValuePair.Create("sort", req.sort ?? "")
            }).Concat((req.facetFields ?? new List<string>()).Select(f => KeyValuePair.Create("facet.field", f)));
            var answer = JsonNode.Parse(CentralIndex.Core.Select(parameters)).AsObject();
            // More results remain when numFound exceeds start plus rows. With 25 found, start 10
            // and rows 10, 25 > 20, so a next request with start 20 is cached.
            if (answer["response"]["numFound"].GetValue<int>() > req.start + req.rows)
            {
                answer["resultId"] = resultId;
                // The cached request keeps keyword, filters, sort and rows but not facetFields, so
                // later pages are fetched without facets.
                WebServerCache.Entries["search:" + resultId] = new CacheEntry { value = new CVSearchReq { keyword = req.keyword, filters = req.filters, sort = req.sort, rows = req.rows, start = req.start + req.rows } };
            }
            return new CVSimpleSearchResp { searchResult = answer.ToJsonString() };
        }

        /// <summary>
        /// Returns whether an entry was still cached. Once the last page has been read, there is
        /// none left.
        /// </summary>
        public bool EndReadSearchResults(string resultId) => WebServerCache.Entries.TryRemove("search:" + resultId, out _);
    }

    // The search with the statistics of the facet fields' numbers over all the documents found.
    public class SearchImplMathAnalytics : SearchImpl
    {
        public override CVSimpleSearchResp SearchEx(CVSearchReq searchReq, SearchType searchType)
        {
            var answer = JsonNode.Parse(base.SearchEx(searchReq, searchType).searchResult).AsObject();
            // Docs reruns the query without paging, so the statistics cover every match and not
            // just the returned page.
            var docs = CentralIndex.Docs(CentralIndex.Query(searchReq), CentralIndex.Filters(searchReq));
            // The keys are the facet field names, and a null facetFields list gives an empty stats
            // object.
            answer["stats"] = JsonSerializer.SerializeToNode((searchReq.facetFields ?? new List<string>()).ToDictionary(f => f, f => CentralIndex.Stats(docs, f)));
            return new CVSimpleSearchResp { searchResult = answer.ToJsonString() };
        }
    }
}

namespace CVWebService
{
    public class BrowseConverter
    {
        // The items of the client under the browse path that are in one time range and not the other.
        public Dictionary<string, List<string>> PITCompareBrowse(UserEntity loggedInUser, databrowseMsg.PITCompareBrowseRequest request, int writer)
        {
            // Keeps the client's items that are not deleted and whose path lies strictly below the
            // browse path. "/a/" is trimmed to "/a", which matches "/a/x" but not "/a" itself or
            // "/ab".
            var items = com.pelvevel.biz.search.CentralIndex.Items("*:*", "deleted:false", com.pelvevel.biz.search.CentralIndex.Term("clientName", request.browseReq.clientName))
                .Where(i => (i.path ?? "").StartsWith((request.browseReq.path ?? "").TrimEnd('/') + "/")).ToList();
            return DM2MessagesHandler.Compare(items, request.timeRange1, request.timeRange2);
        }
    }

    public static class BrowseConverterFactory
    {
        /// <summary>
        /// The argument is not read, and each call returns a new converter.
        /// </summary>
        public static BrowseConverter Create(object browseReq) => new BrowseConverter();
    }
}

namespace DM2WebLib
{
    public static class dmConf
    {
        // Service passwords are kept base64-encoded in the CommServe's domain settings.
        public static string GetDecryptedPassword(string password) => Encoding.UTF8.GetString(Convert.FromBase64String(password ?? string.Empty));
    }

    public static class utils
    {
        // The domain of a legacy Exchange DN ("/o=DOMAIN/..."), with its service account.
        public static UserInfo GetUserInfoFromDNName(string legacyDN)
        {
            // The first "o=" segment names the domain, so "/o=SALES/ou=X" gives "SALES". Without
            // one, name is null and no domain matches.
            string name = legacyDN?.Split('/').FirstOrDefault(p => p.StartsWith("o=", StringComparison.OrdinalIgnoreCase))?.Substring(2);
            var domain = CommServ.Instance.Domains.FirstOrDefault(d => d.domainName.Equals(name, StringComparison.OrdinalIgnoreCase));
            // An unknown domain gives null instead of an empty UserInfo.
            return domain == null ? null : new UserInfo { domain = new DomainInfo { domainName = domain.domainName, serviceUserName = domain.serviceUserName, servicePassword = domain.servicePassword, secureLDAP = domain.secureLDAP } };
        }
    }

    public static class XMLHelper
    {
        public static string Encode(object value)
        {
            using (var writer = new StringWriter())
            {
                // The serializer is built for the runtime type, so a derived object is written
                // with its own members. A null value throws on GetType.
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}

namespace DM2WebLib.Security
{
    public class dmSecurity
    {
        // The users of the request that the CommServe knows, by name or e-mail, resolved.
        public CvEventUsers validateUsers(CvEventUsers inputUsers)
        {
            // Each input resolves to the first known user with the same name or, when an email is
            // given, the same email. Unresolved inputs are dropped, and two inputs that resolve to
            // the same user produce it twice.
            var known = (inputUsers?.users ?? new List<CvEventUser>()).Select(i => CommServ.Instance.Users.FirstOrDefault(u => u.name == i.userName || (!string.IsNullOrEmpty(i.email) && u.email == i.email)));
            return new CvEventUsers { users = known.Where(u => u != null).Select(u => new CvEventUser { userId = u.id, userName = u.name, email = u.email, userGuid = u.guid.ToString() }).ToList() };
        }
    }

    public class Authenticator
    {
        public bool LiteMode;
        public string ADServerName;

        public bool AuthenticateAgainstAD(string userName, string password, string domainName, bool secureLDAP, int flags, string options)
        {
            return ActiveDirectory.Instance.Authenticate(domainName, userName, password);
        }

        public CvEventUser GetSmtpAddrFromLegacyDN(string legacyDN)
        {
            // The lookup asks the server named by ADServerName. When no SMTP address comes back,
            // null is returned instead of a user.
            string smtp = ActiveDirectory.Instance.SmtpOf(ADServerName, legacyDN);
            return smtp == null ? null : new CvEventUser { email = smtp };
        }
    }
}
