/*
 * Tests for the eDiscovery endpoints build a data source from a temp folder in Source, then
 * exercise collections, tasks and archiving against it. Collections (inventories) gain and lose
 * assets, are shared with the reviewer through a security association, and leave an audit trail in
 * the order of the actions taken. Tasks filter the crawled documents, tag them and run export,
 * process and workflow jobs. Archiving sets a rule by age and size and checks which file it
 * removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    public class EdiscoveryCollectionsTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin, reviewer;

        public EdiscoveryCollectionsTests(WebApplicationFactory<Program> factory)
        {
            (this.admin, this.reviewer) = (factory.Client(Api.Admin), factory.Client(Api.Reviewer));
        }

        // A client with a data source crawled from a folder: e1 names an e-mail address; old.bin is a year old.
        private async Task<(int client, int ds, string folder)> Source()
        {
            // One Guid-suffixed name serves the folder, cloud, client and data source alike, and
            // later finds the inventory in listings.
            string name = "ec-" + Guid.NewGuid(), folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
            // The CSV holds a header row and two rows whose ids, e1 and e2, become the documents
            // browsed and searched below.
            File.WriteAllText(Path.Combine(folder, "a.csv"), "id,title\ne1,Contract bob@beta.test\ne2,Budget");
            // 20000 bytes is about 19.5 KB and 400 days exceeds 365, so this file meets the
            // archive rule's minimum size and age, while a.csv meets neither.
            File.WriteAllBytes(Path.Combine(folder, "old.bin"), new byte[20000]);
            File.SetLastWriteTimeUtc(Path.Combine(folder, "old.bin"), DateTime.UtcNow.AddDays(-400));
            // The order matters: the data source needs both the client id and the cloud id created
            // first.
            int cloudId = (await this.admin.Post("cloud/create", new { cloudName = name })).Int("cloudId");
            int client = (await this.admin.Post("EDiscoveryClients/Clients", new { clientName = name })).Int("clientId");
            int ds = (await this.admin.Post("EDiscoveryClients/Datasources", new { clientId = client, datasourceName = name, cloudId, properties = new { path = folder } })).GetProperty("datasource").Int("datasourceId");
            // The jobs request for the data source is made before waiting on Crawled.
            await this.admin.Get($"EDiscoveryClients/Clients/{client}/Jobs?datasourceId={ds}");
            await this.admin.Crawled(ds);
            return (client, ds, folder);
        }

        [Fact]
        public async Task CollectionsHoldAssetsSharedAndDeleted()
        {
            var (client, ds, _) = await Source();
            string name = "c-" + Guid.NewGuid();
            // An inventory naming an unknown client asset gives errorCode 2.
            Assert.Equal(2, (await this.admin.Post("EDiscoveryClients/Inventories", new { name, assets = new[] { new { assetType = "client", assetId = 999999 } } })).Int("errorCode"));
            int id = (await this.admin.Post("EDiscoveryClients/Inventories", new { name, assets = new object[] { new { assetType = "client", assetId = client }, new { assetType = "datasource", assetId = ds } } })).Int("inventoryId");
            // Browsing the data source asset lists the ids of the two CSV rows.
            Assert.Equal("[\"e1\",\"e2\"]", (await this.admin.Post($"EDiscoveryClients/Inventories/{id}/Assets/Browse", new { assetType = "datasource", assetId = ds })).GetRawText());
            Assert.Equal(3, (await this.admin.Post($"EDiscoveryClients/Inventories/{id}/Assets/ObjectStores", new { clientName = name })).GetProperty("assets").GetArrayLength());
            // A PUT listing the client asset removes it, taking the asset count from three to two.
            await this.admin.PutAsJsonAsync($"EDiscoveryClients/Inventories/{id}/Assets", new { assets = new[] { new { assetType = "client", assetId = client } } });
            var edited = await this.admin.PutAsJsonAsync("EDiscoveryClients/Inventories", new { inventoryId = id, notes = "n" }).Json();
            Assert.Equal(("n", 2), (edited.Str("notes"), edited.GetProperty("assets").GetArrayLength()));
            // The reviewer cannot see the inventory until the security association on the next
            // line is saved.
            Assert.DoesNotContain(name, await this.reviewer.GetStringAsync("EDiscoveryClients/Inventories"));
            await this.admin.Post("EDiscoveryClients/Security?appType=1", new { entityId = id, associations = new[] { new { userGroupId = 1, permission = 1 } } });
            Assert.Equal(name, (await this.reviewer.Get($"EDiscoveryClients/Inventories/{id}")).Str("name"));
            await this.admin.DeleteAsync($"EDiscoveryClients/Inventories/{id}");
            Assert.Equal(2, (await this.admin.Get($"EDiscoveryClients/Inventories/{id}")).Int("errorCode"));
            // Each call above adds one audit entry, and the six actions come back in the order
            // they were made.
            Assert.Equal(new[] { "created", "object store added", "assets removed", "edited", "security edited", "deleted" }, (await this.admin.Get($"EDiscoveryClients/Entities/{id}/Audit?entityType=1")).EnumerateArray().Select(a => a.Str("action")));
        }

        [Fact]
        public async Task TasksRunJobsOnTheirDocuments()
        {
            var (_, ds, _) = await Source();
            // CreateTask replies with a bare integer task id; only e1's title contains "Contract",
            // so the filter matches one document.
            int task = (await this.admin.Post("EDiscoveryClient/CreateTask", new { name = "t", filter = "title:contract", datasourceIds = new[] { ds } })).GetInt32();
            Assert.Equal(1, (await this.admin.Post("EDiscoveryClient/ConfigureTask", new { taskId = task })).Int("documents"));
            // The PUT tags the task's documents with the name-value workflow="legal".
            await this.admin.PutAsJsonAsync($"EDiscoveryClients/Tasks/{task}/Documents", new { nameValues = new { workflow = "legal" } });
            // Each of the three runs answers with the text "true", and later each one shows up as
            // one of the task's three jobs.
            foreach (var run in new[] { "Documents/Export", "Documents/Process", "Workflows" })
            {
                Assert.Equal("true", await (await this.admin.PostAsync($"EDiscoveryClients/Tasks/{task}/{run}", null)).Content.ReadAsStringAsync());
            }
            var doc = (await this.admin.Get($"dcube/search/{ds}/default?q=id:e1")).GetProperty("response").GetProperty("docs")[0];
            // e1 carries an "Email" entity, from the address in its title, and the workflow value
            // set above.
            Assert.Equal(("Email", "legal"), (doc.GetProperty("entities")[0].GetString(), doc.Str("workflow")));
            Assert.Equal(3, (await this.admin.Get($"EDiscoveryClients/Entities/{task}/Jobs?entityType=2")).GetArrayLength());
            // Running workflows for an unknown task answers "false".
            Assert.Equal("false", await (await this.admin.PostAsync("EDiscoveryClients/Tasks/999999/Workflows", null)).Content.ReadAsStringAsync());
            // Deleting the task's documents answers "1", the same count ConfigureTask reported.
            Assert.Equal("1", await (await this.admin.DeleteAsync($"EDiscoveryClients/Tasks/{task}/Documents")).Content.ReadAsStringAsync());
            Assert.Equal("true", await (await this.admin.DeleteAsync($"EDiscoveryClients/Tasks/{task}")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ArchivingFollowsTheRule()
        {
            var (client, ds, folder) = await Source();
            // The rule values are sent as strings and are read back as strings below.
            await this.admin.PutAsJsonAsync("EDiscoveryClients/Archive", new { datasourceId = ds, subclientId = 2, rule = new { olderThanDays = "365", minimumSizeKB = "10" } });
            Assert.Equal("mailboxes", (await this.admin.Post("EDiscoveryClients/GetArchivingSubclientForRule", new { datasourceId = ds })).Str("name"));
            Assert.Contains($"\"datasourceId\":{ds}", await this.admin.GetStringAsync("/EDiscoveryClients/ArchivingDatasources"));
            Assert.Equal(2, (await this.admin.Get($"/EDiscoveryClients/ArchivingDatasources/{ds}")).Int("subclientId"));
            Assert.Equal("365", (await this.admin.Get("/EDiscoveryClients/Subclient/2/ArchiveRule")).Str("olderThanDays"));
            // Only old.bin is older than 365 days and at least 10 KB, so it is the one file
            // archived.
            Assert.Equal("[\"old.bin\"]", (await this.admin.Post("EDiscoveryClients/Archive", new { datasourceId = ds })).GetProperty("archived").GetRawText());
            // Archiving removes the file from the source folder.
            Assert.False(File.Exists(Path.Combine(folder, "old.bin")));
            Assert.Contains($"\"clientId\":{client}", await this.admin.GetStringAsync("EDiscoveryClients/ArchivedClients"));
        }
    }
}
