/*
 * Exercises the eDiscovery client endpoints end to end through an in-process host. Each test
 * builds its own uniquely named client with Client(), because the fixture's host and everything
 * stored in it are shared across the class. Client() makes a cloud, a client and two data sources
 * over HTTP and returns their ids. The tests then crawl, rename, query, act on and delete those
 * entities, comparing the JSON replies against the two rows written to the temporary CSV.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    public class EdiscoveryTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so this client is rebuilt from
        /// the shared fixture's factory with the Api.Admin setting every time.
        /// </summary>
        private readonly HttpClient admin;

        public EdiscoveryTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
        }

        // A pseudo client with two data sources: "docs" reads a folder of CSV, "mails" is empty.
        private async Task<(int client, int docs, int mails, string name)> Client()
        {
            // A GUID suffix keeps names unique across tests that share one host, and it gives the
            // temporary folder a fresh path.
            string name = "ed-" + Guid.NewGuid();
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
            // One header and two data rows, so a finished crawl of "docs" is expected to report
            // numFound 2 and a documents count of 2.
            File.WriteAllText(Path.Combine(folder, "a.csv"), "id,title\ne1,Contract\ne2,Budget");
            // The cloud's only node is client 3, and its id is passed to both data sources.
            int cloudId = (await this.admin.Post("cloud/create", new { cloudName = name, nodes = new[] { new { clientId = 3 } } })).Int("cloudId");
            int client = (await this.admin.Post("EDiscoveryClients/Clients", new { clientName = name, plan = "Gold", subType = "FileServer" })).Int("clientId");
            // Captures client and cloudId; the crawl type is the bare prefix, while the stored
            // name is prefix plus unique name, e.g. "docs" + "ed-…" gives "docsed-…", which the
            // search=docs{name} query later matches.
            async Task<int> Source(string ds, int type, object properties) => (await this.admin.Post("EDiscoveryClients/Datasources", new { clientId = client, datasourceName = ds + name, datasourceType = type, cloudId, crawlType = ds, properties }))
                .GetProperty("datasource").Int("datasourceId");
            return (client, await Source("docs", 5, new { path = folder }), await Source("mails", 9, new { }), name);
        }

        /// <summary>
        /// Paged list replies carry their total under totalCount rather than as an array length.
        /// </summary>
        private static int Count(JsonElement page) => page.Int("totalCount");

        [Fact]
        public async Task ClientsAreMadeListedAndDeleted()
        {
            var (client, docs, _, name) = await Client();
            // A second client whose name differs only in case is refused with errorCode 3, so name
            // clashes are found regardless of case.
            Assert.Equal(3, (await this.admin.Post("EDiscoveryClients/Clients", new { clientName = name.ToUpper() })).Int("errorCode"));
            Assert.Contains(name, await this.admin.GetStringAsync("EDiscoveryClients?eDiscoverySubType=FileServer"));
            // A PUT with an empty body is answered with 400 and a body containing 447; the
            // accepted form nests the change under eDiscoveryClientProp.
            var bad = await this.admin.PutAsJsonAsync($"EDiscoveryClients/{client}", new { });
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            Assert.Contains("447", await bad.Content.ReadAsStringAsync());
            await this.admin.PutAsJsonAsync($"EDiscoveryClients/{client}", new { eDiscoveryClientProp = new { owner = "legal" } });
            Assert.Equal("legal", (await this.admin.Get($"EDiscoveryClients/{client}")).GetProperty("properties").Str("owner"));
            // Only "mails" was created with type 9, so filtering by this name and datasourceType=9
            // counts exactly one client.
            Assert.Equal(1, Count(await this.admin.Get($"V2/EDiscoveryClients/Clients?clientName={name}&datasourceType=9")));
            // The crawl-type filter and limit=1 leave the single "mails" source as the first item.
            var details = await this.admin.Get($"/V2/EDiscoveryClients/Clients/{client}?crawlTypeFilter=mails&limit=1");
            Assert.Equal("mails", details.GetProperty("items")[0].Str("crawlType"));
            Assert.Equal("mails", (await this.admin.Get($"/V2/EDiscoveryClients/Clients/{client}?sortBy=1")).GetProperty("items")[0].Str("crawlType"));
            Assert.Equal(0, Count(await this.admin.Get("/V2/EDiscoveryClients/ClientGroups/1")));
            await this.admin.DeleteAsync($"EDiscoveryClients/Clients/{client}");
            // After deletion the lookup gives errorCode 2, and the V2 source listing for the
            // "docs" id is empty, so deleting the client also removes its data sources.
            Assert.Equal(2, (await this.admin.Get($"EDiscoveryClients/{client}")).Int("errorCode"));
            Assert.Equal(0, (await this.admin.Get($"/V2/EDiscoveryClients/Datasources?datasourceId={docs}")).GetArrayLength());
        }

        [Fact]
        public async Task DataSourcesAreCrawledAndCounted()
        {
            var (client, docs, mails, name) = await Client();
            // The jobId read here must equal the first entry of the job history below.
            var status = await this.admin.Get($"EDiscoveryClients/Clients/{client}/Jobs?datasourceId={docs}&operation=1");
            // Two hits, matching the two CSV rows.
            Assert.Equal(2, (await this.admin.Crawled(docs)).Int("numFound"));
            Assert.Equal(status.Int("jobId"), (await this.admin.Get($"EDiscoveryClients/Clients/{client}/Jobs/History?datasourceId={docs}")).GetProperty("jobs")[0].Int("jobId"));
            Assert.Equal("Completed", (await this.admin.Get($"EDiscoveryClients/Clients/{client}/Jobs/Status?datasourceId={docs}")).Str("status"));
            Assert.Equal(2, (await this.admin.Get($"EDiscoveryClients/Datasources?search=docs{name}"))[0].Int("documents"));
            // The reply body is the bare count of updated documents: "1" for the single item e1.
            Assert.Equal("1", await (await this.admin.PutAsJsonAsync($"EDiscoveryClients/Datasources/{docs}/Documents", new { items = new[] { new { contentId = "e1", metadata = new { reviewed = "yes" } } } })).Content.ReadAsStringAsync());
            await this.admin.PutAsJsonAsync("EDiscoveryClients/Datasources", new { datasourceId = mails, datasourceName = "renamed" + name });
            Assert.Contains("renamed" + name, await this.admin.GetStringAsync($"/V2/EDiscoveryClients/Datasources?datasourceId={mails}"));
            // An action on an existing source returns a positive number; the same call for an
            // unknown source id returns 204 No Content.
            Assert.True((await this.admin.Post("EDiscoveryClients/Datasources/Actions", new { clientId = client, datasourceId = docs })).GetInt32() > 0);
            Assert.Equal(HttpStatusCode.NoContent, (await this.admin.PostAsJsonAsync("EDiscoveryClients/Datasources/Actions", new { clientId = client, datasourceId = 999999 })).StatusCode);
            // The refresh request on "mails" must show up among not-started requests, and a retry
            // of it must not come back as Failed.
            int request = (await this.admin.Post("EDiscoveryClients/Datasources/Actions/Requests", new { clientId = client, datasourceId = mails, action = "refresh" })).Int("requestId");
            Assert.Contains($"\"requestId\":{request}", await this.admin.GetStringAsync("EDiscoveryClients/RequestManager/NotStarted"));
            Assert.NotEqual("Failed", (await this.admin.Post("EDiscoveryClients/RequestManager/RetryAction", new { requestIds = new[] { request } }))[0].Str("status"));
            // Deleting an unknown data source gives errorCode 2.
            Assert.Equal(2, (await this.admin.DeleteAsync($"EDiscoveryClients/Datasources?clientId={client}&datasourceId=999999").Json()).Int("errorCode"));
        }

        [Fact]
        public async Task CasesSummariesRulesAndIndexServers()
        {
            var (client, _, _, name) = await Client();
            // A new case comes back as the first container; its containerId is the caseId used for
            // mapping and definitions.
            int caseId = (await this.admin.Post("performCaseOperation", new { operation = "create", caseName = name })).GetProperty("containers")[0].Int("containerId");
            await this.admin.Post("performCaseOperation", new { operation = "mapClients", caseId, clients = new[] { client } });
            // After mapping, the client's case list is exactly this case name, serialized as a
            // one-element JSON array.
            Assert.Equal($"[\"{name}\"]", await this.admin.GetStringAsync($"EDiscoveryClients/CaseManagerDetails/{client}"));
            Assert.Equal("from:bob", (await this.admin.Post("EDiscoveryClients/CaseDefinitions", new { caseId, definition = "from:bob" })).GetProperty("definitions")[0].GetString());
            Assert.Equal(2, (await this.admin.Get("EDiscoveryClients/CaseManagerHolds/999999")).Int("errorCode"));
            Assert.Contains("Email", await this.admin.GetStringAsync("/EntityExtractionRules?propertyLevel=CLIENT"));
            // This test's client alone adds two data sources, so the count is at least 2; other
            // tests in the same host may add more.
            Assert.True((await this.admin.Get("EDiscoveryClients/content/Summary")).GetProperty("counts").Int("datasources") >= 2);
            Assert.Equal(1, (await this.admin.Get("EDiscoveryClients/other/Summary")).Int("errorCode"));
            // Client 3 is the node that Client() places in every cloud it creates.
            Assert.True((await this.admin.Get("IndexServerNodes/UsageStats?indexServerClientId=3")).GetProperty("fileserver01").Int("cores") >= 2);
            Assert.Contains(name, await this.admin.GetStringAsync("EDiscoveryClients/IndexServers?simPackageId=1&appType=9"));
            Assert.Equal("commserve", (await this.admin.Get($"EDiscoveryClients/Clients/{client}/FileMonitoring/filer/ProxyRole")).Str("proxyClientName"));
            Assert.Contains("commserve", await this.admin.GetStringAsync("EDiscoveryClients/Inventories/GetSupportedServers"));
        }
    }
}
