/*
 * Manages index-server clouds in CommServ.Clouds: creating, updating, reconfiguring and deleting
 * them, adding or removing roles and nodes, listing candidate clients and laptop backup jobs,
 * syncing data-source schemas to index cores, and starting scale jobs. Configure is the shared
 * path for creation, reconfiguration, role adds and node changes. It resolves nodes to clients and
 * roles to role records, rewrites the cloud's lists and creates the cores those roles need through
 * IndexServer. cloud.cores tracks these cores, and they are deleted when the cloud or their last
 * role goes. Errors use code 1 for missing input, 2 for not found, 3 for a name clash and 4 or 5
 * for a bad role or node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AppMsg;
using com.pelvevel.biz.sea;
using CommonMsg;
using JobManagerMsg;
using Stubs;

namespace GALLANIX.WebServer.Handlers
{
    public class DM2CloudOperations
    {
        private static CommServ CommServe => CommServ.Instance;

        public CloudResp CreateCloud(CloudInfo reqObj, int userId, int localeId)
        {
            if (string.IsNullOrWhiteSpace(reqObj?.cloudName))
            {
                return Error(1, "The cloud name is missing.");
            }
            // The name check is case-insensitive, and passing id 0 makes every stored cloud count.
            if (NameTaken(reqObj.cloudName, 0))
            {
                return Error(3, $"A cloud named [{reqObj.cloudName}] already exists.");
            }
            // Node, role and core lists start empty so that Configure can fill them. The cloud is
            // inserted only after Configure's checks pass, so a failed request leaves no record.
            var cloud = new CloudInfo { cloudName = reqObj.cloudName, serverType = reqObj.serverType, properties = reqObj.properties ?? new Dictionary<string, string>(), nodes = new List<CloudNode>(), roles = new List<CloudRole>(), cores = new List<string>() };
            return Configure(cloud, reqObj.nodes, reqObj.roles, true);
        }

        public CloudResp UpdateCloud(CloudInfo reqObj, int userId, int localeId)
        {
            var cloud = Find(reqObj?.cloudId ?? 0);
            if (cloud == null)
            {
                return NotFound(reqObj?.cloudId ?? 0);
            }
            // The name check skips this cloud's own id, so keeping the same name is allowed.
            if (!string.IsNullOrWhiteSpace(reqObj.cloudName) && NameTaken(reqObj.cloudName, cloud.cloudId))
            {
                return Error(3, $"A cloud named [{reqObj.cloudName}] already exists.");
            }
            // A blank name or a serverType of 0 or less keeps the current value. Properties are
            // merged key by key and never removed. Nodes and roles are left alone here.
            cloud.cloudName = string.IsNullOrWhiteSpace(reqObj.cloudName) ? cloud.cloudName : reqObj.cloudName;
            cloud.serverType = reqObj.serverType > 0 ? reqObj.serverType : cloud.serverType;
            foreach (var property in reqObj.properties ?? new Dictionary<string, string>())
            {
                cloud.properties[property.Key] = property.Value;
            }
            return new CloudResp { cloudId = cloud.cloudId, cloud = cloud };
        }

        public CloudResp ReConfigureCloud(CloudInfo reqObj, int userId, int localeId)
        {
            var cloud = Find(reqObj?.cloudId ?? 0);
            // A null list keeps the cloud's current one, which is then resolved again. Configure
            // only adds cores, so cores of roles dropped here stay on the cloud.
            return cloud == null ? NotFound(reqObj?.cloudId ?? 0) : Configure(cloud, reqObj.nodes ?? cloud.nodes, reqObj.roles ?? cloud.roles, false);
        }

        public CloudResp DeleteCloud(CloudInfo reqObj, int userId, int localeId)
        {
            var cloud = Find(reqObj?.cloudId ?? 0);
            if (cloud == null)
            {
                return NotFound(reqObj?.cloudId ?? 0);
            }
            // The cloud's cores are deleted on the index server before the cloud record itself is
            // removed.
            cloud.cores.ForEach(core => IndexServer.Instance.DeleteCore(cloud.cloudId, core));
            CommServe.Clouds.Delete(c => c.cloudId == cloud.cloudId);
            return new CloudResp { cloudId = cloud.cloudId };
        }

        public CloudResp UpdateRole(RoleOperation reqObj, int userId, int localeId)
        {
            var cloud = Find(reqObj?.cloudId ?? 0);
            if (cloud == null)
            {
                return NotFound(reqObj?.cloudId ?? 0);
            }
            // The role is matched by id or by name.
            var role = reqObj.role == null ? null : CommServe.Roles.FirstOrDefault(r => r.id == reqObj.role.roleId || r.name == reqObj.role.roleName);
            bool assigned = role != null && cloud.roles.Any(r => r.roleId == role.id);
            if (reqObj.opType == OperationType.OperationAdd && role != null && !assigned)
            {
                // An add goes through Configure with the new role appended; Configure fills in its
                // name and creates its cores.
                return Configure(cloud, cloud.nodes, cloud.roles.Append(new CloudRole { roleId = role.id }).ToList(), false);
            }
            if (reqObj.opType == OperationType.OperationDelete && assigned)
            {
                cloud.roles.RemoveAll(r => r.roleId == role.id);
                // Only cores that no remaining role still needs are deleted. With roles A holding
                // c1 and c2 and B holding c2, removing A deletes c1 only.
                var kept = cloud.roles.SelectMany(r => CommServe.Roles.Find(r.roleId).cores);
                foreach (var core in role.cores.Except(kept))
                {
                    IndexServer.Instance.DeleteCore(cloud.cloudId, core);
                    cloud.cores.Remove(core);
                }
                return new CloudResp { cloudId = cloud.cloudId, cloud = cloud };
            }
            // An unknown role, adding an assigned role or removing an unassigned one all end here.
            return Error(4, $"The role can't be {(reqObj.opType == OperationType.OperationAdd ? "added to" : "removed from")} cloud [{cloud.cloudName}].");
        }

        public CloudResp UpdateNode(NodeOperation reqObj, int userId, int localeId)
        {
            var cloud = Find(reqObj?.cloudId ?? 0);
            if (cloud == null)
            {
                return NotFound(reqObj?.cloudId ?? 0);
            }
            // The work is done on a copy, so the cloud's nodes change only if Configure accepts
            // the new list.
            var nodes = cloud.nodes.ToList();
            var node = reqObj.node == null ? null : nodes.FirstOrDefault(n => n.clientId == reqObj.node.clientId || n.clientName == reqObj.node.clientName);
            if (reqObj.opType == OperationType.OperationAdd && node == null && reqObj.node != null)
            {
                nodes.Add(reqObj.node);
            }
            else if (reqObj.opType == OperationType.OperationDelete && node != null)
            {
                nodes.Remove(node);
            }
            else if (reqObj.opType == OperationType.OperationModify && node != null)
            {
                // A modify keeps the clientId and takes the new port only when positive and the
                // directory only when not null. The dropped clientName is filled in again by
                // Configure, which resolves the node by id.
                nodes[nodes.IndexOf(node)] = new CloudNode { clientId = node.clientId, port = reqObj.node.port > 0 ? reqObj.node.port : node.port, indexDirectory = reqObj.node.indexDirectory ?? node.indexDirectory };
            }
            else
            {
                return Error(5, $"The node can't be {reqObj.opType switch { OperationType.OperationAdd => "added to", OperationType.OperationDelete => "removed from", _ => "changed on" }} cloud [{cloud.cloudName}].");
            }
            // Configure also calls CreateCore again for every role core.
            return Configure(cloud, nodes, cloud.roles, false);
        }

        public List<CloudClient> GetCloudClients(int serverType, bool includeConfigured, int userId, int localeId)
        {
            // A lookup from client id to the clouds that have it as a node. A missing key yields
            // an empty sequence, so cloudId below becomes 0 for unconfigured clients.
            var configured = CommServe.Clouds.SelectMany(c => c.nodes.Select(n => (n.clientId, c.cloudId))).ToLookup(n => n.clientId, n => n.cloudId);
            // Only clients supporting the server type are listed; clients already in a cloud are
            // left out unless includeConfigured is set.
            return CommServe.Clients.Where(c => c.serverTypes.Contains(serverType) && (includeConfigured || !configured.Contains(c.id)))
                .Select(c => new CloudClient { clientId = c.id, clientName = c.name, hostName = c.hostName, cloudId = configured[c.id].FirstOrDefault() }).ToList();
        }

        public JobListResp GetCloudLaptopBackupHistory(int clientId, int numDays, SortDir sortDirection, int pageSize, int offset, int commcellId, bool includeSynthFull, int userId, int localeId)
        {
            var client = CommServe.Clients.Find(clientId);
            if (client == null)
            {
                return new JobListResp { errorCode = 2, errorMessage = $"Client [{clientId}] does not exist.", jobs = new List<JobSummary>() };
            }
            var since = DateTime.UtcNow.AddDays(-numDays);
            // These are jobs whose entity equals the client's name, of type Backup, plus Synthetic
            // Full when requested, started within the last numDays days of UTC time.
            var jobs = CommServe.Jobs.Where(j => j.entity == client.name && (j.jobType == "Backup" || (includeSynthFull && j.jobType == "Synthetic Full")) && j.startTime >= since);
            jobs = sortDirection == SortDir.DESC ? jobs.OrderByDescending(j => j.startTime) : jobs.OrderBy(j => j.startTime);
            // The total counts every match before paging. The page then skips offset jobs and
            // takes pageSize, so a pageSize of 0 returns no jobs.
            return new JobListResp
            {
                totalRecordsWithoutPaging = jobs.Count(),
                jobs = jobs.Skip(offset).Take(pageSize).Select(j => new JobSummary { jobId = j.id, jobType = j.jobType, status = j.status, clientName = j.entity, startTime = j.startTime, endTime = j.endTime }).ToList()
            };
        }

        public SchemaSyncResp SyncSchemaByDSId(int datasourceId, int userId, bool forceSync)
        {
            var dataSource = CommServe.DataSources.Find(datasourceId);
            return PushSchema(dataSource, dataSource?.cloudId ?? 0, forceSync, $"Data source [{datasourceId}] does not exist.");
        }

        public SchemaSyncResp SyncSchema(int cloudId, string collection, int userId, bool forceSync)
        {
            // The data source is the one whose core name equals the collection on that cloud.
            var dataSource = CommServe.DataSources.FirstOrDefault(d => d.cloudId == cloudId && d.coreName == collection);
            return PushSchema(dataSource, cloudId, forceSync, $"Cloud [{cloudId}] has no collection [{collection}].");
        }

        public SchemaSyncResp DevSyncSchema(int datasourceId, string host, int userId)
        {
            var dataSource = CommServe.DataSources.Find(datasourceId);
            // The cloud is found by matching a node's port and its client's host name or resolved
            // address against the URL. A URL without a port gets the scheme's default port. DNS is
            // queried per node checked. The data source's own cloudId is not used.
            var cloud = Uri.TryCreate(host, UriKind.Absolute, out var url) ? CommServe.Clouds.FirstOrDefault(c => c.nodes.Any(n => n.port == url.Port && Addresses(CommServe.Clients.Find(n.clientId)?.hostName).Contains(url.Host))) : null;
            return cloud == null ? new SchemaSyncResp { errorCode = 2, errorMessage = $"No index server listens at [{host}]." }
                : PushSchema(dataSource, cloud.cloudId, true, $"Data source [{datasourceId}] does not exist.");
        }

        public CloudResp ConfigureClusterIndexServer(IndexServerInfo reqObj, int userId, int localeId)
        {
            // The node-count check is the only step beyond CreateCloud.
            if (reqObj?.nodes == null || reqObj.nodes.Count == 0)
            {
                return Error(1, "A clustered index server needs at least one node.");
            }
            return CreateCloud(reqObj, userId, localeId);
        }

        public JobStartResp ScaleIndexOperation(string indexServerClientName, string nodeClientName, int userId, int localeId)
        {
            var cloud = CommServe.Clouds.FirstOrDefault(c => string.Equals(c.cloudName, indexServerClientName, StringComparison.OrdinalIgnoreCase));
            if (cloud == null)
            {
                return new JobStartResp { errorCode = 2, errorMessage = $"Index server [{indexServerClientName}] does not exist." };
            }
            // A node name of "0" stands for the whole index server; any other name must be one of
            // the cloud's nodes, compared case-insensitively.
            if (nodeClientName != "0" && !cloud.nodes.Any(n => string.Equals(n.clientName, nodeClientName, StringComparison.OrdinalIgnoreCase)))
            {
                return new JobStartResp { errorCode = 2, errorMessage = $"Index server [{indexServerClientName}] has no node [{nodeClientName}]." };
            }
            // The node only goes into the job's target name. The job itself optimizes every core
            // of the cloud that IndexServer returns, and skips cores it does not find.
            var job = CommServe.RunJob("Index Scale", nodeClientName == "0" ? cloud.cloudName : cloud.cloudName + "/" + nodeClientName,
                j => cloud.cores.ForEach(core => IndexServer.Instance.GetCore(cloud.cloudId, core)?.Optimize()));
            return new JobStartResp { jobId = job.id };
        }

        // Checks the nodes and roles, applies them to the cloud and makes the cores that its roles
        // need and that are missing.
        private static CloudResp Configure(CloudInfo cloud, List<CloudNode> nodes, List<CloudRole> roles, bool create)
        {
            // Each node is matched to a client by id or name.
            var clients = (nodes ?? new List<CloudNode>()).Select(n => (node: n, client: CommServe.Clients.FirstOrDefault(c => c.id == n.clientId || c.name == n.clientName))).ToList();
            // When every client resolves, FirstOrDefault yields a default tuple whose node is
            // null, so the check passes. All checks happen before any change, so a failure leaves
            // the cloud as it was.
            var missingClient = clients.FirstOrDefault(c => c.client == null).node;
            if (missingClient != null)
            {
                return Error(4, $"Client [{missingClient.clientName ?? missingClient.clientId.ToString()}] does not exist.");
            }
            var indexRoles = (roles ?? new List<CloudRole>()).Select(r => (role: r, row: CommServe.Roles.FirstOrDefault(x => x.id == r.roleId || x.name == r.roleName))).ToList();
            var missingRole = indexRoles.FirstOrDefault(r => r.row == null).role;
            if (missingRole != null)
            {
                return Error(4, $"Role [{missingRole.roleName ?? missingRole.roleId.ToString()}] does not exist.");
            }
            // Stored nodes take the client's own id and name, with port and directory from the
            // request; roles likewise take the record's id and name.
            cloud.nodes = clients.Select(c => new CloudNode { clientId = c.client.id, clientName = c.client.name, port = c.node.port, indexDirectory = c.node.indexDirectory }).ToList();
            cloud.roles = indexRoles.Select(r => new CloudRole { roleId = r.row.id, roleName = r.row.name }).ToList();
            if (create)
            {
                // On creation the cloud is inserted before CreateCore is called with its cloudId.
                CommServe.Clouds.Insert(cloud);
            }
            // Cores shared by several roles are created once and added to cloud.cores only once.
            foreach (var core in indexRoles.SelectMany(r => r.row.cores).Distinct())
            {
                IndexServer.Instance.CreateCore(cloud.cloudId, core);
                if (!cloud.cores.Contains(core)) cloud.cores.Add(core);
            }
            return new CloudResp { cloudId = cloud.cloudId, cloud = cloud };
        }

        // Pushes the data source's schema fields to its core on the cloud and says which changed.
        private static SchemaSyncResp PushSchema(SEDataSource dataSource, int cloudId, bool forceSync, string missing)
        {
            var core = dataSource == null ? null : IndexServer.Instance.GetCore(cloudId, dataSource.coreName);
            if (core == null)
            {
                return new SchemaSyncResp { errorCode = 2, errorMessage = dataSource == null ? missing : $"Core [{dataSource.coreName}] does not exist on cloud [{cloudId}]." };
            }
            // A field counts as changed when the core lacks it or when the JSON of the two
            // differs.
            var changed = dataSource.fields.Where(f => !core.Schema.TryGetValue(f.name, out var field) || JsonSerializer.Serialize(field, Fields) != JsonSerializer.Serialize(f, Fields)).Select(f => f.name).ToList();
            // Without changes and without force, nothing is written and only the empty list is
            // reported.
            if (changed.Count == 0 && !forceSync)
            {
                return new SchemaSyncResp { changedFields = changed };
            }
            // Every field of the data source is written, not only the changed ones, as a JSON
            // copy, so the core does not share objects with the data source. Core fields missing
            // from the data source stay.
            dataSource.fields.ForEach(f => core.Schema[f.name] = JsonSerializer.Deserialize<SchemaField>(JsonSerializer.Serialize(f, Fields), Fields));
            return new SchemaSyncResp { synced = true, changedFields = changed };
        }

        /// <summary>
        /// IncludeFields lets public fields take part in both comparison and copying.
        /// </summary>
        private static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true };

        private static IEnumerable<string> Addresses(string hostName)
        {
            try
            {
                // The resolved addresses plus the name itself, so a URL that uses either one
                // matches.
                return Dns.GetHostAddresses(hostName ?? string.Empty).Select(a => a.ToString()).Append(hostName);
            }
            catch (SocketException)
            {
                // If resolution fails, only the name is matched.
                return new[] { hostName };
            }
        }

        private static CloudInfo Find(int cloudId) => CommServe.Clouds.Find(cloudId);

        private static bool NameTaken(string name, int cloudId) => CommServe.Clouds.Any(c => c.cloudId != cloudId && string.Equals(c.cloudName, name, StringComparison.OrdinalIgnoreCase));

        private static CloudResp NotFound(int cloudId) => Error(2, $"Cloud [{cloudId}] does not exist.");

        private static CloudResp Error(int errorCode, string errorMessage) => new CloudResp { errorCode = errorCode, errorMessage = errorMessage };
    }
}
