/*
 * Drives the cloud endpoints end to end through an admin HttpClient built from a
 * WebApplicationFactory shared by the whole class. Each test then checks both the JSON reply and
 * the state left in the Stubs singletons IndexServer and CommServ. Most tests build their own
 * cloud through Create, which posts to cloud/create with a GUID-suffixed name and fails at once
 * unless errorCode is 0. The server and the singletons live for all tests in the class, so the
 * unique names keep tests apart. Steps within a test run in order, and later assertions depend on
 * the state that earlier calls left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Stubs;
using com.pelvevel.biz.sea;
using Xunit;

namespace WebServer.Tests
{
    public class CloudOperationsTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// xUnit makes a new instance per test, but the factory this client comes from is the
        /// shared class fixture, so server state carries over between tests.
        /// </summary>
        private readonly HttpClient admin;

        public CloudOperationsTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
        }

        /// <summary>
        /// Flattens an array property into strings, keeping array order for the order-sensitive
        /// Assert.Equal calls. With a null field each element must itself be a string. Otherwise
        /// the named property is read with ToString, so a numeric port 20200 comes back as "20200".
        /// </summary>
        private static string[] Names(JsonElement cloud, string list, string field) => cloud.GetProperty(list).EnumerateArray().Select(e => field == null ? e.GetString() : e.GetProperty(field).ToString()).ToArray();

        /// <summary>
        /// Always sends serverType 1. roles is typed object so callers can pass an empty object
        /// array, and nodes may be empty, which gives a cloud with no nodes.
        /// </summary>
        private async Task<JsonElement> Create(object roles, params object[] nodes)
        {
            var resp = await this.admin.Post("cloud/create", new { cloudName = "cloud-" + Guid.NewGuid(), serverType = 1, nodes, roles });
            Assert.Equal(0, resp.Int("errorCode"));
            return resp.GetProperty("cloud");
        }

        [Fact]
        public async Task CloudLifecycle()
        {
            // The role is given by name and the node by client name. The checks below expect the
            // server to resolve both: the role yields the cores exchangeindex then
            // exchangeattachments, and fileserver01 becomes clientId 3.
            var first = await Create(new[] { new { roleName = "ExchangeIndex" } }, new { clientName = "fileserver01", port = 20100 });
            // Only this cloud's id and name are used later, as the target of the clashing rename.
            var second = await Create(new[] { new { roleId = 1 } });
            int id = first.Int("cloudId");
            Assert.NotEqual(id, second.Int("cloudId"));
            Assert.Equal(new[] { "exchangeindex", "exchangeattachments" }, Names(first, "cores", null));
            Assert.Equal(3, first.GetProperty("nodes")[0].Int("clientId"));
            // The core must exist in the IndexServer stub itself, not only be listed in the reply.
            Assert.NotNull(IndexServer.Instance.GetCore(id, "exchangeindex"));

            // Reusing the first cloud's name in upper case is expected to give code 3. The rename
            // to the second cloud's name below gets the same code, so name clashes are expected to
            // be caught regardless of case.
            var taken = await this.admin.Post("cloud/create", new { cloudName = first.Str("cloudName").ToUpper() });
            Assert.Equal(3, taken.Int("errorCode"));

            // The reply is expected to carry back both the new serverType 5 and the properties
            // entry memory = 16g.
            var modified = await this.admin.Post("cloud/modify", new { cloudId = id, serverType = 5, properties = new { memory = "16g" } });
            Assert.Equal(5, modified.GetProperty("cloud").Int("serverType"));
            Assert.Equal("16g", modified.GetProperty("cloud").GetProperty("properties").Str("memory"));
            var renamed = await this.admin.Post("cloud/modify", new { cloudId = id, cloudName = second.Str("cloudName") });
            Assert.Equal(3, renamed.Int("errorCode"));

            // Dropping a core straight from the stub and then calling reconfigure checks that
            // reconfigure recreates the cores the cloud's roles call for.
            IndexServer.Instance.DeleteCore(id, "exchangeattachments");
            await this.admin.Post("cloud/reconfigure", new { cloudId = id });
            Assert.NotNull(IndexServer.Instance.GetCore(id, "exchangeattachments"));

            // After delete, the cloud's cores are gone from the stub, and each of the three cloud
            // routes given the old id answers code 2.
            Assert.Equal(0, (await this.admin.Post("cloud/delete", new { cloudId = id })).Int("errorCode"));
            Assert.Null(IndexServer.Instance.GetCore(id, "exchangeindex"));
            foreach (var route in new[] { "cloud/modify", "cloud/reconfigure", "cloud/delete" })
            {
                Assert.Equal(2, (await this.admin.Post(route, new { cloudId = id })).Int("errorCode"));
            }
        }

        [Fact]
        public async Task RoleUpdateAddsAndRemovesRolesWithTheirCores()
        {
            // The cloud starts with role 1, whose core is systemdefault. opType 1 adds
            // FileSystemIndex, appending its fsindex core. opType 2 then removes role 1 together
            // with systemdefault. Removing role 1 a second time is expected to give code 4.
            var cloud = await Create(new[] { new { roleId = 1 } });
            int id = cloud.Int("cloudId");
            var added = await this.admin.Post("cloud/role/update", new { cloudId = id, opType = 1, role = new { roleName = "FileSystemIndex" } });
            Assert.Equal(new[] { "systemdefault", "fsindex" }, Names(added.GetProperty("cloud"), "cores", null));
            var removed = await this.admin.Post("cloud/role/update", new { cloudId = id, opType = 2, role = new { roleId = 1 } });
            Assert.Equal(new[] { "FileSystemIndex" }, Names(removed.GetProperty("cloud"), "roles", "roleName"));
            Assert.Null(IndexServer.Instance.GetCore(id, "systemdefault"));
            var again = await this.admin.Post("cloud/role/update", new { cloudId = id, opType = 2, role = new { roleId = 1 } });
            Assert.Equal(4, again.Int("errorCode"));
        }

        [Fact]
        public async Task NodeUpdateAddsChangesAndRemovesNodes()
        {
            // The cloud starts with client 2 at port 20200, and the name check after the add
            // expects that client to be named commserve.
            var cloud = await Create(new object[0], new { clientId = 2, port = 20200 });
            int id = cloud.Int("cloudId");
            var added = await this.admin.Post("cloud/node/update", new { cloudId = id, opType = 1, node = new { clientName = "mailserver01", port = 20201 } });
            Assert.Equal(new[] { "commserve", "mailserver01" }, Names(added.GetProperty("cloud"), "nodes", "clientName"));
            // opType 3 changes client 4's port to 20202. The port list shows this is the
            // mailserver01 node added just before, while client 2 keeps 20200.
            var changed = await this.admin.Post("cloud/node/update", new { cloudId = id, opType = 3, node = new { clientId = 4, port = 20202 } });
            Assert.Equal(new[] { "20200", "20202" }, Names(changed.GetProperty("cloud"), "nodes", "port"));
            // Removing client 2 leaves only mailserver01. Adding an unknown client name gives code
            // 4, and removing client 2 again, now absent, gives code 5.
            var removed = await this.admin.Post("cloud/node/update", new { cloudId = id, opType = 2, node = new { clientId = 2 } });
            Assert.Equal(new[] { "mailserver01" }, Names(removed.GetProperty("cloud"), "nodes", "clientName"));
            var unknown = await this.admin.Post("cloud/node/update", new { cloudId = id, opType = 1, node = new { clientName = "nosuchclient" } });
            Assert.Equal(4, unknown.Int("errorCode"));
            var absent = await this.admin.Post("cloud/node/update", new { cloudId = id, opType = 2, node = new { clientId = 2 } });
            Assert.Equal(5, absent.Int("errorCode"));
        }

        [Fact]
        public async Task CloudClientsLeaveConfiguredOnesOutUnlessAsked()
        {
            // The new client is inserted directly into the CommServ stub with server type 7. The
            // single-element check holds only while it is the only unconfigured type-7 client.
            var client = CommServ.Instance.Clients.Insert(new CommServ.Client { name = "node-" + Guid.NewGuid(), serverTypes = { 7 } });
            var free = await this.admin.Get("cloud/clients/7");
            Assert.Equal(new[] { client.name }, free.EnumerateArray().Select(c => c.Str("clientName")));
            // Once the client is a node of a cloud, it drops out of the default listing.
            // includeConfigured=true brings it back, tagged with that cloud's id.
            var cloud = await Create(new object[0], new { clientId = client.id });
            Assert.Equal(0, (await this.admin.Get("cloud/clients/7")).GetArrayLength());
            var all = await this.admin.Get("cloud/clients/7?includeConfigured=true");
            Assert.Equal(cloud.Int("cloudId"), all[0].Int("cloudId"));
        }

        [Fact]
        public async Task LaptopBackupHistoryIsFilteredSortedAndPaged()
        {
            var laptop = CommServ.Instance.Clients.Insert(new CommServ.Client { name = "laptop-" + Guid.NewGuid() });
            // Five jobs, started 1, 2, 3, 40 and 1 days ago. With numDays=30 the 40-day backup
            // falls outside the window and the restore is not counted, leaving 3 records.
            foreach (var (type, days) in new[] { ("Backup", 1), ("Synthetic Full", 2), ("Backup", 3), ("Backup", 40), ("Restore", 1) })
            {
                CommServ.Instance.Jobs.Insert(new CommServ.Job { jobType = type, entity = laptop.name, status = "Completed", startTime = DateTime.UtcNow.AddDays(-days) });
            }
            string url = $"cloud/laptop/client/{laptop.id}/backup?numDays=30";
            var all = await this.admin.Get(url);
            Assert.Equal(3, all.Int("totalRecordsWithoutPaging"));
            // Backup, Synthetic Full, Backup reads the same in both directions, so this check does
            // not fix the sort order. It only fixes the set and the middle record.
            Assert.Equal(new[] { "Backup", "Synthetic Full", "Backup" }, Names(all, "jobs", "jobType").Reverse());
            // With pageSize 1 and offset 1, the page holds the middle of the three records, the
            // 2-day Synthetic Full, whichever way they are sorted.
            var page = await this.admin.Get(url + "&sortDirection=DESC&pageSize=1&offset=1");
            Assert.Equal(new[] { "Synthetic Full" }, Names(page, "jobs", "jobType"));
            var noSynth = await this.admin.Get(url + "&includeSynthFull=false");
            Assert.Equal(new[] { "Backup", "Backup" }, Names(noSynth, "jobs", "jobType"));
            // A client id absent from the stub gives code 2.
            var unknown = await this.admin.Get("cloud/laptop/client/999999/backup");
            Assert.Equal(2, unknown.Int("errorCode"));
        }

        [Fact]
        public async Task SchemaSyncPushesChangedFieldsOnly()
        {
            // The node port 20300 matters below: the internal sync locates the node by URL.
            var cloud = await Create(new[] { new { roleName = "DataAnalytics" } }, new { clientName = "commserve", port = 20300 });
            int id = cloud.Int("cloudId");
            // The data source is inserted straight into the CommServ stub and bound to this
            // cloud's dataanalytics core, with the fields subject (no type given) and size
            // (plong).
            var dataSource = CommServ.Instance.DataSources.Insert(new SEDataSource { datasourceName = "ds", cloudId = id, coreName = "dataanalytics", properties = new Dictionary<string, string>(), fields = new List<SchemaField> { new SchemaField { name = "subject" }, new SchemaField { name = "size", type = "plong" } } });
            // The first sync by data source id pushes both fields, and the stub core's schema then
            // holds size as plong.
            var first = await this.admin.PostAsync($"cloud/schema/sync/{dataSource.datasourceId}", null).Json();
            Assert.True(first.GetProperty("synced").GetBoolean());
            Assert.Equal(new[] { "subject", "size" }, Names(first, "changedFields", null));
            Assert.Equal("plong", IndexServer.Instance.GetCore(id, "dataanalytics").Schema["size"].type);
            // A second sync, here by cloud id and core name, reports synced false with nothing
            // changed. So a sync compares fields with the core before pushing.
            var unchanged = await this.admin.Get($"cloud/schema/sync/{id}/dataanalytics");
            Assert.False(unchanged.GetProperty("synced").GetBoolean());
            // Changing size to pint through the object returned by Insert is expected to make size
            // the only changed field on the next sync.
            dataSource.fields[1].type = "pint";
            var changed = await this.admin.Get($"cloud/schema/sync/{id}/dataanalytics");
            Assert.Equal(new[] { "size" }, Names(changed, "changedFields", null));
            var forced = await this.admin.PostAsync($"cloud/schema/sync/{dataSource.datasourceId}?forceSync=true", null).Json();
            Assert.True(forced.GetProperty("synced").GetBoolean());
            // The internal route picks the node by URL. Port 20300 is the cloud's node and syncs;
            // 20399 matches no node and gives code 2, as does an unknown core name.
            var internalSync = await this.admin.Get($"cloud/internal/schema/sync/{dataSource.datasourceId}?url=http://127.0.0.1:20300");
            Assert.True(internalSync.GetProperty("synced").GetBoolean());
            var nobody = await this.admin.Get($"cloud/internal/schema/sync/{dataSource.datasourceId}?url=http://127.0.0.1:20399");
            Assert.Equal(2, nobody.Int("errorCode"));
            Assert.Equal(2, (await this.admin.Get($"cloud/schema/sync/{id}/nosuchcore")).Int("errorCode"));
        }

        [Fact]
        public async Task ConfigureMakesAClusteredIndexServer()
        {
            string name = "cluster-" + Guid.NewGuid();
            // Takes the same body shape as cloud/create. Clients 2 and 3 come back as commserve
            // and fileserver01, and role 1's systemdefault core exists in the stub. A body with a
            // name and no nodes gives code 1.
            var resp = await this.admin.Post("indexserver/configure", new { cloudName = name, serverType = 1, nodes = new[] { new { clientId = 2, port = 20400 }, new { clientId = 3, port = 20401 } }, roles = new[] { new { roleId = 1 } } });
            var cloud = resp.GetProperty("cloud");
            Assert.Equal(new[] { "commserve", "fileserver01" }, Names(cloud, "nodes", "clientName"));
            Assert.NotNull(IndexServer.Instance.GetCore(cloud.Int("cloudId"), "systemdefault"));
            var noNodes = await this.admin.Post("indexserver/configure", new { cloudName = name + "-2" });
            Assert.Equal(1, noNodes.Int("errorCode"));
        }

        [Fact]
        public async Task ScaleIndexStartsAJob()
        {
            var cloud = await Create(new[] { new { roleId = 1 } }, new { clientName = "fileserver01", port = 20500 });
            string name = cloud.Str("cloudName");
            // StartJob on the whole index server returns a job id that is found in the CommServ
            // job stub, recorded against the cloud name with status Completed.
            var all = await this.admin.PostAsync($"Cloud/IndexServer/{name}/Action/StartJob", null).Json();
            var job = CommServ.Instance.Jobs.Find(all.Int("jobId"));
            Assert.Equal((name, "Completed"), (job.entity, job.status));
            // The per-node route for a node of the cloud yields a later job id. mailserver01,
            // which is not in this cloud, and an unknown server name both give code 2.
            var node = await this.admin.PostAsync($"Cloud/IndexServer/{name}/fileserver01/Action/StartJob", null).Json();
            Assert.True(node.Int("jobId") > job.id);
            foreach (var url in new[] { $"Cloud/IndexServer/{name}/mailserver01/Action/StartJob", "Cloud/IndexServer/nosuchserver/Action/StartJob" })
            {
                Assert.Equal(2, (await this.admin.PostAsync(url, null).Json()).Int("errorCode"));
            }
        }
    }
}
