/*
 * Checks analytics-server lookups, SOAP conversion, client name suggestions, legal hold, web
 * search and review-set endpoints through an in-process host. Several replies are read with Text,
 * which parses the body of a raw response, alongside the Post and Get helpers. Each test makes its
 * names unique with a GUID, because the fixture's host and its data are shared across the class.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    public class WebSearchTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin;

        public WebSearchTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
        }

        /// <summary>
        /// Awaits the raw call and parses its body as JSON; ReadAsStringAsync does not check the
        /// status code, so error replies parse too.
        /// </summary>
        private async Task<JsonElement> Text(Task<HttpResponseMessage> call) => JsonDocument.Parse(await (await call).Content.ReadAsStringAsync()).RootElement;

        private static string[] Names(JsonElement clouds) => clouds.EnumerateArray().Select(c => c.Str("cloudName")).ToArray();

        [Fact]
        public async Task AnalyticsAndIndexServersAreFound()
        {
            string name = "ws-" + Guid.NewGuid();
            // Roles 1 and 3 let the roleIds=1,3 AND filter match this cloud while 1,2 does not;
            // node client 5 is what the indexserverclient/5 lookup finds.
            var cloud = (await this.admin.Post("cloud/create", new { cloudName = name, serverType = 9, nodes = new[] { new { clientId = 5 } }, roles = new[] { new { roleId = 1 }, new { roleId = 3 } } })).GetProperty("cloud");
            int id = cloud.Int("cloudId");
            Assert.Contains((await this.admin.Get("AnalyticsServers")).EnumerateArray(), s => s.GetString().Contains(name));
            Assert.Equal(name, (await Text(this.admin.GetAsync($"AnalyticsServers/id/{id}"))).Str("cloudName"));
            Assert.Equal(new[] { name }, Names(await Text(this.admin.GetAsync($"AnalyticsServers/FileSystemIndex/{id}"))));
            Assert.Contains(name, Names(await Text(this.admin.GetAsync("AnalyticsServers/indexserverclient/5"))));
            Assert.Equal(new[] { name }, Names(await Text(this.admin.GetAsync("IndexServers?cloudType=9&roleIds=1,3&roleOp=AND"))));
            Assert.Empty(Names(await Text(this.admin.GetAsync("IndexServers?cloudType=9&roleIds=1,2&roleOp=AND"))));
            Assert.Contains(name, Names((await this.admin.Get("SearchEngines")).GetProperty("clouds")));
        }

        [Fact]
        public async Task SoapClientsAndLegalHold()
        {
            string soap = "<s:Envelope xmlns:s=\"urn:s\"><s:Body><m:Get xmlns:m=\"urn:m\"><m:id>7</m:id></m:Get></s:Body></s:Envelope>";
            // The envelope and body wrappers and the namespace prefixes are dropped, turning the
            // Get element into an object whose id is the string "7".
            Assert.Equal("{\"Get\":{\"id\":\"7\"}}", await (await this.admin.PostAsJsonAsync("convertSOAPXml", soap)).Content.ReadAsStringAsync());
            // The upper-case "MAIL" still finds the client, while exactMatch=1 with only a partial
            // name finds nothing.
            Assert.Equal("[\"mailserver01\"]", await this.admin.GetStringAsync("getClientNameSuggestions?name=MAIL&pageSize=5"));
            Assert.Equal("[]", await this.admin.GetStringAsync("getClientNameSuggestions?name=mail&exactMatch=1"));
            string item = "h" + Guid.NewGuid().ToString("N");
            // The item has to exist first: holding an unknown item gives errorCode 1, and a held
            // item is then found by legalHold:true.
            await this.admin.Post("InsertNewItems", new { items = new[] { new { contentId = item, owner = "admin" } } });
            Assert.True((await Text(this.admin.PostAsJsonAsync("submitLegalHoldJob", new { items = new[] { new { itemId = item } } }))).Int("jobId") > 0);
            Assert.Equal(1, (await Text(this.admin.PostAsJsonAsync("submitLegalHoldJob", new { items = new[] { new { itemId = "nosuchitem" } } }))).Int("errorCode"));
            var found = await this.admin.Post("performSearch", new { keyword = "legalHold:true", filters = new[] { "id:" + item } });
            Assert.Equal(1, found.GetProperty("response").Int("numFound"));
        }

        [Fact]
        public async Task TemplatesSearchAndFillReviewSets()
        {
            var cloud = await this.admin.Post("cloud/create", new { cloudName = "wt-" + Guid.NewGuid() });
            string source = "src-" + Guid.NewGuid();
            var ds = await this.admin.Post("dcube/createDatasource", new { datasourceName = source, cloudId = cloud.Int("cloudId") });
            await this.admin.Post($"dcube/post/json/{ds.GetProperty("datasource").Int("datasourceId")}", "[{\"id\":\"w1\",\"subject\":\"Quarterly report\"},{\"id\":\"w2\",\"subject\":\"Lunch\"}]");
            // searchengine names the data source, and keyword report matches only w1.
            var found = await Text(this.admin.GetAsync($"default/Search?keyword=report&searchengine={source}"));
            Assert.Equal("w1", found.GetProperty("response").GetProperty("docs")[0].Str("id"));
            string set = "set-" + Guid.NewGuid();
            // The container is created from a raw query that adds w2; the posted search results
            // then add w1 under the same container name, so the items list w2 before w1.
            int containerId = (await Text(this.admin.PostAsync($"default/addToReviewSet?rawquery=subject:lunch&searchengine={source}&containerName={set}", null))).Int("containerId");
            await this.admin.PostAsJsonAsync($"addSearchResultsToReviewSet?containerName={set}", "{\"docs\":[{\"id\":\"w1\"}]}");
            var items = await Text(this.admin.PostAsJsonAsync("getContainerItems", new { containerId }));
            Assert.Equal(new[] { "w2", "w1" }, items.EnumerateArray().Select(i => i.Str("itemId")));
        }
    }
}
