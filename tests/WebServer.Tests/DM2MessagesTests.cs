/*
 * Covers the container, tag, case, user, command, work-area and settings endpoints through an
 * admin and a reviewer HttpClient from one shared WebApplicationFactory. Containers are made by
 * the Container helper through PerformContainerOperation. Id, Names and Error read fields from the
 * replies. GUIDs in names keep each test's data apart in the shared server. Several checks lean on
 * seeded data, such as user 2 being the account behind the reviewer client and client 3 being
 * fileserver01.
 */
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

        /// <summary>
        /// Callers pass type 1 for what they treat as a case, 2 for tag sets and 4 for review sets.
        /// parentId defaults to 0 when no parent is given. The created container is the first
        /// element of the reply's containers array.
        /// </summary>
        private async Task<JsonElement> Container(string name, int type, int parentId = 0)
        {
            var resp = await this.admin.Post("/PerformContainerOperation/", new { operation = "create", container = new { containerName = name, containerType = type, parentId } });
            return resp.GetProperty("containers")[0];
        }

        private static int Id(JsonElement c) => c.Int("containerId");

        private static string[] Names(JsonElement resp) => resp.GetProperty("containers").EnumerateArray().Select(c => c.Str("containerName")).ToArray();

        private static int Error(JsonElement resp) => resp.Int("errorCode");

        [Fact]
        public async Task ContainersAreMadeListedAndDeleted()
        {
            string name = Guid.NewGuid().ToString();
            var theCase = await Container("case " + name, 1);
            // The review set is created under the case, which is why the case-name lookup by the
            // set's GUID returns exactly that case.
            var reviewSet = await Container("set " + name, 4, Id(theCase));
            Assert.Contains("set " + name, Names(await this.admin.Post("/GetContainers/", new { entityType = 4, getContainerOptions = 1 })));
            // The reviewer gets an empty list even when naming the set's id, and the reviewer's
            // delete is refused with code 3.
            Assert.Empty(Names(await this.reviewer.Post("/GetContainers/", new { entityType = 4, containers = new[] { new { containerId = Id(reviewSet) } } })));
            Assert.Equal(new[] { "case " + name }, (await this.admin.Get($"/getCaseNamesForReviewSet?containerGuid={reviewSet.Str("containerGuid")}")).EnumerateArray().Select(n => n.GetString()));
            Assert.Equal(3, Error(await this.reviewer.Post("/Containers/Action/Delete/", new { containerIds = new[] { Id(reviewSet) } })));
            Assert.Equal(0, Error(await this.admin.Post("/Containers/Action/Delete/", new { containerIds = new[] { Id(reviewSet) } })));
            // After the admin's delete, an update on the same id gives code 2.
            Assert.Equal(2, Error(await this.admin.Post("/PerformContainerOperation/", new { operation = "update", container = new { containerId = Id(reviewSet) } })));
        }

        [Fact]
        public async Task TagsAreSavedInTheirTagSet()
        {
            int set = Id(await Container("tags " + Guid.NewGuid(), 2));
            // The new tag comes back as the first container of the reply. The PUT with its tagId
            // renames it in place, and both listings then show one entry, Cool.
            int tag = Id((await this.admin.Post("/EDiscovery/Tags", new { container = new { containerId = set }, tags = new[] { new { name = "Hot" } } })).GetProperty("containers")[0]);
            var renamed = await this.admin.PutAsync("/EDiscovery/Tags", System.Net.Http.Json.JsonContent.Create(new { container = new { containerId = set }, tags = new[] { new { tagId = tag, name = "Cool" } } })).Json();
            Assert.Equal(new[] { "Cool" }, Names(renamed));
            var all = await this.admin.Get($"/EDiscovery/Tags?tagSetId={set}");
            Assert.Equal("Cool", all.GetProperty("listOftagSetList")[0].GetProperty("tags")[0].Str("containerName"));
            Assert.Single(Names(await this.admin.Get($"/EDiscovery/TagSets?tagSetId={set}")));
            // Each malformed body gets HTTP 400 with its own code in the JSON text. A null body
            // gets 460, tags without a container get 464, and a tag with an empty name gets 468.
            // Raw strings are used so that a literal null can be sent. The doubled braces in the
            // interpolated string are literal braces.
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
            // d1 and d2 are added, d2 is tagged with Hot, and d1 is removed. The remove reply then
            // holds only d2, carrying the tag id.
            await this.admin.Post("/ContainerItems/", new { containerId = reviewSet, operation = "add", items = new object[] { new { itemId = "d1" }, new { itemId = "d2" } } });
            await this.admin.Post("/ContainerItems/", new { containerId = reviewSet, operation = "update", items = new[] { new { itemId = "d2", tags = new[] { tag } } } });
            var items = (await this.admin.Post("/ContainerItems/", new { containerId = reviewSet, operation = "remove", items = new[] { new { itemId = "d1" } } })).GetProperty("containers")[0].GetProperty("items");
            Assert.Equal(tag, items.EnumerateArray().Single().GetProperty("tags")[0].GetInt32());
            // Tagging with the review set's own id, which is not a tag, is refused with code 3.
            Assert.Equal(3, Error(await this.admin.Post("/ContainerItems/", new { containerId = reviewSet, operation = "add", items = new[] { new { itemId = "d3", tags = new[] { reviewSet } } } })));
            // Search queries are kept per tag-set container. The same call on the review set gives
            // code 2.
            await this.admin.Post("UpdateSearchQuery", new { containerId = set, query = "subject:merger" });
            Assert.Equal("subject:merger", (await this.admin.Post("GetRecentSearches", new { containerId = set }))[0].Str("query"));
            Assert.Equal(2, Error(await this.admin.Post("UpdateSearchQuery", new { containerId = reviewSet, query = "x" })));
        }

        [Fact]
        public async Task SharedRightsAreAcceptedAndInherited()
        {
            int set = Id(await Container("shared " + Guid.NewGuid(), 2));
            int tag = Id((await this.admin.Post("/EDiscovery/Tags", new { container = new { containerId = set }, tags = new[] { new { name = "Hot" } } })).GetProperty("containers")[0]);
            // Sharing the set with user 2 at permission value 3 grants nothing until that user
            // accepts. Before acceptance the reviewer sees 0 on the set; afterwards it sees 3 on
            // the tag inside it, so the tag carries the set's share.
            await this.admin.Post("/PerformContainerOperation/", new { operation = "invite", container = new { containerId = set, shares = new[] { new { userId = 2, permissions = 3 } } } });
            Assert.Equal(0, (await this.reviewer.Get($"GetUserPermissionsOnEntity?entityType=0&entityId={set}")).GetInt32());
            await this.reviewer.Post("/PerformContainerOperation/", new { operation = "accept", container = new { containerId = set } });
            Assert.Equal(3, (await this.reviewer.Get($"GetUserPermissionsOnEntity?entityType=2&entityId={tag}")).GetInt32());
            // The shared-objects list shows user 2. Enabling inheritance on the tag is refused
            // with code 2 for the reviewer and allowed for the admin.
            Assert.Equal(2, (await this.admin.Get($"/Ediscovery/{set}/0/SharedObjects"))[0].Int("userId"));
            Assert.Equal(2, Error(await this.reviewer.Post("EnableInheritance", new { items = new[] { new { entityId = tag } } })));
            Assert.Equal(0, Error(await this.admin.Post("EnableInheritance", new { items = new[] { new { entityId = tag } } })));
        }

        [Fact]
        public async Task CasesArePagedSortedAndRunJobs()
        {
            // The "N" format drops the dashes from the GUID. The cases are named prefix0, prefix1
            // and prefix2.
            string prefix = Guid.NewGuid().ToString("N");
            var ids = new int[3];
            for (int i = 0; i < 3; i++)
            {
                ids[i] = Id((await this.admin.Post("performCaseOperation", new { operation = "create", caseName = prefix + i })).GetProperty("containers")[0]);
            }
            // Sorting by name descending gives prefix2, prefix1, prefix0. startIndex 1 with
            // pageSize 1 then picks prefix1, while totalRecords still counts all 3 listed ids.
            var page = await this.admin.Get($"caseManager/getCaseList?sortBy=containerName&sortDirection=DESC&startIndex=1&pageSize=1&caseIdList={string.Join(",", ids)}");
            Assert.Equal(3, page.Int("totalRecords"));
            Assert.Equal(new[] { prefix + 1 }, Names(page));
            // Mapping client 3 to the first case makes fileserver01 one of its user clients and
            // removes it from the clients still applicable to a hold. An unknown custodian id
            // gives code 3.
            await this.admin.Post("performCaseOperation", new { operation = "mapClients", caseId = ids[0], clients = new[] { 3 } });
            Assert.Equal(3, Error(await this.admin.Post("performCaseOperation", new { operation = "addCustodians", caseId = ids[0], custodians = new[] { 999999 } })));
            Assert.Equal("fileserver01", (await this.admin.Post("caseManager/getCaseUserClients", new { caseId = ids[0] }))[0].Str("clientName"));
            Assert.DoesNotContain("fileserver01", (await this.admin.Post("caseManager/getClientsOrGroupsApplicableToHold", new { caseId = ids[0] })).GetProperty("clients").GetRawText());
            // Running a job for app type 33 records that type on the case, and the job shows up as
            // the case's first client job.
            int jobId = (await this.admin.Get($"runImmediateJobForCase?caseId={ids[0]}&appTypes=33")).Int("jobId");
            Assert.Equal(33, (await this.admin.Get($"getCaseClientAndAppTypeInfo?CaseId={ids[0]}")).GetProperty("appTypes")[0].GetInt32());
            Assert.Equal(jobId, (await this.admin.Post("getCaseClientJobDetails", new { caseId = ids[0] })).GetProperty("jobs")[0].Int("jobId"));
        }

        [Fact]
        public async Task UsersAndDomainsAreResolved()
        {
            Assert.Contains("CORP", (await this.admin.Get("getDomains")).GetProperty("domains").GetRawText());
            Assert.Contains("CORP", await this.admin.GetStringAsync("getActiveDirectoryAndCommCellDomains"));
            // With one known and one unknown name, only the reviewer comes back, as userId 2. With
            // the unknown name alone, the reply echoes that name.
            var users = await this.admin.Post("validateUsers", new { users = new object[] { new { userName = "reviewer" }, new { userName = "ghost" } } });
            Assert.Equal(2, users.GetProperty("users").EnumerateArray().Single().Int("userId"));
            Assert.Equal("ghost", (await this.admin.Post("validateUsers", new { users = new[] { new { userName = "ghost" } } })).GetProperty("users")[0].Str("userName"));
            // Escaped so its slashes and equals signs travel as a single query value.
            string dn = Uri.EscapeDataString("/o=CORP/ou=Exchange/cn=Recipients/cn=analyst");
            Assert.Equal("analyst@corp.gallanix.test", (await this.admin.Get($"getUserSmtp?legacyDN={dn}")).Str("email"));
            Assert.Equal("[\"analysts\"]", (await this.admin.Post("GetComplianceUsersAndGroups", new { namePattern = "analyst" })).GetProperty("groups").GetRawText());
            // Matching is by the domain part of the address; with offset 2 and pageSize 1 exactly
            // one address comes back.
            Assert.Equal("[\"reviewer@gallanix.test\"]", await this.admin.GetStringAsync("SMTPSuggestions?name=gallanix.test&offset=2&pageSize=1"));
            Assert.Contains("laptop01", await (await this.admin.PostAsync("getClientList?userName=admin&siteMode=1", null)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DatabaseLookUpsReadTheSeed()
        {
            // These routes return bare values, so the raw text is compared. User 3's groups must
            // come back as [2,1] in that order. An unknown subclient gives HTTP 404 rather than an
            // errorCode.
            Assert.Equal("4", await this.admin.GetStringAsync("/dblayer/GetPublicSharingUserId"));
            Assert.Equal("[2,1]", await this.admin.GetStringAsync("/dblayer/GetGroupIdsOfUser?userId=3"));
            Assert.Equal("500", await this.admin.GetStringAsync("dblayer/GetBulkDeleteThreshold?subclientId=2"));
            Assert.Equal("mailserver01", await (await this.admin.PostAsync("dblayer/GetCIServer", System.Net.Http.Json.JsonContent.Create(new { subclientId = 2 }))).Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await this.admin.GetAsync("/dblayer/GetDelimiter?subclientId=999")).StatusCode);
        }

        [Fact]
        public async Task CommandsFollowCapabilities()
        {
            // Commands follow the caller's rights: the admin sees one case command and the
            // reviewer none, and HasCommandRights answers True and False respectively.
            Assert.Equal(1, (await this.admin.Post("GetCommands", new { entityType = "case" })).GetArrayLength());
            Assert.Equal(0, (await this.reviewer.Post("GetCommands", new { entityType = "case" })).GetArrayLength());
            Assert.Equal(("True", "False"), (await this.admin.GetStringAsync("HasCommandRights"), await this.reviewer.GetStringAsync("HasCommandRights")));
            // Serializing the names into one JSON string checks both content and order. With
            // orderBy=name, Export mailbox sorts ahead of Refresh tags.
            Assert.Equal("[\"Export mailbox\",\"Refresh tags\"]", JsonSerializer.Serialize((await this.reviewer.Get("ViewCommands?orderBy=name")).EnumerateArray().Select(c => c.Str("name"))));
            // Executing command 1 gives the admin a positive job id, while the reviewer gets code
            // 2.
            Assert.True((await this.admin.PostAsync("ExecuteCommand?Id=1", null).Json()).Int("jobId") > 0);
            Assert.Equal(2, Error(await this.reviewer.PostAsync("ExecuteCommand?Id=1", null).Json()));
            Assert.Equal("Export mailbox", (await this.admin.Get("GetOutlookCommands"))[0].Str("name"));
        }

        [Fact]
        public async Task WorkAreasKeepTheirData()
        {
            string email = Guid.NewGuid() + "@example.test";
            // The site is registered under a fresh email and addressed afterwards by the guid from
            // the reply.
            var site = await this.admin.Post("registerWASite", new { title = "Holds", email, domains = new[] { "CORP" }, reports = new[] { "holds" } });
            string guid = site.Str("guid");
            await this.admin.Post("updateRegisteredWASite", new { guid, title = "Hold site" });
            // StringContent without a media type sends the body as text/plain, unlike the JSON
            // helpers. The same holds for the getWAReports call below.
            await this.admin.PostAsync("addWAData", new StringContent($"{{\"guid\":\"{guid}\",\"data\":\"hello\"}}"));
            await this.admin.Post("addWAViewOnlyUser", new { guid, viewOnlyUsers = new[] { "a@x.test", "b@x.test" } });
            await this.admin.Post("deleteWAView", new { guid, viewOnlyUsers = new[] { "a@x.test" } });
            Assert.Equal(("hello", "[\"b@x.test\"]", "[\"CORP\"]"), (await this.admin.GetStringAsync($"getWASiteData?guid={guid}"), await this.admin.GetStringAsync($"getWAViewOnlyUser?guid={guid}"), await this.admin.GetStringAsync($"getWADomains?guid={guid}")));
            // The title lookup uses the email together with the numeric id from the registration
            // reply.
            Assert.Equal("Hold site", await this.admin.GetStringAsync($"getWASiteTitle?email={email}&id={site.Int("id")}"));
            Assert.Equal("[\"holds\"]", await (await this.admin.PostAsync("getWAReports", new StringContent($"{{\"guid\":\"{guid}\"}}"))).Content.ReadAsStringAsync());
            Assert.Equal(1, (await this.admin.Get($"getWASites?email={email}")).GetArrayLength());
            await this.admin.Post("deleteWASite", new { guid });
            // The first delete succeeds, so the second finds no site and gives code 2.
            Assert.Equal(2, Error(await this.admin.Post("deleteWASite", new { guid })));
        }

        [Fact]
        public async Task SettingsListsAndSignatures()
        {
            // The reply is expected to echo the stored theme.
            Assert.Equal("dark", (await this.reviewer.Post("setUserPref", new { prefs = new { theme = "dark" } })).Str("theme"));
            Assert.True((await this.admin.Get("GetCommServTimeZones")).GetArrayLength() > 0);
            Assert.Contains("INDEXED", await this.admin.GetStringAsync("getAllCIStates"));
            Assert.Equal("[33,137]", await this.admin.GetStringAsync("/GetAllowedAppTypesForAdminDelete"));
            // The expected signature is HMAC-SHA256 over the string to sign, keyed with the admin
            // user's key and Base64 encoded. It is URL-escaped in the query because Base64 can
            // contain plus, slash and equals signs.
            string signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes("admin-secret-key"), Encoding.UTF8.GetBytes("GET /bucket")));
            string url = $"isAwsSignatureValid?userName=admin&stringToSign={Uri.EscapeDataString("GET /bucket")}&clientIP=127.0.0.1&signature=";
            // The route answers true for the computed signature and false for the string wrong.
            Assert.Equal(("true", "false"), (await this.admin.GetStringAsync(url + Uri.EscapeDataString(signature)), await this.admin.GetStringAsync(url + "wrong")));
        }
    }
}
