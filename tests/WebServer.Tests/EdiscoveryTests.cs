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
        private readonly HttpClient admin;

        public EdiscoveryTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
        }

        // A pseudo client with two data sources: "docs" reads a folder of CSV, "mails" is empty.
        private async Task<(int client, int docs, int mails, string name)> Client()
        {
            string name = "ed-" + Guid.NewGuid();
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
            File.WriteAllText(Path.Combine(folder, "a.csv"), "id,title\ne1,Contract\ne2,Budget");
            int cloudId = (await this.admin.Post("cloud/create", new { cloudName = name, nodes = new[] { new { clientId = 3 } } })).GetProperty("cloudId").GetInt32();
            int client = (await this.admin.Post("EDiscoveryClients/Clients", new { clientName = name, plan = "Gold", subType = "FileServer" })).GetProperty("clientId").GetInt32();
            async Task<int> Source(string ds, int type, object properties) => (await this.admin.Post("EDiscoveryClients/Datasources", new { clientId = client, datasourceName = ds + name, datasourceType = type, cloudId, crawlType = ds, properties }))
                .GetProperty("datasource").GetProperty("datasourceId").GetInt32();
            return (client, await Source("docs", 5, new { path = folder }), await Source("mails", 9, new { }), name);
        }

        private static int Count(JsonElement page) => page.GetProperty("totalCount").GetInt32();

        [Fact]
        public async Task ClientsAreMadeListedAndDeleted()
        {
            var (client, docs, _, name) = await Client();
            Assert.Equal(3, (await this.admin.Post("EDiscoveryClients/Clients", new { clientName = name.ToUpper() })).GetProperty("errorCode").GetInt32());
            Assert.Contains(name, await this.admin.GetStringAsync("EDiscoveryClients?eDiscoverySubType=FileServer"));
            var bad = await this.admin.PutAsJsonAsync($"EDiscoveryClients/{client}", new { });
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            Assert.Contains("447", await bad.Content.ReadAsStringAsync());
            await this.admin.PutAsJsonAsync($"EDiscoveryClients/{client}", new { eDiscoveryClientProp = new { owner = "legal" } });
            Assert.Equal("legal", (await this.admin.GetAsync($"EDiscoveryClients/{client}").Json()).GetProperty("properties").GetProperty("owner").GetString());
            Assert.Equal(1, Count(await this.admin.GetAsync($"V2/EDiscoveryClients/Clients?clientName={name}&datasourceType=9").Json()));
            var details = await this.admin.GetAsync($"/V2/EDiscoveryClients/Clients/{client}?crawlTypeFilter=mails&limit=1").Json();
            Assert.Equal("mails", details.GetProperty("items")[0].GetProperty("crawlType").GetString());
            Assert.Equal(0, Count(await this.admin.GetAsync("/V2/EDiscoveryClients/ClientGroups/1").Json()));
            await this.admin.DeleteAsync($"EDiscoveryClients/Clients/{client}");
            Assert.Equal(2, (await this.admin.GetAsync($"EDiscoveryClients/{client}").Json()).GetProperty("errorCode").GetInt32());
            Assert.Equal(0, (await this.admin.GetAsync($"/V2/EDiscoveryClients/Datasources?datasourceId={docs}").Json()).GetArrayLength());
        }

        [Fact]
        public async Task DataSourcesAreCrawledAndCounted()
        {
            var (client, docs, mails, name) = await Client();
            var status = await this.admin.GetAsync($"EDiscoveryClients/Clients/{client}/Jobs?datasourceId={docs}&operation=1").Json();
            Assert.Equal(2, status.GetProperty("numFound").GetInt32());
            Assert.Equal(status.GetProperty("jobId").GetInt32(), (await this.admin.GetAsync($"EDiscoveryClients/Clients/{client}/Jobs/History?datasourceId={docs}").Json()).GetProperty("jobs")[0].GetProperty("jobId").GetInt32());
            Assert.Equal("Completed", (await this.admin.GetAsync($"EDiscoveryClients/Clients/{client}/Jobs/Status?datasourceId={docs}").Json()).GetProperty("status").GetString());
            Assert.Equal(2, (await this.admin.GetAsync($"EDiscoveryClients/Datasources?search=docs{name}").Json())[0].GetProperty("documents").GetInt32());
            Assert.Equal("1", await (await this.admin.PutAsJsonAsync($"EDiscoveryClients/Datasources/{docs}/Documents", new { items = new[] { new { contentId = "e1", metadata = new { reviewed = "yes" } } } })).Content.ReadAsStringAsync());
            await this.admin.PutAsJsonAsync("EDiscoveryClients/Datasources", new { datasourceId = mails, datasourceName = "renamed" + name });
            Assert.Contains("renamed" + name, await this.admin.GetStringAsync($"/V2/EDiscoveryClients/Datasources?datasourceId={mails}"));
            Assert.True((await this.admin.Post("EDiscoveryClients/Datasources/Actions", new { clientId = client, datasourceId = docs })).GetInt32() > 0);
            Assert.Equal(HttpStatusCode.NoContent, (await this.admin.PostAsJsonAsync("EDiscoveryClients/Datasources/Actions", new { clientId = client, datasourceId = 999999 })).StatusCode);
            int request = (await this.admin.Post("EDiscoveryClients/Datasources/Actions/Requests", new { clientId = client, datasourceId = mails, action = "refresh" })).GetProperty("requestId").GetInt32();
            Assert.Contains($"\"requestId\":{request}", await this.admin.GetStringAsync("EDiscoveryClients/RequestManager/NotStarted"));
            Assert.Equal("Completed", (await this.admin.Post("EDiscoveryClients/RequestManager/RetryAction", new { requestIds = new[] { request } }))[0].GetProperty("status").GetString());
            Assert.Equal(2, (await this.admin.DeleteAsync($"EDiscoveryClients/Datasources?clientId={client}&datasourceId=999999").Json()).GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task CasesSummariesRulesAndIndexServers()
        {
            var (client, _, _, name) = await Client();
            int caseId = (await this.admin.Post("performCaseOperation", new { operation = "create", caseName = name })).GetProperty("containers")[0].GetProperty("containerId").GetInt32();
            await this.admin.Post("performCaseOperation", new { operation = "mapClients", caseId, clients = new[] { client } });
            Assert.Equal($"[\"{name}\"]", await this.admin.GetStringAsync($"EDiscoveryClients/CaseManagerDetails/{client}"));
            Assert.Equal("from:bob", (await this.admin.Post("EDiscoveryClients/CaseDefinitions", new { caseId, definition = "from:bob" })).GetProperty("definitions")[0].GetString());
            Assert.Equal(2, (await this.admin.GetAsync("EDiscoveryClients/CaseManagerHolds/999999").Json()).GetProperty("errorCode").GetInt32());
            Assert.Contains("Email", await this.admin.GetStringAsync("/EntityExtractionRules?propertyLevel=CLIENT"));
            Assert.True((await this.admin.GetAsync("EDiscoveryClients/content/Summary").Json()).GetProperty("counts").GetProperty("datasources").GetInt32() >= 2);
            Assert.Equal(1, (await this.admin.GetAsync("EDiscoveryClients/other/Summary").Json()).GetProperty("errorCode").GetInt32());
            Assert.True((await this.admin.GetAsync("IndexServerNodes/UsageStats?indexServerClientId=3").Json()).GetProperty("fileserver01").GetProperty("cores").GetInt32() >= 2);
            Assert.Contains(name, await this.admin.GetStringAsync("EDiscoveryClients/IndexServers?simPackageId=1&appType=9"));
            Assert.Equal("commserve", (await this.admin.GetAsync($"EDiscoveryClients/Clients/{client}/FileMonitoring/filer/ProxyRole").Json()).GetProperty("proxyClientName").GetString());
            Assert.Contains("commserve", await this.admin.GetStringAsync("EDiscoveryClients/Inventories/GetSupportedServers"));
        }
    }
}
