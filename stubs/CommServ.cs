// Stand-in for the CommServe and its database: the users, user groups, clients, client groups,
// subclients, domains, commands, index roles, entities, SMTP settings, archive rule and job
// history that the web server reads, the rows that it keeps in the database (clouds, data
// sources and what the data cube keeps, events, the download center, review containers, work
// areas, content indexing tasks, downloads, async tasks, eDiscovery requests, collections, tasks,
// archive rules, audit rows) as typed in-memory tables, and a job manager. It starts from
// commcell.json beside it and keeps its changes in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using AppMsg;
using com.pelvevel.biz.sea;
using Dashboard;
using DM2ContentIndexingDataContract;

namespace Stubs
{
    public class Row
    {
        public int id;
    }

    // A table keyed by the row's int field named idField.
    public class Table<T> : IEnumerable<T> where T : class
    {
        private readonly List<T> rows = new List<T>();
        private readonly FieldInfo key;
        private int lastId;

        public Table(string idField = "id")
        {
            key = typeof(T).GetField(idField);
        }

        private int Id(T row) => (int)key.GetValue(row);

        public T Insert(T row)
        {
            lock (rows)
            {
                key.SetValue(row, Id(row) > 0 ? Id(row) : lastId + 1);
                lastId = Math.Max(lastId, Id(row));
                rows.Add(row);
            }
            return row;
        }

        public T Find(int id)
        {
            lock (rows) return rows.FirstOrDefault(r => Id(r) == id);
        }

        public bool Update(T row)
        {
            lock (rows)
            {
                int index = rows.FindIndex(r => Id(r) == Id(row));
                if (index >= 0) rows[index] = row;
                return index >= 0;
            }
        }

        // Puts the row in place of the row with its id, else adds it (with a new id when it has none).
        public T Put(T row)
        {
            lock (rows) return Update(row) ? row : Insert(row);
        }

        public int Delete(Predicate<T> match)
        {
            lock (rows) return rows.RemoveAll(match);
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (rows) return rows.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CommServ
    {
        public class User : Row
        {
            public string name, email, domain, token, secretKey;
            public Dictionary<string, string> prefs = new Dictionary<string, string>();
            public Guid guid;
            public int userType, localeId;
            public List<string> capabilities = new List<string>();
        }

        public class UserGroup : Row
        {
            public string name;
            public List<int> users = new List<int>(), groups = new List<int>();
        }

        public class Client : Row
        {
            public string name, hostName;
            public List<int> serverTypes = new List<int>(), crawlerTypes = new List<int>();
            public List<string> jdbcDrivers = new List<string>();
            public bool pseudo, archived;
            public string plan, subType;
            public Dictionary<string, string> eDiscoveryProps = new Dictionary<string, string>();
        }

        public class IndexRole : Row
        {
            public string name;
            public List<string> cores = new List<string>();
        }

        public class Subclient : Row
        {
            public int clientId;
            public string name;
            public Dictionary<string, string> properties = new Dictionary<string, string>();
        }

        public class Domain
        {
            public string domainName, serviceUserName, servicePassword;
            public bool secureLDAP;
        }

        public class Command : Row
        {
            public string name, entityType, capability;
        }

        public class ClientGroup : Row
        {
            public string name;
            public List<int> clients = new List<int>();
        }

        // A permission on an entity ("datasource", "handler", "report", "cvapp") given to a user or group.
        public class Permission : Row
        {
            public string entityType;
            public int entityId, userId, userGroupId, permission;
        }

        public class DownloadAudit : Row
        {
            public int userId;
            public string server, client, filePath, packageId, platformId, downloadType;
            public DateTime time = DateTime.UtcNow;
        }

        public class Audit : Row
        {
            public int entityType, entityId;
            public string action, userName;
            public DateTime time = DateTime.UtcNow;
        }

        public class Job : Row
        {
            public string jobType, entity, status, failureReason;
            public DateTime startTime, endTime;
        }

        private class Seed
        {
            public int commcellId, publicSharingUserId;
            public List<int> adminDeleteAppTypes = new List<int>();
            public List<Domain> domains = new List<Domain>();
            public List<Subclient> subclients = new List<Subclient>();
            public List<Command> commands = new List<Command>();
            public Dictionary<string, string> archiveRule = new Dictionary<string, string>();
            public MailServerDetails smtp;
            public List<User> users = new List<User>();
            public List<UserGroup> userGroups = new List<UserGroup>();
            public List<Client> clients = new List<Client>();
            public List<ClientGroup> clientGroups = new List<ClientGroup>();
            public List<IndexRole> roles = new List<IndexRole>();
            public List<Job> jobs = new List<Job>();
            public List<EntityDetails> entities = new List<EntityDetails>();
        }

        public static CommServ Instance { get; } = new CommServ(Path.Combine(AppContext.BaseDirectory, "commcell.json"));

        public readonly int CommcellId, PublicSharingUserId;
        public readonly List<int> AdminDeleteAppTypes;
        public readonly List<Domain> Domains;
        public readonly Dictionary<string, string> ArchiveRule, Profile = new Dictionary<string, string>();
        public readonly MailServerDetails Smtp;
        public readonly Table<User> Users = new Table<User>();
        public readonly Table<UserGroup> UserGroups = new Table<UserGroup>();
        public readonly Table<Client> Clients = new Table<Client>();
        public readonly Table<ClientGroup> ClientGroups = new Table<ClientGroup>();
        public readonly Table<Job> Jobs = new Table<Job>();
        public readonly Table<IndexRole> Roles = new Table<IndexRole>();
        public readonly Table<CloudInfo> Clouds = new Table<CloudInfo>("cloudId");
        public readonly Table<SEDataSource> DataSources = new Table<SEDataSource>("datasourceId");
        public readonly Table<SEHandler> Handlers = new Table<SEHandler>("handlerId");
        public readonly Table<SEConnectionProperty> Connections = new Table<SEConnectionProperty>("connectionId");
        public readonly Table<SEFederated> Federated = new Table<SEFederated>("federatedId");
        public readonly Table<SESearchView> SearchViews = new Table<SESearchView>("viewId");
        public readonly Table<SESearchView> ReportViews = new Table<SESearchView>("viewId");
        public readonly Table<EntityDetails> Entities = new Table<EntityDetails>("entityId");
        public readonly Table<AnalyticsJobRequest> AnalyticsJobs = new Table<AnalyticsJobRequest>("jobId");
        public readonly Table<Permission> Permissions = new Table<Permission>();
        public readonly Table<CvEvent> Events = new Table<CvEvent>("eventId");
        public readonly Table<DCPackage> Packages = new Table<DCPackage>("packageId");
        public readonly Table<DCLookupEntity> LookupEntities = new Table<DCLookupEntity>("entityId");
        public readonly Table<DCPackageRepository> Repositories = new Table<DCPackageRepository>("repositoryId");
        public readonly Table<DownloadAudit> DownloadAudits = new Table<DownloadAudit>();
        public readonly Table<Subclient> Subclients = new Table<Subclient>();
        public readonly Table<Command> Commands = new Table<Command>();
        public readonly Table<Container> Containers = new Table<Container>("containerId");
        public readonly Table<WARegisterSiteData> WorkAreas = new Table<WARegisterSiteData>("id");
        public readonly Table<CITaskMsgReq> CITasks = new Table<CITaskMsgReq>("taskId");
        public readonly Table<EDiscoveryActionReq> Requests = new Table<EDiscoveryActionReq>("requestId");
        public readonly Table<ApiMsg.InventoryInfo> Inventories = new Table<ApiMsg.InventoryInfo>("inventoryId");
        public readonly Table<WebReportMsg.EDiscoveryCreateTaskReq> Tasks = new Table<WebReportMsg.EDiscoveryCreateTaskReq>("taskId");
        public readonly Table<DM2ContentIndexingMsg.EdiscoveryArchiveReq> ArchiveRules = new Table<DM2ContentIndexingMsg.EdiscoveryArchiveReq>("datasourceId");
        public readonly Table<Audit> Audits = new Table<Audit>();
        public readonly Table<DownloadInfo> Downloads = new Table<DownloadInfo>("downloadId");
        public readonly Table<DM2ContentIndexingMsg.AsyncTaskReq> AsyncTasks = new Table<DM2ContentIndexingMsg.AsyncTaskReq>("jobId");

        public CommServ(string seedFile)
        {
            var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
            (CommcellId, PublicSharingUserId, AdminDeleteAppTypes, Domains, ArchiveRule) = (seed.commcellId, seed.publicSharingUserId, seed.adminDeleteAppTypes, seed.domains, seed.archiveRule);
            seed.subclients.ForEach(r => Subclients.Insert(r));
            seed.commands.ForEach(r => Commands.Insert(r));
            Smtp = seed.smtp;
            seed.users.ForEach(r => Users.Insert(r));
            seed.userGroups.ForEach(r => UserGroups.Insert(r));
            seed.clients.ForEach(r => Clients.Insert(r));
            seed.clientGroups.ForEach(r => ClientGroups.Insert(r));
            seed.roles.ForEach(r => Roles.Insert(r));
            seed.jobs.ForEach(r => Jobs.Insert(r));
            seed.entities.ForEach(r => Entities.Insert(r));
        }

        // The groups that hold the user, directly or through the groups nested in them.
        public List<UserGroup> GroupsOf(int userId)
        {
            var groups = UserGroups.Where(g => g.users.Contains(userId)).ToList();
            for (int added = groups.Count; added > 0;)
            {
                var parents = UserGroups.Where(g => !groups.Contains(g) && g.groups.Any(c => groups.Any(x => x.id == c))).ToList();
                groups.AddRange(parents);
                added = parents.Count;
            }
            return groups;
        }

        // Whether the user holds the permission (any, when 0) on the entity: every capability, or a
        // permission given to the user or to one of the user's groups.
        public bool HasPermission(int userId, string entityType, int entityId, int permission)
        {
            var groups = GroupsOf(userId).Select(g => g.id).ToList();
            return Users.Find(userId)?.capabilities.Contains("*") == true || Permissions.Any(p => p.entityType == entityType && p.entityId == entityId
                && (permission == 0 || p.permission == permission) && (p.userId == userId || groups.Contains(p.userGroupId)));
        }

        // Gives the users and groups their permission on the entity, or takes it (OperationDelete);
        // perPermission keeps each permission apart, else a user's or group's access is replaced whole.
        public void SetPermissions(string entityType, int entityId, IEnumerable<SecurityAssociation> associations, bool perPermission)
        {
            foreach (var a in associations ?? new List<SecurityAssociation>())
            {
                Permissions.Delete(p => p.entityType == entityType && p.entityId == entityId && p.userId == a.userId && p.userGroupId == a.userGroupId && (!perPermission || p.permission == a.permission));
                if (a.opType != CommonMsg.OperationType.OperationDelete)
                {
                    Permissions.Insert(new Permission { entityType = entityType, entityId = entityId, userId = a.userId, userGroupId = a.userGroupId, permission = a.permission });
                }
            }
        }

        // The CommServe's reply to a request message.
        public object ProcessMessage(object request, int userId)
        {
            return request switch
            {
                EVGuiMsg.FASTCloudListReq => new EVGuiMsg.FASTCloudListResp { clouds = Clouds.ToList() },
                _ => throw new GALLANIX.WebServer.Handlers.HandlerException(System.Net.HttpStatusCode.BadRequest, $"The CommServe does not answer {request?.GetType().Name}.", 1)
            };
        }

        // Runs work as a job: the job gets an id, its type, entity, start and end times and a status.
        // With ended, the work runs in the background: the job answers Running, and ended is called
        // when the work ends. A job killed meanwhile stays Killed.
        public Job RunJob(string jobType, string entity, Action<Job> work, Action<Job> ended = null)
        {
            var job = Jobs.Insert(new Job { jobType = jobType, entity = entity, status = "Running", startTime = DateTime.UtcNow });
            void Run()
            {
                string status = "Completed", reason = null;
                try
                {
                    work(job);
                }
                catch (Exception e)
                {
                    (status, reason) = ("Failed", e.Message);
                }
                lock (job)
                {
                    if (job.status == "Running") (job.status, job.failureReason, job.endTime) = (status, reason, DateTime.UtcNow);
                }
                ended?.Invoke(job);
            }
            if (ended == null) Run(); else System.Threading.Tasks.Task.Run(Run);
            return job;
        }

        // Marks a running job Killed; false when it does not run.
        public bool Kill(Job job)
        {
            lock (job)
            {
                if (job.status != "Running") return false;
                (job.status, job.endTime) = ("Killed", DateTime.UtcNow);
                return true;
            }
        }
    }
}
