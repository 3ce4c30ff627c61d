/*
 * Tests of the central index endpoints, run mostly through the admin client. Each test builds its
 * own mailbox with Mailbox, whose owner, client name and ids all carry a fresh GUID, and filters
 * by that owner. That way items from other tests on the shared host never enter its counts or
 * result lists. Most checks compare ids, counts or removed lists against the four items Mailbox
 * inserts: the root, the Inbox folder, m1 dated two days back with size 120, and m2 dated now with
 * state 2 and size 30.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    public class CentralIndexTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin;
        private readonly WebApplicationFactory<Program> factory;

        public CentralIndexTests(WebApplicationFactory<Program> factory)
        {
            this.factory = factory;
            this.admin = factory.Client(Api.Admin);
        }

        // A mailbox of a new owner: root, Inbox, two mails of it, and a file of another client.
        private async Task<string> Mailbox()
        {
            string o = "o" + Guid.NewGuid().ToString("N");
            await this.admin.Post("InsertNewItems", new { items = new object[] {
                new { contentId = o, path = $"/{o}", owner = o, clientName = o, mtime = "2026-01-01T00:00:00Z" },
                new { contentId = o + "f", parentGuid = o, path = $"/{o}/Inbox", owner = o, clientName = o, mtime = "2026-01-01T00:00:00Z" },
                new { contentId = o + "m1", parentGuid = o + "f", path = $"/{o}/Inbox/m1", name = "Merger " + o, content = "merger is confidential, mail bob@beta.test", owner = o, clientName = o, mtime = DateTime.UtcNow.AddDays(-2), metadata = new { size = "120" } },
                new { contentId = o + "m2", parentGuid = o + "f", path = $"/{o}/Inbox/m2", name = "Lunch " + o, owner = o, clientName = o, mtime = DateTime.UtcNow, state = 2, metadata = new { size = "30" } } } });
            return o;
        }

        private static string[] Ids(JsonElement items) => items.EnumerateArray().Select(i => i.Str("contentId")).ToArray();

        private static string[] Removed(JsonElement resp) => resp.GetProperty("removed").EnumerateArray().Select(i => i.GetString()).ToArray();

        [Fact]
        public async Task SearchesPageAggregateAndSuggest()
        {
            string o = await Mailbox();
            // Both mails match the keyword and rows is 1. Sorted by path, m1 comes first, so the
            // next page holds m2.
            var first = await this.admin.Post("doSync", new { keyword = "name:merger OR name:lunch", filters = new[] { "owner:" + o }, rows = 1, sort = "path asc" });
            string next = await this.admin.GetStringAsync($"getNextSearchResults?resultId={first.Str("resultId")}");
            Assert.Contains(o + "m2", next);
            Assert.Equal("false", await this.admin.GetStringAsync($"endReadSearchResults?resultId={first.Str("resultId")}"));
            var math = await this.admin.Post("doMathAnalyticsSearch", new { filters = new[] { "owner:" + o }, facetFields = new[] { "size" } });
            // Only m1 and m2 carry a size: 120 + 30 = 150.
            Assert.Equal(150, math.GetProperty("stats").GetProperty("size").Int("sum"));
            // Only m2 has state 2.
            Assert.Equal(1, (await this.admin.Post("GetFLAAggregates", new { filters = new[] { "owner:" + o }, facetFields = new[] { "state" } })).GetProperty("state").Int("2"));
            // The owner filter matches all four items of the mailbox.
            Assert.Equal(4, (await this.admin.Post("getStats", new { filters = new[] { "owner:" + o } })).Int("numFound"));
            // The suggestion item's name is unique to this run, so exactly one suggestion matches
            // the prefix.
            await this.admin.Post("InsertNewItems", new { items = new[] { new { contentId = o + "s", name = "sug" + o, owner = "admin" } } });
            Assert.Equal($"[\"sug{o}\"]", await (await this.admin.PostAsync($"getSuggestionsForField?fieldName=name&prefix=sug{o}", null)).Content.ReadAsStringAsync());
            // Each link is the previewUrlPrefix followed by the item's contentId.
            Assert.Contains($"<link>p/{o}m1</link>", await this.admin.GetStringAsync($"doGetRSSFeed?keyword=merger&pageSize=50&userName={o}&previewUrlPrefix=p/"));
            Assert.StartsWith("<b>merger</b>", await this.admin.GetStringAsync($"GetDocPreview?docid={o}m1&keyword=merger"));
            Assert.Equal(new[] { o + "m1", o + "m2" }, Ids(await this.admin.Get($"/doContentBrowse/?clientName={o}&path=/{o}/Inbox")));
            var range = new { fromTime = DateTime.UtcNow.AddDays(-3), toTime = DateTime.UtcNow.AddDays(-1) };
            // The first range, from three days back to one day back, holds m1. The second, from a
            // day back to a day ahead, holds m2, so m1's path is the first one found only in the
            // first range.
            var diff = await this.admin.Post("/doWebSearch/PITCompare", new { searchReq = new { filters = new[] { "owner:" + o } }, timeRange1 = range, timeRange2 = new { fromTime = DateTime.UtcNow.AddDays(-1), toTime = DateTime.UtcNow.AddDays(1) } });
            Assert.Equal($"/{o}/Inbox/m1", diff.GetProperty("onlyInFirst")[0].GetString());
            // The browse compare is sent without timeRange2 and is expected to answer 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await this.admin.PostAsync("/doBrowse/PITCompare", System.Net.Http.Json.JsonContent.Create(new { browseReq = new { clientName = o }, timeRange1 = range }))).StatusCode);
        }

        [Fact]
        public async Task ItemsAreChangedAndWalked()
        {
            string o = await Mailbox();
            await this.admin.Post("UpdateMetadata", new { items = new[] { new { contentId = o + "m2", metadata = new { size = "35" } } } });
            // An unknown contentId answers errorCode 2 inside a 200 response.
            Assert.Equal(2, (await this.admin.Post("UpdatePath", new { items = new[] { new { contentId = "nosuchitem", path = "/x" } } })).Int("errorCode"));
            // The transaction adds an item with no parent and deletes m1. So the walk down from
            // the root finds only the root, Inbox and m2.
            await this.admin.Post("SubmitTransaction", new { items = new object[] { new { contentId = o + "t", owner = o }, new { contentId = o + "m1", operation = "delete" } } });
            var children = await this.admin.Post("GetAllChildren?INCLUDE_CURRENT_ITEM=true&RETURN_FROM_TOP_TO_BOTTOM=true", new { items = new[] { new { contentId = o } } });
            Assert.Equal(new[] { o, o + "f", o + "m2" }, Ids(children));
            Assert.Equal(new[] { o, o + "f" }, Ids(await this.admin.Post("GetAllParents?RETURN_FROM_TOP_TO_BOTTOM=true", new { items = new[] { new { contentId = o + "m2" } } })));
            // Without RETURN_FROM_TOP_TO_BOTTOM, the current item m2 comes first, and it shows the
            // size 35 set above.
            Assert.Contains("35", (await this.admin.Post("GetAllParents?INCLUDE_CURRENT_ITEM=true", new { items = new[] { new { contentId = o + "m2" } } }))[0].GetRawText());
        }

        [Fact]
        public async Task DeletesAndErasesAnswerWhatTheyRemoved()
        {
            string o = await Mailbox();
            Assert.Equal(new[] { o + "m1" }, Removed(await this.admin.Post("/DeleteDocuments", new { contentIds = new[] { o + "m1" } })));
            // With no token, the uns route still answers 200 but reports error 1001. m2 therefore
            // stays in place for the erase below.
            var uns = await this.factory.Client(null).Post("/uns/DeleteDocuments", new { jobId = 0, contentIds = new[] { o + "m2" } });
            Assert.Equal(1001, uns.GetProperty("errList")[0].Int("errorCode"));
            Assert.Equal(new[] { o + "m2" }, Removed(await this.admin.Post("EraseByQuery", new { keyword = "name:lunch", filters = new[] { "owner:" + o } })));
            // Only the folder is listed because its mails are already gone.
            Assert.Equal(new[] { o + "f" }, Removed(await this.admin.Post("EraseItems", new { items = new[] { new { contentId = o + "f" } } })));
            Assert.Empty(Removed(await this.admin.Post("EraseDocs", new { searches = new[] { new { filters = new[] { "owner:nosuchowner" } } } })));
        }

        [Fact]
        public async Task TasksIndexTheirItemsAndMaintenanceCounts()
        {
            string o = await Mailbox();
            int taskId = (await this.admin.Post("CreateCITask", new { taskName = "t", contentIds = new[] { o + "m1", o + "m2" } })).Int("taskId");
            Assert.Equal("Completed", (await this.admin.Post("DoCITask", new { taskId })).Str("state"));
            // Running a completed task a second time answers errorCode 2.
            Assert.Equal(2, (await this.admin.Post("DoCITask", new { taskId })).Int("errorCode"));
            Assert.Equal("Ended", (await this.admin.Post("EndCITask", new { taskId })).Str("state"));
            var stats = await this.admin.Post("PopulateExchangeIdxStats", new { owner = o });
            Assert.Equal((1, 1), (stats.Int("INDEXED"), stats.Int("FAILED")));
            // A retention of 30 days removes the root and the folder, which carry the fixed mtime
            // set in Mailbox. The two mails are kept and are still listed under the folder path
            // below.
            Assert.Equal(new[] { o, o + "f" }, Removed(await this.admin.Post("/Office365/ProcessIdxRetentionRules", new { owner = o, retentionDays = 30 })));
            Assert.Equal(new[] { o + "m1", o + "m2" }, Ids(await this.admin.Get($"GetDataForFolder?user={o}&folder=/{o}/Inbox")));
        }

        [Fact]
        public async Task AnalysisFindsEntitiesAndEnginesAreListed()
        {
            var found = await this.admin.Post("DoAnalysis", new { text = "mail bob@beta.test, SSN 123-45-6789, confidential" });
            Assert.Equal(("bob@beta.test", "123-45-6789"), (found.GetProperty("Email")[0].GetString(), found.GetProperty("US SSN")[0].GetString()));
            // The unclosed group makes the pattern invalid, so its answer must be something other
            // than valid.
            Assert.NotEqual("valid", (await this.admin.Post("ContentAnalyzer/ValidateRegularExpression", new { nameValues = new { bad = "([" } })).Str("bad"));
            var role = await this.admin.PostAsync("/configureAnalyticsRole?clientID=3&indexPath=/idx&roleType=2&memory=8", null).Json();
            Assert.Equal("DataAnalytics", role.GetProperty("cloud").GetProperty("roles")[0].Str("roleName"));
            Assert.Contains("\"fileserver01\"", await this.admin.GetStringAsync("getAnalyticsGroups"));
        }
    }
}
