using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    public class DM2MessagesTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin;
        private readonly HttpClient reviewer;

        public DM2MessagesTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
            this.reviewer = factory.Client(Api.Reviewer);
        }

        private async Task<JsonElement> Container(string name, int type, int parentId = 0)
        {
            var resp = await this.admin.Post("/PerformContainerOperation/", new { operation = "create", container = new { containerName = name, containerType = type, parentId } });
            return resp.GetProperty("containers")[0];
        }

        private static int Id(JsonElement c) => c.GetProperty("containerId").GetInt32();

        private static string[] Names(JsonElement resp) => resp.GetProperty("containers").EnumerateArray().Select(c => c.GetProperty("containerName").GetString()).ToArray();

        private static int Error(JsonElement resp) => resp.GetProperty("errorCode").GetInt32();

        [Fact]
        public async Task ContainersAreMadeListedAndDeleted()
        {
            string name = Guid.NewGuid().ToString();
            var theCase = await Container("case " + name, 1);
            var reviewSet = await Container("set " + name, 4, Id(theCase));
            Assert.Contains("set " + name, Names(await this.admin.Post("/GetContainers/", new { entityType = 4, getContainerOptions = 1 })));
            Assert.Empty(Names(await this.reviewer.Post("/GetContainers/", new { entityType = 4, containers = new[] { new { containerId = Id(reviewSet) } } })));
            Assert.Equal(new[] { "case " + name }, (await this.admin.GetAsync($"/getCaseNamesForReviewSet?containerGuid={reviewSet.GetProperty("containerGuid").GetString()}").Json()).EnumerateArray().Select(n => n.GetString()));
            Assert.Equal(3, Error(await this.reviewer.Post("/Containers/Action/Delete/", new { containerIds = new[] { Id(reviewSet) } })));
            Assert.Equal(0, Error(await this.admin.Post("/Containers/Action/Delete/", new { containerIds = new[] { Id(reviewSet) } })));
            Assert.Equal(2, Error(await this.admin.Post("/PerformContainerOperation/", new { operation = "update", container = new { containerId = Id(reviewSet) } })));
        }

        [Fact]
        public async Task TagsAreSavedInTheirTagSet()
        {
            int set = Id(await Container("tags " + Guid.NewGuid(), 2));
            int tag = Id((await this.admin.Post("/EDiscovery/Tags", new { container = new { containerId = set }, tags = new[] { new { name = "Hot" } } })).GetProperty("containers")[0]);
            var renamed = await this.admin.PutAsync("/EDiscovery/Tags", System.Net.Http.Json.JsonContent.Create(new { container = new { containerId = set }, tags = new[] { new { tagId = tag, name = "Cool" } } })).Json();
            Assert.Equal(new[] { "Cool" }, Names(renamed));
            var all = await this.admin.GetAsync($"/EDiscovery/Tags?tagSetId={set}").Json();
            Assert.Equal("Cool", all.GetProperty("listOftagSetList")[0].GetProperty("tags")[0].GetProperty("containerName").GetString());
            Assert.Single(Names(await this.admin.GetAsync($"/EDiscovery/TagSets?tagSetId={set}").Json()));
            foreach (var (body, code) in new[] { ("null", 460), ("{\"tags\":[{\"name\":\"x\"}]}", 464), ($"{{\"container\":{{\"containerId\":{set}}},\"tags\":[{{\"name\":\"\"}}]}}", 468) })
            {
                var response = await this.admin.PostAsync("/EDiscovery/Tags", new StringContent(body, Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains($"\"errorCode\":{code}", await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task ItemsAreTaggedAndQueriesKept()
        {
            int set = Id(await Container("items " + Guid.NewGuid(), 2));
            int tag = Id((await this.admin.Post("/EDiscovery/Tags", new { container = new { containerId = set }, tags = new[] { new { name = "Hot" } } })).GetProperty("containers")[0]);
            int reviewSet = Id(await Container("rs " + Guid.NewGuid(), 4));
            await this.admin.Post("/ContainerItems/", new { containerId = reviewSet, operation = "add", items = new object[] { new { itemId = "d1" }, new { itemId = "d2" } } });
            await this.admin.Post("/ContainerItems/", new { containerId = reviewSet, operation = "update", items = new[] { new { itemId = "d2", tags = new[] { tag } } } });
            var items = (await this.admin.Post("/ContainerItems/", new { containerId = reviewSet, operation = "remove", items = new[] { new { itemId = "d1" } } })).GetProperty("containers")[0].GetProperty("items");
            Assert.Equal(tag, items.EnumerateArray().Single().GetProperty("tags")[0].GetInt32());
            Assert.Equal(3, Error(await this.admin.Post("/ContainerItems/", new { containerId = reviewSet, operation = "add", items = new[] { new { itemId = "d3", tags = new[] { reviewSet } } } })));
            await this.admin.Post("UpdateSearchQuery", new { containerId = set, query = "subject:merger" });
            Assert.Equal("subject:merger", (await this.admin.Post("GetRecentSearches", new { containerId = set }))[0].GetProperty("query").GetString());
            Assert.Equal(2, Error(await this.admin.Post("UpdateSearchQuery", new { containerId = reviewSet, query = "x" })));
        }

        [Fact]
        public async Task SharedRightsAreAcceptedAndInherited()
        {
            int set = Id(await Container("shared " + Guid.NewGuid(), 2));
            int tag = Id((await this.admin.Post("/EDiscovery/Tags", new { container = new { containerId = set }, tags = new[] { new { name = "Hot" } } })).GetProperty("containers")[0]);
            await this.admin.Post("/PerformContainerOperation/", new { operation = "invite", container = new { containerId = set, shares = new[] { new { userId = 2, permissions = 3 } } } });
            Assert.Equal(0, (await this.reviewer.GetAsync($"GetUserPermissionsOnEntity?entityType=0&entityId={set}").Json()).GetInt32());
            await this.reviewer.Post("/PerformContainerOperation/", new { operation = "accept", container = new { containerId = set } });
            Assert.Equal(3, (await this.reviewer.GetAsync($"GetUserPermissionsOnEntity?entityType=2&entityId={tag}").Json()).GetInt32());
            Assert.Equal(2, (await this.admin.GetAsync($"/Ediscovery/{set}/0/SharedObjects").Json())[0].GetProperty("userId").GetInt32());
            Assert.Equal(2, Error(await this.reviewer.Post("EnableInheritance", new { items = new[] { new { entityId = tag } } })));
            Assert.Equal(0, Error(await this.admin.Post("EnableInheritance", new { items = new[] { new { entityId = tag } } })));
        }

        [Fact]
        public async Task CasesArePagedSortedAndRunJobs()
        {
            string prefix = Guid.NewGuid().ToString("N");
            var ids = new int[3];
            for (int i = 0; i < 3; i++)
            {
                ids[i] = Id((await this.admin.Post("performCaseOperation", new { operation = "create", caseName = prefix + i })).GetProperty("containers")[0]);
            }
            var page = await this.admin.GetAsync($"caseManager/getCaseList?sortBy=containerName&sortDirection=DESC&startIndex=1&pageSize=1&caseIdList={string.Join(",", ids)}").Json();
            Assert.Equal(3, page.GetProperty("totalRecords").GetInt32());
            Assert.Equal(new[] { prefix + 1 }, Names(page));
            await this.admin.Post("performCaseOperation", new { operation = "mapClients", caseId = ids[0], clients = new[] { 3 } });
            Assert.Equal(3, Error(await this.admin.Post("performCaseOperation", new { operation = "addCustodians", caseId = ids[0], custodians = new[] { 999999 } })));
            Assert.Equal("fileserver01", (await this.admin.Post("caseManager/getCaseUserClients", new { caseId = ids[0] }))[0].GetProperty("clientName").GetString());
            Assert.DoesNotContain("fileserver01", (await this.admin.Post("caseManager/getClientsOrGroupsApplicableToHold", new { caseId = ids[0] })).GetProperty("clients").GetRawText());
            int jobId = (await this.admin.GetAsync($"runImmediateJobForCase?caseId={ids[0]}&appTypes=33").Json()).GetProperty("jobId").GetInt32();
            Assert.Equal(33, (await this.admin.GetAsync($"getCaseClientAndAppTypeInfo?CaseId={ids[0]}").Json()).GetProperty("appTypes")[0].GetInt32());
            Assert.Equal(jobId, (await this.admin.Post("getCaseClientJobDetails", new { caseId = ids[0] })).GetProperty("jobs")[0].GetProperty("jobId").GetInt32());
        }

        [Fact]
        public async Task UsersAndDomainsAreResolved()
        {
            Assert.Contains("CORP", (await this.admin.GetAsync("getDomains").Json()).GetProperty("domains").GetRawText());
            Assert.Contains("CORP", await this.admin.GetStringAsync("getActiveDirectoryAndCommCellDomains"));
            var users = await this.admin.Post("validateUsers", new { users = new object[] { new { userName = "reviewer" }, new { userName = "ghost" } } });
            Assert.Equal(2, users.GetProperty("users").EnumerateArray().Single().GetProperty("userId").GetInt32());
            Assert.Equal("ghost", (await this.admin.Post("validateUsers", new { users = new[] { new { userName = "ghost" } } })).GetProperty("users")[0].GetProperty("userName").GetString());
            string dn = Uri.EscapeDataString("/o=CORP/ou=Exchange/cn=Recipients/cn=analyst");
            Assert.Equal("analyst@corp.gallanix.test", (await this.admin.GetAsync($"getUserSmtp?legacyDN={dn}").Json()).GetProperty("email").GetString());
            Assert.Equal("[\"analysts\"]", (await this.admin.Post("GetComplianceUsersAndGroups", new { namePattern = "analyst" })).GetProperty("groups").GetRawText());
            Assert.Equal("[\"reviewer@gallanix.test\"]", await this.admin.GetStringAsync("SMTPSuggestions?name=gallanix.test&offset=2&pageSize=1"));
            Assert.Contains("laptop01", await (await this.admin.PostAsync("getClientList?userName=admin&siteMode=1", null)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DatabaseLookUpsReadTheSeed()
        {
            Assert.Equal("4", await this.admin.GetStringAsync("/dblayer/GetPublicSharingUserId"));
            Assert.Equal("[2,1]", await this.admin.GetStringAsync("/dblayer/GetGroupIdsOfUser?userId=3"));
            Assert.Equal("500", await this.admin.GetStringAsync("dblayer/GetBulkDeleteThreshold?subclientId=2"));
            Assert.Equal("mailserver01", await (await this.admin.PostAsync("dblayer/GetCIServer", System.Net.Http.Json.JsonContent.Create(new { subclientId = 2 }))).Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await this.admin.GetAsync("/dblayer/GetDelimiter?subclientId=999")).StatusCode);
        }

        [Fact]
        public async Task CommandsFollowCapabilities()
        {
            Assert.Equal(1, (await this.admin.Post("GetCommands", new { entityType = "case" })).GetArrayLength());
            Assert.Equal(0, (await this.reviewer.Post("GetCommands", new { entityType = "case" })).GetArrayLength());
            Assert.Equal(("True", "False"), (await this.admin.GetStringAsync("HasCommandRights"), await this.reviewer.GetStringAsync("HasCommandRights")));
            Assert.Equal("[\"Export mailbox\",\"Refresh tags\"]", JsonSerializer.Serialize((await this.reviewer.GetAsync("ViewCommands?orderBy=name").Json()).EnumerateArray().Select(c => c.GetProperty("name").GetString())));
            Assert.True((await this.admin.PostAsync("ExecuteCommand?Id=1", null).Json()).GetProperty("jobId").GetInt32() > 0);
            Assert.Equal(2, Error(await this.reviewer.PostAsync("ExecuteCommand?Id=1", null).Json()));
            Assert.Equal("Export mailbox", (await this.admin.GetAsync("GetOutlookCommands").Json())[0].GetProperty("name").GetString());
        }

        [Fact]
        public async Task WorkAreasKeepTheirData()
        {
            string email = Guid.NewGuid() + "@example.test";
            var site = await this.admin.Post("registerWASite", new { title = "Holds", email, domains = new[] { "CORP" }, reports = new[] { "holds" } });
            string guid = site.GetProperty("guid").GetString();
            await this.admin.Post("updateRegisteredWASite", new { guid, title = "Hold site" });
            await this.admin.PostAsync("addWAData", new StringContent($"{{\"guid\":\"{guid}\",\"data\":\"hello\"}}"));
            await this.admin.Post("addWAViewOnlyUser", new { guid, viewOnlyUsers = new[] { "a@x.test", "b@x.test" } });
            await this.admin.Post("deleteWAView", new { guid, viewOnlyUsers = new[] { "a@x.test" } });
            Assert.Equal(("hello", "[\"b@x.test\"]", "[\"CORP\"]"), (await this.admin.GetStringAsync($"getWASiteData?guid={guid}"), await this.admin.GetStringAsync($"getWAViewOnlyUser?guid={guid}"), await this.admin.GetStringAsync($"getWADomains?guid={guid}")));
            Assert.Equal("Hold site", await this.admin.GetStringAsync($"getWASiteTitle?email={email}&id={site.GetProperty("id").GetInt32()}"));
            Assert.Equal("[\"holds\"]", await (await this.admin.PostAsync("getWAReports", new StringContent($"{{\"guid\":\"{guid}\"}}"))).Content.ReadAsStringAsync());
            Assert.Equal(1, (await this.admin.GetAsync($"getWASites?email={email}").Json()).GetArrayLength());
            await this.admin.Post("deleteWASite", new { guid });
            Assert.Equal(2, Error(await this.admin.Post("deleteWASite", new { guid })));
        }

        [Fact]
        public async Task SettingsListsAndSignatures()
        {
            Assert.Equal("dark", (await this.reviewer.Post("setUserPref", new { prefs = new { theme = "dark" } })).GetProperty("theme").GetString());
            Assert.True((await this.admin.GetAsync("GetCommServTimeZones").Json()).GetArrayLength() > 0);
            Assert.Contains("INDEXED", await this.admin.GetStringAsync("getAllCIStates"));
            Assert.Equal("[33,137]", await this.admin.GetStringAsync("/GetAllowedAppTypesForAdminDelete"));
            string signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes("admin-secret-key"), Encoding.UTF8.GetBytes("GET /bucket")));
            string url = $"isAwsSignatureValid?userName=admin&stringToSign={Uri.EscapeDataString("GET /bucket")}&clientIP=127.0.0.1&signature=";
            Assert.Equal(("true", "false"), (await this.admin.GetStringAsync(url + Uri.EscapeDataString(signature)), await this.admin.GetStringAsync(url + "wrong")));
        }
    }
}
