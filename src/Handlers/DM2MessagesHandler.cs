/*
 * Keeps eDiscovery containers, meaning cases, tag sets and tags, in the CommServe's list and
 * checks every change against a bit-flag rights model. Rights works out a user's flags on a
 * container: all flags for the owner or a "*" user, and otherwise the OR of accepted shares made
 * to the user or their groups. A tag whose shares are null inherits from its parent tag set. New
 * sets null shares on new tags, and EnableInheritance resets tags to null, so inheritance holds
 * until a share is written. Most calls act as the session user Me, change the stored objects in
 * place and wrap results with Containers or Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppMsg;
using DM2ContentIndexingDataContract;
using GALLANIX.WebServer.Services;
using JobManagerMsg;
using Stubs;
using GetContainerItemReq = DM2ContentIndexingMsg.GetContainerItemReq;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class DM2MessagesHandler
    {
        // Rights on a container: 1 view, 2 edit, 4 delete, 8 share.
        private const int View = 1, Edit = 2, Delete = 4, Share = 8, AllRights = 15;

        /// <summary>
        /// Every method reads and changes this one shared instance, so a change is seen by all
        /// later calls.
        /// </summary>
        private static CommServ CommServe => CommServ.Instance;

        /// <summary>
        /// The signed-in user of the current web session. Rights checks, new owners and share
        /// acceptance all depend on it.
        /// </summary>
        private static CommServ.User Me => WebSessionInfo.CurrentUser;

        #region Containers

        // The rights that the user holds on the container: all as its owner, else those shared with
        // the user or the user's groups; a tag with no shares of its own has its tag set's.
        internal static int Rights(Container c, CommServ.User user)
        {
            // A missing container or user has no rights. This also ends the walk up to a parent
            // that cannot be found.
            if (c == null || user == null)
            {
                return 0;
            }
            // The owner or a "*" user gets every flag without looking at shares.
            if (user.capabilities.Contains("*") || c.ownerId == user.id)
            {
                return AllRights;
            }
            if (c.containerType == DM2EntityType.ET_EDISCOVERY_TAG && c.shares == null)
            {
                // Walks up through the parent until a container with a share list is found. A tag
                // in a set with 1 (view) shared gets 1.
                return Rights(CommServe.Containers.Find(c.parentId), user);
            }
            var groups = CommServe.GroupsOf(user.id).Select(g => g.id).ToList();
            // Pending shares add nothing. A user share of 1 and a group share of 2 give 1|2 = 3,
            // which is view and edit.
            return (c.shares ?? new List<ContainerShare>()).Where(s => s.accepted && (s.userId == user.id || groups.Contains(s.userGroupId))).Aggregate(0, (r, s) => r | s.permissions);
        }

        public GetContainersResp GetContainers(GetContainersReq req)
        {
            // An unknown or missing userGuid falls back to the session user, so the rights checked
            // are Me's.
            var user = CommServe.Users.FirstOrDefault(u => u.guid.ToString() == req?.userGuid) ?? Me;
            var ids = req?.containers?.Select(c => c.containerId).ToList();
            var options = req?.getContainerOptions ?? DM2GetEntityOptions.NONE;
            // A null id list or ET_NONE type does not filter. OWNED keeps the user's own
            // containers, SHARED keeps the rest. Either way only containers with some right are
            // returned.
            var found = CommServe.Containers.Where(c => (req == null || req.entityType == DM2EntityType.ET_NONE || c.containerType == req.entityType) && (ids == null || ids.Contains(c.containerId))
                && Rights(c, user) > 0 && (options != DM2GetEntityOptions.OWNED || c.ownerId == user.id) && (options != DM2GetEntityOptions.SHARED || c.ownerId != user.id));
            return Containers(found);
        }

        // create, update, delete, invite (the shares given, pending until accepted) and accept.
        public GetContainersResp PerformContainerOperation(ContainerOperationReq req)
        {
            var given = req?.container;
            var c = CommServe.Containers.Find(given?.containerId ?? 0);
            // Each case has a guard. A failed guard, or an unknown or null operation, falls
            // through to the error after the switch.
            switch (req?.operation)
            {
                // Create needs no rights check on the parent. The new container is owned by the
                // session user.
                case "create" when !string.IsNullOrWhiteSpace(given?.containerName) && given.containerType != DM2EntityType.ET_NONE:
                    return Containers(new[] { New(given.containerName, given.containerType, given.parentId, given.description) });
                // Rights is 0 for a container not found, so this and the guards below also reject
                // a missing c.
                case "update" when (Rights(c, Me) & Edit) > 0:
                    // Null fields keep their stored values.
                    c.containerName = given.containerName ?? c.containerName;
                    c.description = given.description ?? c.description;
                    return Containers(new[] { c });
                case "delete" when (Rights(c, Me) & Delete) > 0:
                    // && binds tighter than ||, so this removes the container and only the tags
                    // directly under it.
                    CommServe.Containers.Delete(x => x.containerId == c.containerId || x.parentId == c.containerId && x.containerType == DM2EntityType.ET_EDISCOVERY_TAG);
                    return new GetContainersResp();
                case "invite" when (Rights(c, Me) & Share) > 0:
                    c.shares ??= new List<ContainerShare>();
                    foreach (var s in given.shares ?? new List<ContainerShare>())
                    {
                        // A user or group share made again replaces the earlier one rather than
                        // adding another.
                        c.shares.RemoveAll(x => x.userId == s.userId && x.userGroupId == s.userGroupId);
                        // Group shares count at once. A user share stays pending until that user
                        // calls accept.
                        c.shares.Add(new ContainerShare { userId = s.userId, userGroupId = s.userGroupId, permissions = s.permissions, accepted = s.userGroupId > 0 });
                    }
                    return Containers(new[] { c });
                // Only the session user's own shares are accepted. Group shares need no
                // acceptance.
                case "accept" when c?.shares?.Any(s => s.userId == Me.id) == true:
                    c.shares.Where(s => s.userId == Me.id).ToList().ForEach(s => s.accepted = true);
                    return Containers(new[] { c });
            }
            // Code 2 means the container was not found, except for create. Code 3 means it exists
            // but the guard refused.
            return new GetContainersResp { errorCode = c == null && req?.operation != "create" ? 2 : 3, errorMessage = $"The container can't be given the operation [{req?.operation}]." };
        }

        public GenericResp DeleteContainers(ContainerDeleteRequest req)
        {
            // Ids the user may not delete, unknown ids included, are put aside. The rest are still
            // deleted, so a refusal does not stop the others.
            var refused = (req?.containerIds ?? new List<int>()).Where(id => (Rights(CommServe.Containers.Find(id), Me) & Delete) == 0).ToList();
            var deleted = (req?.containerIds ?? new List<int>()).Except(refused).ToList();
            // Also removes tags directly under a deleted container.
            CommServe.Containers.Delete(c => deleted.Contains(c.containerId) || deleted.Contains(c.parentId) && c.containerType == DM2EntityType.ET_EDISCOVERY_TAG);
            // A partial result still deletes what it may and gives errorCode 3 listing the refused
            // ids.
            return refused.Count == 0 ? new GenericResp() : new GenericResp { errorCode = 3, errorMessage = $"Containers [{string.Join(", ", refused)}] were not deleted." };
        }

        public List<string> getCaseNamesForReviewSet(string containerGuid)
        {
            var reviewSet = CommServe.Containers.FirstOrDefault(c => c.containerGuid == containerGuid);
            // An unknown guid makes the parent id null, so nothing matches and the list is empty.
            return CommServe.Containers.Where(c => c.containerType == DM2EntityType.ET_EDISCOVERY_CASE && c.containerId == reviewSet?.parentId).Select(c => c.containerName).ToList();
        }

        private static Container New(string name, DM2EntityType type, int parentId, string description)
        {
            return CommServe.Containers.Insert(new Container
            {
                containerName = name, containerType = type, parentId = parentId, description = description, ownerId = Me.id, containerGuid = Guid.NewGuid().ToString(),
                shares = type == DM2EntityType.ET_EDISCOVERY_TAG ? null : new List<ContainerShare>(), items = new List<ContainerItem>(), searches = new List<SearchQuery>(),
                custodians = new List<int>(), clients = new List<int>(), appTypes = new List<int>()
            });
        }

        private static GetContainersResp Containers(IEnumerable<Container> containers)
        {
            var list = containers.ToList();
            return new GetContainersResp { containers = list, totalRecords = list.Count };
        }

        private static GetContainersResp Fail(int errorCode, string errorMessage) => new GetContainersResp { errorCode = errorCode, errorMessage = errorMessage };

        #endregion

        #region Tags, items and searches

        // A new tag (tagId 0) in the tag set, or a tag of the set renamed.
        public GetContainersResp SaveTag(int tagSetId, string name, string description, int tagId)
        {
            var set = CommServe.Containers.Find(tagSetId);
            // With tagId above 0 the tag is found by id in this set. With tagId 0 it is found by
            // name, to detect a duplicate.
            var tag = CommServe.Containers.FirstOrDefault(t => t.containerType == DM2EntityType.ET_EDISCOVERY_TAG && t.parentId == tagSetId && (tagId > 0 ? t.containerId == tagId : t.containerName == name));
            // The last test requires that a given tagId exists and that a new name does not. For
            // example, tagId 0 with a name already in the set is refused.
            if (set?.containerType != DM2EntityType.ET_EDISCOVERY_TAG_SET || (Rights(set, Me) & Edit) == 0 || (tagId > 0) != (tag != null))
            {
                // Code 2 covers a missing set or an unknown tagId. Code 3 covers refused rights, a
                // non-set container or a duplicate name.
                return Fail(tagId > 0 || set == null ? 2 : 3, $"Tag set [{tagSetId}] can't take this tag.");
            }
            if (tag == null)
            {
                return Containers(new[] { New(name, DM2EntityType.ET_EDISCOVERY_TAG, tagSetId, description) });
            }
            tag.containerName = name;
            tag.description = description ?? tag.description;
            return Containers(new[] { tag });
        }

        // add, update (the items' tags) or remove the items of a container.
        public GetContainersResp PerformContainerItemOperation(ContainerItemOpearationReq req)
        {
            var c = CommServe.Containers.Find(req?.containerId ?? 0);
            var items = req?.items ?? new List<ContainerItem>();
            // Every tag id on the items must be an existing tag container. No tags at all passes.
            bool tagsKnown = items.SelectMany(i => i.tags ?? new List<int>()).All(t => CommServe.Containers.Find(t)?.containerType == DM2EntityType.ET_EDISCOVERY_TAG);
            // Rights 0 for a missing container rejects it before req.operation is read.
            if ((Rights(c, Me) & Edit) == 0 || !tagsKnown || !new[] { "add", "update", "remove" }.Contains(req.operation))
            {
                return Fail(c == null ? 2 : 3, $"The items can't be given the operation [{req?.operation}] on container [{req?.containerId}].");
            }
            // update and remove first take out the listed items. add leaves existing items as they
            // are.
            c.items.RemoveAll(i => items.Any(x => x.itemId == i.itemId) && (req.operation != "add"));
            if (req.operation != "remove")
            {
                // add skips items already present and keeps their tags. update re-adds the items
                // it removed, with the new tags, so tags on item 5 of [3] sent as [7] become [7].
                c.items.AddRange(items.Where(i => !c.items.Any(x => x.itemId == i.itemId)).Select(i => new ContainerItem { itemId = i.itemId, tags = i.tags ?? new List<int>() }));
            }
            return Containers(new[] { c });
        }

        public List<SearchQuery> GetRecentSearches(GetContainerItemReq inputMessage)
        {
            var c = CommServe.Containers.Find(inputMessage?.containerId ?? 0);
            // Newest first. Without view rights, an empty list is returned rather than an error.
            return (Rights(c, Me) & View) == 0 ? new List<SearchQuery>() : c.searches.OrderByDescending(s => s.time).ToList();
        }

        public GenericResp UpdateSearchQuery(SearchQuery reqMsg)
        {
            var set = CommServe.Containers.Find(reqMsg?.containerId ?? 0);
            // Only tag sets keep searches, and a blank query is refused.
            if (set?.containerType != DM2EntityType.ET_EDISCOVERY_TAG_SET || (Rights(set, Me) & Edit) == 0 || string.IsNullOrWhiteSpace(reqMsg.query))
            {
                return new GenericResp { errorCode = 2, errorMessage = $"Tag set [{reqMsg?.containerId}] can't keep this query." };
            }
            // The stored time is set by the server in UTC, whatever the request held.
            set.searches.Add(new SearchQuery { containerId = set.containerId, query = reqMsg.query, time = DateTime.UtcNow });
            return new GenericResp();
        }

        #endregion

        #region Sharing and rights

        public List<ContainerShare> getSharedObjectsOnEntity(int entityId, int entityType)
        {
            var c = CommServe.Containers.Find(entityId);
            // A tag with null shares shows its parent set's shares, which are the ones it
            // inherits.
            return (Rights(c, Me) & View) == 0 ? new List<ContainerShare>() : c.shares ?? CommServe.Containers.Find(c.parentId)?.shares ?? new List<ContainerShare>();
        }

        public int GetUserPermissionsOnEntity(int entityType, int entityId) => Rights(CommServe.Containers.Find(entityId), Me);

        // The tags take their rights from their tag sets again.
        public GenericResp EnableInheritance(CVCentralIndexItemReq itemReq)
        {
            var tags = (itemReq?.items ?? new List<CVCentralIndexItem>()).Select(i => CommServe.Containers.Find(i.entityId)).ToList();
            // All or nothing: one item that is missing, is not a tag, or lacks share rights leaves
            // every tag unchanged.
            if (tags.Any(t => t?.containerType != DM2EntityType.ET_EDISCOVERY_TAG || (Rights(t, Me) & Share) == 0))
            {
                return new GenericResp { errorCode = 2, errorMessage = "Only tags that the user may share inherit rights." };
            }
            // Null shares make Rights use the tag set's shares again. The tag's own shares are
            // dropped.
            tags.ForEach(t => t.shares = null);
            return new GenericResp();
        }

        #endregion

        #region Cases

        public GetContainersResp getCaseManagerList(int userId, PagingConfig pageConfig, string sortDir, bool isExport, int caseId, string caseIdList)
        {
            var user = CommServe.Users.Find(userId) ?? Me;
            // caseIdList is comma separated, and empty entries are skipped. A non-numeric entry
            // makes int.Parse throw.
            var ids = (caseIdList ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            // pageConfig must not be null. An unknown or null sortField sorts by containerId.
            var field = typeof(Container).GetField(pageConfig.sortField ?? string.Empty) ?? typeof(Container).GetField("containerId");
            var cases = CommServe.Containers.Where(c => c.containerType == DM2EntityType.ET_EDISCOVERY_CASE && Rights(c, user) > 0 && (caseId == 0 || c.containerId == caseId) && (ids.Count == 0 || ids.Contains(c.containerId)))
                .OrderBy(c => field.GetValue(c) as IComparable).ToList();
            if (string.Equals(sortDir, nameof(SortDir.DESC), StringComparison.OrdinalIgnoreCase))
            {
                // DESC reverses the ascending order. Any other sortDir keeps it ascending.
                cases.Reverse();
            }
            // For 45 cases, offset 20 and limit 10 give cases 21 to 30, and totalRecords stays 45.
            // An export ignores paging.
            var page = isExport ? cases : cases.Skip(pageConfig.offset).Take(pageConfig.limit > 0 ? pageConfig.limit : int.MaxValue);
            return new GetContainersResp { containers = page.ToList(), totalRecords = cases.Count };
        }

        public List<CloudClient> getCaseUserClients(CaseInfo inputMessage) => Clients(CommServe.Containers.Find(inputMessage?.caseId ?? 0)?.clients);

        // The clients not yet mapped to the case, and the client groups.
        public Dictionary<string, object> getClientsOrGroupsApplicableToHold(CaseClientEntities msgRequest)
        {
            // An unknown case has no mapped clients, so every client is offered.
            var mapped = CommServe.Containers.Find(msgRequest?.caseId ?? 0)?.clients ?? new List<int>();
            return new Dictionary<string, object> { ["clients"] = Clients(CommServe.Clients.Select(c => c.id).Except(mapped)), ["clientGroups"] = CommServe.ClientGroups.Select(g => g.name).ToList() };
        }

        // create, rename, addCustodians, removeCustodians and mapClients.
        public GetContainersResp PerformCaseOperation(CaseOperation caseOpReq)
        {
            var c = CommServe.Containers.Find(caseOpReq?.caseId ?? 0);
            bool known = (caseOpReq?.custodians ?? new List<int>()).All(u => CommServe.Users.Find(u) != null) && (caseOpReq?.clients ?? new List<int>()).All(id => CommServe.Clients.Find(id) != null);
            // Creation needs a non-blank name that no other case has. It sets no parent and does
            // no rights check.
            if (caseOpReq?.operation == "create" && !string.IsNullOrWhiteSpace(caseOpReq.caseName) && !CommServe.Containers.Any(x => x.containerType == DM2EntityType.ET_EDISCOVERY_CASE && x.containerName == caseOpReq.caseName))
            {
                return Containers(new[] { New(caseOpReq.caseName, DM2EntityType.ET_EDISCOVERY_CASE, 0, null) });
            }
            // A create that failed above ends here, so it never reaches the switch.
            if (c?.containerType != DM2EntityType.ET_EDISCOVERY_CASE || (Rights(c, Me) & Edit) == 0 || !known || caseOpReq.operation == "create")
            {
                return Fail(c == null ? 2 : 3, $"Case operation [{caseOpReq?.operation}] can't be done.");
            }
            switch (caseOpReq.operation)
            {
                case "rename": c.containerName = caseOpReq.caseName ?? c.containerName; break;
                // Union adds only custodians not already on the case.
                case "addCustodians": c.custodians = c.custodians.Union(caseOpReq.custodians ?? new List<int>()).ToList(); break;
                case "removeCustodians": c.custodians = c.custodians.Except(caseOpReq.custodians ?? new List<int>()).ToList(); break;
                // mapClients replaces the whole client list, and null sends an empty list.
                case "mapClients": c.clients = caseOpReq.clients ?? new List<int>(); break;
                default: return Fail(1, $"Case operation [{caseOpReq.operation}] is not known.");
            }
            return Containers(new[] { c });
        }

        // A content indexing job of the case for the app types, through the job manager.
        public JobStartResp SubmitJobForCase(int caseId, string appTypes)
        {
            var c = CommServe.Containers.Find(caseId);
            if (c?.containerType != DM2EntityType.ET_EDISCOVERY_CASE)
            {
                return new JobStartResp { errorCode = 2, errorMessage = $"Case [{caseId}] does not exist." };
            }
            // New app types are merged in; "3,5" onto [5,9] gives [3,5,9]. A non-numeric entry
            // throws before the job starts.
            c.appTypes = (appTypes ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Union(c.appTypes).ToList();
            // The entity "case/{id}" is the key getCaseClientJobDetails uses to find this case's
            // jobs.
            return new JobStartResp { jobId = CommServe.RunJob("Content Indexing", "case/" + caseId, j => { }).id };
        }

        public Dictionary<string, object> getCaseClientAppTypeInfo(int caseId)
        {
            var c = CommServe.Containers.Find(caseId);
            return new Dictionary<string, object> { ["clients"] = Clients(c?.clients), ["appTypes"] = c?.appTypes ?? new List<int>() };
        }

        // The case's content indexing jobs, running ones first, then the newest.
        public JobListResp getCaseClientJobDetails(CaseJobDetailsReq jobDetailsReqMsg)
        {
            // OrderByDescending on a bool puts true first, so running jobs come first, then the
            // rest with the newest start time first.
            var jobs = CommServe.Jobs.Where(j => j.entity == "case/" + jobDetailsReqMsg?.caseId).OrderByDescending(j => j.status == "Running").ThenByDescending(j => j.startTime).ToList();
            return new JobListResp { totalRecordsWithoutPaging = jobs.Count, jobs = jobs.Select(j => new JobSummary { jobId = j.id, jobType = j.jobType, status = j.status, startTime = j.startTime, endTime = j.endTime }).ToList() };
        }

        private static List<CloudClient> Clients(IEnumerable<int> ids)
        {
            // A null list gives an empty result, and ids with no client are dropped.
            return (ids ?? new List<int>()).Select(CommServe.Clients.Find).Where(c => c != null).Select(c => new CloudClient { clientId = c.id, clientName = c.name, hostName = c.hostName }).ToList();
        }

        #endregion
    }
}
