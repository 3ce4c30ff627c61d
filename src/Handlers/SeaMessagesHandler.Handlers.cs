/*
 * Manages search handlers, federated handlers that combine several handlers, dynamic federated
 * searches over the data sources of an entity, search and report views, and sharing, all kept in
 * the tables of CommServe. Handler lookups go through Handlers, which first narrows to non-deleted
 * data sources via DataSources, so handlers of deleted sources drop out. Federated and dynamic
 * searches both end in Merge. Merge runs Search once per member handler and combines numFound and
 * documents into one response shaped like the index server's. Writes go through Save, which lets a
 * callback set the owner before Put stores the row. Bad input comes back as a response carrying an
 * errorCode, not as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppMsg;
using com.pelvevel.biz.sea;
using GALLANIX.WebServer.Models;
using Stubs;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class SeaMessagesHandler
    {
        #region Search handlers

        /// <summary>
        /// Handlers of the matching data sources of any type, then paged: start items are skipped
        /// and offset items kept, with offset 0 or less meaning all the rest.
        /// </summary>
        public List<SEHandler> GetHandlers(int datasourceId, int handlerId, int start, int offset)
        {
            return Page(Handlers(datasourceId, handlerId, 0), start, offset);
        }

        /// <summary>
        /// Null when the data source is missing or deleted, or has no handler of that name.
        /// </summary>
        public SEHandler GetHandlerByHandlerName(string dsId, string handlerName)
        {
            return DataSourceHandler(dsId, handlerName);
        }

        /// <summary>
        /// Only the id, data source and name of each handler are returned. With permission 0 every
        /// handler of the matching sources is listed. Otherwise a handler is kept when the
        /// logged-in user owns it or CommServe grants that permission on it. type filters by data
        /// source type, with 0 meaning any type.
        /// </summary>
        public List<SEHandler> GetHandlersBasicInfo(int datasourceId, int handlerId, int start, int offset, int permission, int type)
        {
            int userId = LoggedInUser().id;
            // Filtering runs before Page, so start and offset count only the handlers that passed.
            var held = Handlers(datasourceId, handlerId, type).Where(h => permission == 0 || h.ownerId == userId || CommServe.HasPermission(userId, "handler", h.handlerId, permission));
            return Page(held.Select(h => new SEHandler { handlerId = h.handlerId, datasourceId = h.datasourceId, handlerName = h.handlerName }), start, offset);
        }

        /// <summary>
        /// The handler named "default", which CreateDataSource adds to every new data source.
        /// </summary>
        public SEHandler GetDefaultHandler(string datasourceId)
        {
            return DataSourceHandler(datasourceId, "default");
        }

        /// <summary>
        /// An unknown handler passes a null id on to GetDataSourceSchema.
        /// </summary>
        public ManageSchemaReq GetHandlerSchema(string handlerId, string internalCopyField)
        {
            return this.GetDataSourceSchema(HandlerById(handlerId)?.datasourceId.ToString(), internalCopyField);
        }

        // A new handler (no id) or a changed one, as JSON text.
        public SEHandler UpdateHandlers(string reqMsgStr)
        {
            // Read gives null for blank or unreadable JSON, which the name check below turns into
            // error 1.
            var handler = Read<SEHandler>(reqMsgStr);
            // Rejects a blank name, a missing or deleted data source, and a name already used by
            // another handler of the same source. Comparing handlerId lets a handler keep its own
            // name on update. Example: saving handler 7 with the name "default" on a source whose
            // default handler is 3 fails.
            if (string.IsNullOrWhiteSpace(handler?.handlerName) || DataSource(handler.datasourceId.ToString()) == null
                || CommServe.Handlers.Any(h => h.datasourceId == handler.datasourceId && h.handlerName == handler.handlerName && h.handlerId != handler.handlerId))
            {
                return Fail<SEHandler>(1, "A handler needs a name that is new on an existing data source.");
            }
            // A null defaultParams becomes empty so that Search can enumerate it.
            handler.defaultParams ??= new List<DCubeDataContract.NameValuePair>();
            // When Find returns a stored row, its owner is kept; otherwise the logged-in user
            // becomes the owner.
            return Save(CommServe.Handlers, handler, handler.handlerId, existing => handler.ownerId = existing?.ownerId ?? LoggedInUser().id);
        }

        public GenericResp DeleteHandlers(string handlerId)
        {
            // An id that does not parse becomes 0, and a Delete that removes no row gives error 2.
            int id = int.TryParse(handlerId, out var h) ? h : 0;
            return CommServe.Handlers.Delete(x => x.handlerId == id) == 0 ? Fail<GenericResp>(2, $"Handler [{handlerId}] does not exist.") : new GenericResp();
        }

        /// <summary>
        /// Handlers whose data source passes the DataSources filters, narrowed to one handler id
        /// unless handlerId is 0.
        /// </summary>
        private static IEnumerable<SEHandler> Handlers(int datasourceId, int handlerId, int type)
        {
            // ToList evaluates the source query once, so the Contains check below does not re-run
            // it for each handler.
            var sources = DataSources(datasourceId, 0, type, 0).Select(ds => ds.datasourceId).ToList();
            return CommServe.Handlers.Where(h => sources.Contains(h.datasourceId) && (handlerId == 0 || h.handlerId == handlerId));
        }

        #endregion

        #region Federated search

        /// <summary>
        /// Needs a name and at least one member handler id, and every member must resolve through
        /// HandlerById, which means it exists on a non-deleted data source.
        /// </summary>
        public SEFederated UpdateFederatedInfo(string reqMsgStr)
        {
            var federated = Read<SEFederated>(reqMsgStr);
            // missing is null when the JSON could not be read or has no handlerIds, and the check
            // below rejects that too. Example: handlerIds [4, 9] with no handler 9 gives a message
            // ending ": not 9".
            var missing = federated?.handlerIds?.Where(id => HandlerById(id.ToString()) == null).ToList();
            if (string.IsNullOrWhiteSpace(federated?.federatedName) || missing == null || missing.Count > 0 || federated.handlerIds.Count == 0)
            {
                return Fail<SEFederated>(1, $"A federated handler needs a name and existing handlers{(missing?.Count > 0 ? ": not " + string.Join(", ", missing) : "")}.");
            }
            // Ownership follows the same rule as for handlers: an existing owner is kept,
            // otherwise the logged-in user is used.
            return Save(CommServe.Federated, federated, federated.federatedId, existing => federated.ownerId = existing?.ownerId ?? LoggedInUser().id);
        }

        /// <summary>
        /// Federated handlers with at least one member among the handlers that Handlers selects;
        /// datasourceId 0 and handlerId 0 mean any.
        /// </summary>
        public List<SEFederated> GetFederatedHandlers(int datasourceId, int handlerId)
        {
            var members = Handlers(datasourceId, handlerId, 0).Select(h => h.handlerId).ToList();
            return CommServe.Federated.Where(f => f.handlerIds.Any(members.Contains)).ToList();
        }

        public List<SEFederated> GetFederatedBasicInfos(int datasourceId, int handlerId)
        {
            // Only the id and name are copied into the result.
            return this.GetFederatedHandlers(datasourceId, handlerId).Select(f => new SEFederated { federatedId = f.federatedId, federatedName = f.federatedName }).ToList();
        }

        public ManageSchemaReq GetFederatedSchema(string federatedId, string internalCopyField)
        {
            // When Find returns no row, federated is null and UnionSchema receives a null list,
            // which gives an empty field list.
            var federated = CommServe.Federated.Find(int.TryParse(federatedId, out var id) ? id : 0);
            return UnionSchema(federated?.handlerIds.Select(h => HandlerById(h.ToString())?.datasourceId.ToString()), internalCopyField);
        }

        public DcubeSearchResp PerformFederatedSearch(string handlerId, string handler)
        {
            // The POST form with no body; the current request's query parameters still apply
            // through RequestParameters.
            return this.PerformFederatedSearchByPost(handlerId, handler, null);
        }

        public DcubeSearchResp PerformFederatedSearchByPost(string handlerId, string handler, string requestBody)
        {
            // handlerId names the federated handler, not a member, and an unknown one gives 404
            // with error 2.
            var federated = CommServe.Federated.Find(int.TryParse(handlerId, out var id) ? id : 0);
            // A member that no longer resolves reaches Search as null, so Merge returns Search's
            // not-found error for the whole federated search.
            return federated == null ? SearchError(HttpStatusCode.NotFound, 2, $"Federated handler [{handlerId}] does not exist.")
                : Merge(federated.handlerIds.Select(h => HandlerById(h.ToString())), requestBody);
        }

        // The parameters that the index server's search takes, saved in a handler or sent with a search.
        public List<string> GetSearchParams() => new List<string> { "q", "fq", "df", "start", "rows", "sort", "fl", "facet.field" };

        /// <summary>
        /// A federated search accepts the same parameters as a single search, because each member
        /// runs through Search.
        /// </summary>
        public List<string> GetFederatedSearchParams() => this.GetSearchParams();

        // The query parameters by which a dynamic federated search picks and filters its data sources.
        public List<string> GetDynamicParams() => new List<string> { "datasourceType", "applyExtendedFileSecurity", "isVirtualServerData" };

        #endregion

        #region Dynamic federated search

        /// <summary>
        /// Runs the named handler of every data source that EntityDataSources picks. Sources
        /// without a handler of that name are skipped rather than failing the search.
        /// </summary>
        public DcubeSearchResp PerformDynamicFederatedSearch(string entityType, string entityId, string handler, int datasourceType, bool applyExtendedFileSecurity, bool isVirtualServerData, string requestBody, bool isExport)
        {
            // With applyExtendedFileSecurity, one fq pair from SecurityFilter is added to each
            // member's parameters.
            var extra = applyExtendedFileSecurity ? new[] { KeyValuePair.Create("fq", SecurityFilter()) } : null;
            return Merge(EntityDataSources(entityType, entityId, datasourceType).Select(ds => DataSourceHandler(ds.datasourceId.ToString(), handler)).Where(h => h != null), requestBody, extra);
        }

        public ManageSchemaReq GetDynamicFederatedSchema(string entityType, string entityId, string handler, bool internalCopyField, int datasourceType, bool applyExtendedFileSecurity, bool isVirtualServerData)
        {
            // bool.ToString gives "True", so ToLower is what makes GetDataSourceSchema's
            // comparison with "true" match.
            return UnionSchema(EntityDataSources(entityType, entityId, datasourceType).Select(ds => ds.datasourceId.ToString()), internalCopyField.ToString().ToLower());
        }

        // The data sources of an entity: type 1 a client (the data source's clientId property),
        // 2 a data source, 3 an index server cloud; "all" (or "*") every one.
        internal static IEnumerable<SEDataSource> EntityDataSources(string entityType, string entityId, int datasourceType)
        {
            // ids is null for the wildcard, which keeps every source. Otherwise a comma list such
            // as "3,5" keeps sources whose key equals "3" or "5" exactly; spaces are not trimmed.
            var ids = entityId == "all" || entityId == "*" ? null : entityId.Split(',');
            // Any entityType other than "1" or "2" compares cloudId. A source without a clientId
            // property gives null for type 1 and so never matches.
            return DataSources(0, 0, datasourceType, 0).Where(ds => ids == null || ids.Contains(entityType switch
            {
                "1" => ds.properties.GetValueOrDefault("clientId"),
                "2" => ds.datasourceId.ToString(),
                _ => ds.cloudId.ToString()
            }));
        }

        // Documents whose acl field names the user or one of the user's groups, and those with no acl.
        private static string SecurityFilter()
        {
            var user = LoggedInUser();
            // The user's groups come first, then the user's name and guid.
            var names = CommServe.GroupsOf(user.id).Select(g => g.name).Append(user.name).Append(user.guid.ToString());
            // Example: user u1 in group g1 gives (*:* -acl:*) OR acl:"g1" OR acl:"u1" OR
            // acl:"<guid>".
            return "(*:* -acl:*) OR " + string.Join(" OR ", names.Select(n => $"acl:\"{n}\""));
        }

        // The searches of several handlers together: each asked from 0 for start + rows documents,
        // numFound summed, the documents sorted by the request's sort and paged by its start and rows.
        private static DcubeSearchResp Merge(IEnumerable<SEHandler> handlers, string requestBody, IEnumerable<KeyValuePair<string, string>> extra = null)
        {
            var given = new List<KeyValuePair<string, string>>();
            // Only JSON and format errors are swallowed; paging then falls back to start 0 and
            // rows 10.
            try { given.AddRange(RequestParameters(requestBody)); } catch (Exception e) when (e is JsonException || e is FormatException) { } // the members' searches answer it
            // Param takes the last non-blank value of a name. Body parameters follow query
            // parameters, so a body value overrides a query value.
            string Param(string name, string fallback) => given.LastOrDefault(p => p.Key == name && !string.IsNullOrWhiteSpace(p.Value)).Value ?? fallback;
            // An unparsable start or rows leaves 0.
            int.TryParse(Param("start", "0"), out var start);
            int.TryParse(Param("rows", "10"), out var rows);
            // Example: start 20 and rows 10 asks each member for documents 0 to 29, so any
            // document of the merged first 30 can be reached.
            var paging = new[] { KeyValuePair.Create("start", "0"), KeyValuePair.Create("rows", (start + rows).ToString()) };
            // Each handler runs its own saved parameters with the same request. ToList makes each
            // member search run exactly once.
            var list = handlers.Select(h => Search(h, requestBody, (extra ?? paging).Concat(paging))).ToList();
            // Any member error makes the whole result the first such error, with its status code.
            var failed = list.FirstOrDefault(r => r.ErrorInfo != null);
            // Only each member's response object is kept; the ?? below means the sums are computed
            // only when no member failed.
            var answers = list.Select(r => JsonNode.Parse(r.Response)["response"]).ToList();
            // numFound is summed, e.g. members with 25 and 40 hits give 65. Documents are
            // deep-cloned so they can go into a new array. They are sorted by the sort parameter
            // through Stubs.Core.Sort, then start is skipped and rows taken. The start reported is
            // the request's start.
            return failed ?? new DcubeSearchResp
            {
                Response = new JsonObject
                {
                    ["responseHeader"] = new JsonObject { ["status"] = 0 },
                    ["response"] = new JsonObject { ["numFound"] = answers.Sum(a => a["numFound"].GetValue<int>()), ["start"] = start, ["docs"] = new JsonArray(Stubs.Core.Sort(answers.SelectMany(a => a["docs"].AsArray().Select(d => d.DeepClone().AsObject())).ToList(), Param("sort", "")).Skip(start).Take(rows).ToArray<JsonNode>()) }
                }.ToJsonString()
            };
        }

        private ManageSchemaReq UnionSchema(IEnumerable<string> datasourceIds, string internalCopyField)
        {
            // When several sources share a field name, the definition from the first source in
            // datasourceIds wins. A null list gives no fields.
            var fields = (datasourceIds ?? new string[0]).SelectMany(id => this.GetDataSourceSchema(id, internalCopyField).fields).GroupBy(f => f.name).Select(g => g.First());
            return new ManageSchemaReq { fields = fields.ToList() };
        }

        #endregion

        #region Views and reports

        /// <summary>
        /// Search views and report views share one row type and the same helpers; they differ only
        /// in the table used.
        /// </summary>
        public List<SESearchView> GetSearchViews(int datasourceId, int searchViewId, int start, int offset) => Views(CommServe.SearchViews, datasourceId, searchViewId, start, offset);

        public SESearchView UpdateSearchView(SESearchView input) => SaveView(CommServe.SearchViews, input);

        public GenericResp DeleteSearchView(string searchViewId) => DeleteView(CommServe.SearchViews, searchViewId);

        public List<SESearchView> GetReportViews(int datasourceId, int reportsViewId, int start, int offset) => Views(CommServe.ReportViews, datasourceId, reportsViewId, start, offset);

        public SESearchView UpdateReportView(SESearchView input) => SaveView(CommServe.ReportViews, input);

        public GenericResp DeleteReportView(string reportViewId) => DeleteView(CommServe.ReportViews, reportViewId);

        public List<SEHandler> GetReportHandlers(string reportId)
        {
            // An unknown report leaves view null, so view?.handlerId matches no handler and the
            // list is empty.
            var view = CommServe.ReportViews.Find(int.TryParse(reportId, out var id) ? id : 0);
            return CommServe.Handlers.Where(h => h.handlerId == view?.handlerId).ToList();
        }

        // Counts of the documents by the reportType field, over the data sources picked by entityId
        // ("*" every one) whose cloud has the node client (0 any), filtered by the body's search.
        public DcubeSearchResp PerformReportSearch(string reportType, string entityId, string requestBody, int nodeclientId)
        {
            var counts = new SortedDictionary<string, int>();
            // Only entity type "2" (data source ids) is used. A source is kept when nodeclientId
            // is 0 or its cloud has a node with that client; a source whose cloud is missing is
            // dropped.
            var sources = EntityDataSources("2", entityId, 0).Where(ds => nodeclientId == 0 || CommServe.Clouds.Find(ds.cloudId)?.nodes.Any(n => n.clientId == nodeclientId) == true);
            foreach (var ds in sources.ToList())
            {
                // rows 0 with a facet on reportType returns only the facet counts. A source
                // without a default handler gets Search's not-found error, which is returned at
                // once.
                var resp = Search(DataSourceHandler(ds.datasourceId.ToString(), "default"), requestBody, new[] { KeyValuePair.Create("rows", "0"), KeyValuePair.Create("facet.field", reportType) });
                if (resp.ErrorInfo != null)
                {
                    return resp;
                }
                // The facet list alternates value and count, e.g. ["pdf", 4, "doc", 2].
                var pairs = JsonNode.Parse(resp.Response)["facet_counts"]["facet_fields"][reportType].AsArray();
                for (int i = 0; i < pairs.Count; i += 2)
                {
                    // Counts add up across sources: pdf 4 here and pdf 3 in another source gives
                    // 7. GetValueOrDefault supplies 0 for a new value.
                    counts[pairs[i].GetValue<string>()] = counts.GetValueOrDefault(pairs[i].GetValue<string>()) + pairs[i + 1].GetValue<int>();
                }
            }
            // The SortedDictionary returns the counts in key order.
            return new DcubeSearchResp { Response = JsonSerializer.Serialize(new Dictionary<string, object> { ["reportType"] = reportType, ["counts"] = counts }) };
        }

        private static List<SESearchView> Views(Table<SESearchView> views, int datasourceId, int viewId, int start, int offset)
        {
            // A datasourceId or viewId of 0 means no filter on that key; paging works as in Page.
            return Page(views.Where(v => (datasourceId == 0 || v.datasourceId == datasourceId) && (viewId == 0 || v.viewId == viewId)), start, offset);
        }

        private static SESearchView SaveView(Table<SESearchView> views, SESearchView input)
        {
            // A view needs a name and a non-deleted data source; invalid input or a null view
            // gives error 1.
            if (string.IsNullOrWhiteSpace(input?.viewName) || DataSource(input.datasourceId.ToString()) == null)
            {
                return Fail<SESearchView>(1, "A view needs a name and an existing data source.");
            }
            // The owner of an existing view is kept; a new view is owned by the logged-in user.
            return Save(views, input, input.viewId, existing => input.ownerId = existing?.ownerId ?? LoggedInUser().id);
        }

        private static GenericResp DeleteView(Table<SESearchView> views, string viewId)
        {
            // An id that does not parse becomes 0, and a Delete that removes no row gives error 2.
            int id = int.TryParse(viewId, out var v) ? v : 0;
            return views.Delete(x => x.viewId == id) == 0 ? Fail<GenericResp>(2, $"View [{viewId}] does not exist.") : new GenericResp();
        }

        #endregion

        #region Sharing

        /// <summary>
        /// cvapp has no existence check; the other share methods require the entity to exist before
        /// permissions are set.
        /// </summary>
        public GenericResp ShareCVApp(UpdateSecurityAssociationRequest shareMsg) => Share("cvapp", shareMsg, id => true);

        public GenericResp ShareDatasource(UpdateSecurityAssociationRequest shareMsg) => Share("datasource", shareMsg, id => DataSource(id.ToString()) != null);

        public GenericResp ShareHandler(UpdateSecurityAssociationRequest shareMsg) => Share("handler", shareMsg, id => HandlerById(id.ToString()) != null);

        public GenericResp ShareReport(UpdateSecurityAssociationRequest shareMsg) => Share("report", shareMsg, id => CommServe.ReportViews.Find(id) != null);

        private static GenericResp Share(string entityType, UpdateSecurityAssociationRequest shareMsg, Func<int, bool> exists)
        {
            // A null message also gives error 2, with an empty id in the message.
            if (shareMsg == null || !exists(shareMsg.entityId))
            {
                return Fail<GenericResp>(2, $"The {entityType} [{shareMsg?.entityId}] does not exist.");
            }
            CommServe.SetPermissions(entityType, shareMsg.entityId, shareMsg.associations, true);
            return new GenericResp();
        }

        #endregion

        private static List<T> Page<T>(IEnumerable<T> items, int start, int offset)
        {
            // Example: start 10 and offset 5 gives items 10 to 14; an offset of 0 or less returns
            // everything after start.
            return items.Skip(start).Take(offset > 0 ? offset : int.MaxValue).ToList();
        }

        // Puts the row in its table, once keep has seen the row that it replaces (null when new).
        private static T Save<T>(Table<T> table, T row, int id, Action<T> keep) where T : class
        {
            // keep runs before Put, so it sees the stored row and can set fields on the incoming
            // row, such as ownerId, before the row is stored.
            keep(table.Find(id));
            return table.Put(row);
        }

        private static T Read<T>(string json) where T : class
        {
            try
            {
                // Blank text and JSON that the serializer rejects both give null, so callers need
                // to check only one case.
                return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
