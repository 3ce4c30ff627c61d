/*
 * Manages eDiscovery collections (stored as inventories), tasks, audit and job lookups, per-entity
 * security and data-source archiving, all on shared CommServ collections. Collections and tasks
 * are reached only through Inventory and Task, which apply May, so an id the user cannot access
 * behaves like a missing one. Asset changes go through Change, which rejects the whole request
 * when an added asset does not exist. Task actions find documents with TaskDocuments, which
 * queries each data source's search core with the task filter, and then delete, export, analyse or
 * tag them, the longer actions running as CommServe jobs. Changes write audit rows through Audit,
 * which skips ids of zero or less.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ApiMsg;
using AppMsg;
using com.pelvevel.biz.sea;
using DM2ContentIndexingMsg;
using GALLANIX.WebServer.Handlers.DM2;
using GALLANIX.WebServer.Services;
using Stubs;
using EDiscoveryCreateTaskReq = WebReportMsg.EDiscoveryCreateTaskReq;

namespace GALLANIX.WebServer.Handlers
{
    // Entity types of the audit rows, jobs and security: 1 a collection, 2 a task, 3 a client, 4 a data source.
    public partial class EdiscoveryHandler
    {
        /// <summary>
        /// The index is the entity type, giving strings such as "inventory/5" for jobs and
        /// permissions. Index 0 is empty, so type 0 builds "/5".
        /// </summary>
        private static readonly string[] EntityNames = { "", "inventory", "task", "client", "datasource" };

        #region Collections

        /// <summary>
        /// Lists only the collections the current user owns or has been granted.
        /// </summary>
        public List<InventoryInfo> ListInventories() => CommServe.Inventories.Where(i => this.May(1, i.inventoryId, i.ownerId)).ToList();

        /// <summary>
        /// Collections that are inaccessible and collections that do not exist get the same answer.
        /// </summary>
        public InventoryInfo InventoryDetails(int inventoryId) => this.Inventory(inventoryId) ?? new InventoryInfo { errorCode = 2, errorMessage = $"Collection [{inventoryId}] does not exist." };

        public InventoryInfo CreateInventoryV2(InventoryInfo request)
        {
            // Names must be unique across all collections, including those the user cannot see.
            if (string.IsNullOrWhiteSpace(request?.name) || CommServe.Inventories.Any(i => i.name == request.name))
            {
                return new InventoryInfo { errorCode = 3, errorMessage = $"A collection named [{request?.name}] can't be made." };
            }
            // The new collection's id is still 0 here, so the audit inside Change writes nothing.
            // The "created" row is written after the insert.
            var inventory = this.Change(new InventoryInfo { name = request.name, notes = request.notes, ownerId = this.user.id, assets = new List<InventoryAsset>() }, request.assets, null, null);
            // A collection with an unknown asset is returned as the error and never stored.
            if (inventory.errorCode == 0)
            {
                CommServe.Inventories.Insert(inventory);
                this.Audit(1, inventory.inventoryId, "created");
            }
            return inventory;
        }

        public InventoryInfo EditInventory(InventoryInfo request)
        {
            var inventory = this.Inventory(request?.inventoryId ?? 0);
            // Name and notes are set before Change checks the added assets, so they stay changed
            // even when Change refuses the assets. Null fields keep their old values.
            if (inventory != null)
            {
                (inventory.name, inventory.notes) = (request.name ?? inventory.name, request.notes ?? inventory.notes);
            }
            return this.Change(inventory, request?.assets, request?.removedAssets, "edited");
        }

        /// <summary>
        /// Only removal is passed, so no existence check can fail here.
        /// </summary>
        public InventoryInfo RemoveAssets(int inventoryId, InventoryInfo request) => this.Change(this.Inventory(inventoryId), null, request?.assets, "assets removed");

        // An object store made as a pseudo client, added to the collection.
        public InventoryInfo AddObjectStoreAssets(int inventoryId, CreatePseudoClientRequest request)
        {
            var inventory = this.Inventory(inventoryId);
            // The pseudo client is created only when the collection is accessible.
            var client = inventory == null ? null : this.CreateEdiscoveryClient(new CreatePseudoClientRequest { clientName = request?.clientName, plan = request?.plan, subType = "ObjectStore", properties = request?.properties });
            // The new client's id is unboxed as an int. Change then checks it against
            // CommServe.Clients, because any asset type other than "datasource" is looked up as a
            // client.
            return client?.ContainsKey("clientId") == true ? this.Change(inventory, new List<InventoryAsset> { new InventoryAsset { assetType = "objectstore", assetId = (int)client["clientId"] } }, null, "object store added")
                : new InventoryInfo { errorCode = 2, errorMessage = $"Collection [{inventoryId}] can't take the object store." };
        }

        // What an asset of the collection holds: a client's (or object store's) data sources, a data source's documents.
        public List<string> BrowseAsset(int inventoryId, EDiscoveryBrowseReq request)
        {
            // The asset must match both type and id within an accessible collection.
            var asset = this.Inventory(inventoryId)?.assets.FirstOrDefault(a => a.assetType == request?.assetType && a.assetId == request.assetId);
            if (asset?.assetType == "datasource")
            {
                // Asks the data source's core for the id field only, with rows set to int.MaxValue
                // so that all documents come back. With no core, the answer is null.
                var answer = SeaMessagesHandler.Core(SeaMessagesHandler.DataSource(asset.assetId.ToString()))?.Select(new[] { KeyValuePair.Create("fl", "id"), KeyValuePair.Create("rows", int.MaxValue.ToString()) });
                // Reads the ids from response.docs of the JSON answer.
                return answer == null ? new List<string>() : JsonNode.Parse(answer)["response"]["docs"].AsArray().Select(d => d["id"].ToString()).ToList();
            }
            // Any other asset type is treated as a client id, and the names of the data sources
            // that Sources gives for it are listed.
            return asset == null ? new List<string>() : Sources(asset.assetId).Select(d => d.datasourceName).ToList();
        }

        public GenericResp DeleteInventory(int inventoryId)
        {
            if (this.Inventory(inventoryId) == null)
            {
                return new GenericResp { errorCode = 2, errorMessage = $"Collection [{inventoryId}] does not exist." };
            }
            // The collection's jobs, stored under "inventory/<id>", are deleted with it.
            CommServe.Inventories.Delete(i => i.inventoryId == inventoryId);
            CommServe.Jobs.Delete(j => j.entity == "inventory/" + inventoryId);
            this.Audit(1, inventoryId, "deleted");
            return new GenericResp();
        }

        /// <summary>
        /// The id must match and the current user must pass May.
        /// </summary>
        private InventoryInfo Inventory(int inventoryId) => CommServe.Inventories.FirstOrDefault(i => i.inventoryId == inventoryId && this.May(1, i.inventoryId, i.ownerId));

        // The assets that exist added, those named removed, and an audit row written.
        private InventoryInfo Change(InventoryInfo inventory, List<InventoryAsset> added, List<InventoryAsset> removed, string action)
        {
            // Datasource assets are checked against the search data sources, every other type
            // against CommServe.Clients.
            bool Exists(InventoryAsset a) => a.assetType == "datasource" ? SeaMessagesHandler.DataSource(a.assetId.ToString()) != null : CommServe.Clients.Find(a.assetId) != null;
            var unknown = (added ?? new List<InventoryAsset>()).Where(a => !Exists(a)).Select(a => a.assetType + " " + a.assetId).ToList();
            // All or nothing: a single unknown added asset leaves the collection untouched.
            if (inventory == null || unknown.Count > 0)
            {
                return new InventoryInfo { errorCode = 2, errorMessage = inventory == null ? "The collection does not exist." : $"Assets [{string.Join(", ", unknown)}] do not exist." };
            }
            // Removal runs before addition, matching on both type and id.
            inventory.assets.RemoveAll(a => (removed ?? new List<InventoryAsset>()).Any(r => r.assetType == a.assetType && r.assetId == a.assetId));
            // Assets already in the collection are not added again.
            inventory.assets.AddRange((added ?? new List<InventoryAsset>()).Where(a => !inventory.assets.Any(x => x.assetType == a.assetType && x.assetId == a.assetId)));
            this.Audit(1, inventory.inventoryId, action);
            return inventory;
        }

        /// <summary>
        /// These totals count every collection, without any access filter, and the asset sum is
        /// widened to long.
        /// </summary>
        private static Dictionary<string, long> InventoryCounts() => new Dictionary<string, long> { ["inventories"] = CommServe.Inventories.Count(), ["assets"] = CommServe.Inventories.Sum(i => (long)i.assets.Count) };

        #endregion

        #region Tasks

        // The task as configured (an existing one changed when taskId names it), with its documents counted.
        public Dictionary<string, object> ConfigureEDiscoveryTask(EDiscoveryCreateTaskReq request)
        {
            // If no accessible task has this id, the request object itself is used as the task,
            // unsaved. A null request leaves the task null.
            var task = this.Task(request?.taskId.ToString()) ?? request;
            // Only a stored task is changed, and fields the request leaves null keep their values.
            if (task != request && request != null)
            {
                (task.name, task.filter, task.datasourceIds) = (request.name ?? task.name, request.filter ?? task.filter, request.datasourceIds ?? task.datasourceIds);
                this.Audit(2, task.taskId, "configured");
            }
            // Counting runs the task's search for new and stored tasks alike. An empty filter
            // counts all documents of the listed data sources.
            return new Dictionary<string, object> { ["task"] = task, ["documents"] = task == null ? 0 : TaskDocuments(task).Sum(d => d.docs.Count) };
        }

        public int CreateEDiscoveryTask(EDiscoveryCreateTaskReq request)
        {
            // A blank name or any unknown data source id makes the return value 0, which is the
            // failure result here.
            if (string.IsNullOrWhiteSpace(request?.name) || (request.datasourceIds ?? new List<int>()).Any(id => SeaMessagesHandler.DataSource(id.ToString()) == null))
            {
                return 0;
            }
            (request.taskId, request.ownerId, request.configuration, request.datasourceIds) = (0, this.user.id, request.configuration ?? new Dictionary<string, string>(), request.datasourceIds ?? new List<int>());
            // The request object itself is stored, with the id, owner and defaults set just above.
            CommServe.Tasks.Insert(request);
            this.Audit(2, request.taskId, "created");
            return request.taskId;
        }

        public EDiscoveryCreateTaskReq UpdateTask(string taskId, NameValueMaps request)
        {
            var task = this.Task(taskId);
            // A missing or inaccessible task leaves the loop empty. Keys given overwrite existing
            // configuration entries.
            foreach (var pair in task == null ? new Dictionary<string, string>() : request?.nameValues ?? new Dictionary<string, string>())
            {
                task.configuration[pair.Key] = pair.Value;
            }
            // With no task the id is 0, so no audit row is written.
            this.Audit(2, task?.taskId ?? 0, "configuration set");
            return task ?? new EDiscoveryCreateTaskReq { errorCode = 2, errorMessage = $"Task [{taskId}] does not exist." };
        }

        public bool DeleteTask(string taskId)
        {
            var task = this.Task(taskId);
            // The audit row is written before the delete; for a missing task it is skipped.
            this.Audit(2, task?.taskId ?? 0, "deleted");
            // True only when the store reports at least one task removed.
            return task != null && CommServe.Tasks.Delete(t => t.taskId == task.taskId) > 0;
        }

        // Removes the documents that the task's filter finds; answers how many.
        public int DeleteByTaskId(string taskId)
        {
            var task = this.Task(taskId);
            var found = task == null ? new List<(SEDataSource ds, List<string> docs)>() : TaskDocuments(task);
            // Each data source's core removes the ids found in it.
            found.ForEach(f => SeaMessagesHandler.Core(f.ds).DeleteById(f.docs));
            this.Audit(2, task?.taskId ?? 0, "documents deleted");
            // Reports the number of ids the search found, not a count confirmed by the cores.
            return found.Sum(f => f.docs.Count);
        }

        // The documents written as a CSV file of ids under the data folder, as a job.
        public bool ExportByTaskId(string taskId) => this.TaskJob(taskId, "Export", task =>
            File.WriteAllLines(Path.Combine(Directory.CreateDirectory(Path.Combine(WebServerSettings.DataFolder, "exports")).FullName, $"task_{task.taskId}.csv"), TaskDocuments(task).SelectMany(f => f.docs).Prepend("id")));

        // The entities found in each document kept in its "entities" field, as a job.
        public bool ProceedByTaskId(string taskId) => this.TaskJob(taskId, "Processing", task => TaskDocuments(task).ForEach(f =>
        {
            // Reloads the full documents by id, since TaskDocuments fetched only their ids.
            var docs = JsonNode.Parse(SeaMessagesHandler.Core(f.ds).Select(new[] { KeyValuePair.Create("q", Ids(f.docs)), KeyValuePair.Create("rows", int.MaxValue.ToString()) }))["response"]["docs"].AsArray().Select(d => d.AsObject()).ToList();
            // Each document's whole JSON text is analysed, and the keys of the result become its
            // "entities" array.
            docs.ForEach(d => d["entities"] = new JsonArray(new DM2MessagesHandler().InvokeDoAnalysis(new DM2ContentIndexingDataContract.CEConfigParam { text = d.ToJsonString() }).Keys.Select(k => (JsonNode)k).ToArray()));
            // The objects still belong to the parsed response array. DeepClone gives parent-free
            // copies, because a System.Text.Json node can have only one parent.
            SeaMessagesHandler.Core(f.ds).Update(docs.Select(d => d.DeepClone().AsObject()).ToList());
        }));

        // The documents handed to the task's workflow (its "workflow" configuration) in their "workflow" field, as a job.
        public bool InvokeWorkflow(string taskId) => this.TaskJob(taskId, "Workflow", task => TaskDocuments(task).ForEach(f =>
            this.UpdateDocuments(f.ds.datasourceId.ToString(), new CVCentralIndexItemReq { items = f.docs.Select(id => new CVCentralIndexItem { contentId = id, metadata = new Dictionary<string, string> { ["workflow"] = task.configuration.GetValueOrDefault("workflow", "review") } }).ToList() })));

        /// <summary>
        /// Ids are compared as text, so a null or non-numeric id never matches.
        /// </summary>
        private EDiscoveryCreateTaskReq Task(string taskId) => CommServe.Tasks.FirstOrDefault(t => t.taskId.ToString() == taskId && this.May(2, t.taskId, t.ownerId));

        private bool TaskJob(string taskId, string jobType, Action<EDiscoveryCreateTaskReq> work)
        {
            var task = this.Task(taskId);
            // Jobs are filed under "task/<id>", the same form GetBulkJobStatus builds for entity
            // type 2.
            var job = task == null ? null : CommServe.RunJob(jobType, "task/" + task.taskId, j => work(task));
            // Writes a row such as "export job 12". With no task the id is 0 and nothing is
            // written.
            this.Audit(2, task?.taskId ?? 0, jobType.ToLower() + " job " + job?.id);
            // True only when the job's status is "Completed" once RunJob returns.
            return job?.status == "Completed";
        }

        // The ids of the documents that the task's filter finds, per data source.
        private static List<(SEDataSource ds, List<string> docs)> TaskDocuments(EDiscoveryCreateTaskReq task)
        {
            // Unknown data source ids are dropped. A blank filter becomes "*:*", and only the id
            // field is fetched, with no row limit.
            return (task.datasourceIds ?? new List<int>()).Select(id => SeaMessagesHandler.DataSource(id.ToString())).Where(d => d != null).Select(d => (d,
                JsonNode.Parse(SeaMessagesHandler.Core(d).Select(new[] { KeyValuePair.Create("q", string.IsNullOrWhiteSpace(task.filter) ? "*:*" : task.filter), KeyValuePair.Create("fl", "id"), KeyValuePair.Create("rows", int.MaxValue.ToString()) }))["response"]["docs"]
                .AsArray().Select(x => x["id"].ToString()).ToList())).ToList();
        }

        /// <summary>
        /// For ["a","b"] this gives id:"a" OR id:"b". An empty list gives "-*:*", which matches
        /// nothing, so an empty document list never returns every document.
        /// </summary>
        private static string Ids(List<string> ids) => ids.Count == 0 ? "-*:*" : string.Join(" OR ", ids.Select(i => $"id:\"{i}\""));

        #endregion

        #region Audit, jobs and security

        /// <summary>
        /// Returns the rows whose id and entity type both match.
        /// </summary>
        public List<CommServ.Audit> AuditById(int entityId, int entityType) => CommServe.Audits.Where(a => a.entityId == entityId && a.entityType == entityType).ToList();

        public List<JobManagerMsg.JobSummary> GetBulkJobStatus(string entityId, int entityType)
        {
            // Type 2 and id 7 give "task/7". A type outside the table gives a null name and so
            // "/7".
            string entity = $"{EntityNames.ElementAtOrDefault(entityType)}/{entityId}";
            return CommServe.Jobs.Where(j => j.entity == entity).Select(j => new JobManagerMsg.JobSummary { jobId = j.id, jobType = j.jobType, status = j.status, startTime = j.startTime, endTime = j.endTime }).ToList();
        }

        // Users or groups given (or, with OperationDelete, taken) access to a collection (appType 1) or a task (2).
        public GenericResp EditSecurity(UpdateSecurityAssociationRequest request, int appType)
        {
            // The owner is looked up through Inventory or Task, so the access check applies. Any
            // appType other than 1 or 2 yields null and is refused.
            var owner = appType == 1 ? this.Inventory(request?.entityId ?? 0)?.ownerId : appType == 2 ? this.Task(request?.entityId.ToString())?.ownerId : null;
            if (owner == null)
            {
                return new GenericResp { errorCode = 2, errorMessage = $"Entity [{request?.entityId}] of app type [{appType}] does not exist." };
            }
            // appType is 1 or 2 here, so the EntityNames index stays in range.
            CommServe.SetPermissions(EntityNames[appType], request.entityId, request.associations, false);
            this.Audit(appType, request.entityId, "security edited");
            return new GenericResp();
        }

        // The owner, a user with every capability, or one given access (any permission) to the entity.
        private bool May(int entityType, int entityId, int ownerId) => ownerId == this.user.id || CommServe.HasPermission(this.user.id, EntityNames[entityType], entityId, 0);

        private void Audit(int entityType, int entityId, string action)
        {
            // Ids of zero or less are skipped, which lets the not-found paths above pass 0 without
            // writing a row.
            if (entityId > 0)
            {
                CommServe.Audits.Insert(new CommServ.Audit { entityType = entityType, entityId = entityId, action = action, userName = this.user.name });
            }
        }

        #endregion

        #region Archiving

        // The data source's files (at its path) that the rule picks, moved to the archive folder as a job; the client is then archived.
        public Dictionary<string, object> ArchiveData(EdiscoveryArchiveReq request)
        {
            var ds = SeaMessagesHandler.DataSource(request?.datasourceId.ToString());
            // The rule sent with the request wins, then the rule stored for the data source, then
            // the CommServe default rule.
            var rule = request?.rule ?? CommServe.ArchiveRules.Find(request?.datasourceId ?? 0)?.rule ?? CommServe.ArchiveRule;
            // The folder comes from the data source's "path" property.
            string path = ds?.properties.GetValueOrDefault("path");
            if (ds == null || !Directory.Exists(path))
            {
                return new Dictionary<string, object> { ["errorCode"] = 2, ["errorMessage"] = $"Data source [{request?.datasourceId}] has no folder to archive." };
            }
            // Missing settings count as 0. With "30" and "100", files last written more than 30
            // days ago and at least 102400 bytes long are chosen.
            int days = int.Parse(rule.GetValueOrDefault("olderThanDays", "0")), minimumKB = int.Parse(rule.GetValueOrDefault("minimumSizeKB", "0"));
            // Only files directly in the folder are considered, and they are chosen before the job
            // starts.
            var files = new DirectoryInfo(path).GetFiles().Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-days) && f.Length >= minimumKB * 1024L).ToList();
            var job = CommServe.RunJob("Archive", "datasource/" + ds.datasourceId, j =>
            {
                // Files go to <DataFolder>/archive/<datasourceId>.
                string archive = Directory.CreateDirectory(Path.Combine(WebServerSettings.DataFolder, "archive", ds.datasourceId.ToString())).FullName;
                // A file of the same name already in the archive is overwritten.
                files.ForEach(f => f.MoveTo(Path.Combine(archive, f.Name), true));
            });
            // The client comes from the data source's "clientId" property, with 0 when it is
            // absent.
            var client = CommServe.Clients.Find(int.Parse(ds.properties.GetValueOrDefault("clientId", "0")));
            // The client is marked archived only when the job completed and at least one file was
            // chosen.
            if (client != null && job.status == "Completed" && files.Count > 0)
            {
                client.archived = true;
            }
            // The names listed are the files chosen for archiving, whatever the job's outcome.
            return new Dictionary<string, object> { ["jobId"] = job.id, ["archived"] = files.Select(f => f.Name).ToList() };
        }

        public EdiscoveryArchiveReq UpdateArchiveData(EdiscoveryArchiveReq request)
        {
            // An unknown data source returns null and stores nothing.
            if (SeaMessagesHandler.DataSource(request?.datasourceId.ToString()) == null)
            {
                return null;
            }
            // Any rule already stored for the data source is replaced, so each data source keeps
            // at most one rule from this method.
            CommServe.ArchiveRules.Delete(r => r.datasourceId == request.datasourceId);
            return CommServe.ArchiveRules.Insert(request);
        }

        /// <summary>
        /// Follows the stored rule's subclientId; with no rule it looks up subclient 0.
        /// </summary>
        public CommServ.Subclient GetArchivingSubclientForRule(EdiscoveryArchiveReq request) => CommServe.Subclients.Find(CommServe.ArchiveRules.Find(request?.datasourceId ?? 0)?.subclientId ?? 0);

        /// <summary>
        /// Rules whose data source no longer exists are left out.
        /// </summary>
        public List<SEDataSource> GetArchAssociatedDatasources() => CommServe.ArchiveRules.Select(r => SeaMessagesHandler.DataSource(r.datasourceId.ToString())).Where(d => d != null).ToList();

        public EdiscoveryArchiveReq GetArchivingSubclientsInfo(int DatasourceId) => CommServe.ArchiveRules.Find(DatasourceId);

        // The rule of the data source that the subclient archives for, else the CommServe's default rule.
        public Dictionary<string, string> GetArchiveRule(int subClientId) => CommServe.ArchiveRules.FirstOrDefault(r => r.subclientId == subClientId)?.rule ?? CommServe.ArchiveRule;

        #endregion
    }
}
