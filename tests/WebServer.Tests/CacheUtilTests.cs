/*
 * Tests of the cache endpoints, run through an admin client and a reviewer client on one test host
 * per class. Each authenticated request leaves a session entry keyed "token:" plus the token. So
 * every test first makes a reviewer request to put that entry in place, then lists, dumps or
 * removes entries through the admin client. Listing keys also goes through the admin client, which
 * is why the admin's own entry is expected to survive every removal.
 */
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
    // The cache is the whole program's: these tests run when no other test can fill it.
    [CollectionDefinition(nameof(CacheUtilTests), DisableParallelization = true)]
    [Collection(nameof(CacheUtilTests))]
    public class CacheUtilTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private const string ReviewerKey = "token:" + Api.Reviewer;
        private readonly WebApplicationFactory<Program> factory;
        private readonly HttpClient admin;
        private readonly HttpClient reviewer;

        public CacheUtilTests(WebApplicationFactory<Program> factory)
        {
            this.factory = factory;
            this.admin = factory.Client(Api.Admin);
            this.reviewer = factory.Client(Api.Reviewer);
        }

        private async Task<string[]> Keys()
        {
            var info = await this.admin.Get("cache/metaInfo");
            return info.EnumerateArray().Select(e => e.Str("key")).ToArray();
        }

        [Fact]
        public async Task MetaInfoListsTheSessionLookups()
        {
            // Two lookups make the count at least 2. It may be higher because the class fixture
            // shares one host, and so one cache, among all tests of this class.
            await this.reviewer.GetAsync("cache/metaInfo");
            await this.reviewer.GetAsync("cache/metaInfo");
            var info = await this.admin.Get("cache/metaInfo");
            var entry = info.EnumerateArray().Single(e => e.Str("key") == ReviewerKey);
            Assert.Equal("User", entry.Str("type"));
            Assert.True(entry.Int("count") >= 2);
        }

        [Fact]
        public async Task DumpAnswersTheCachedValueOrNothing()
        {
            await this.reviewer.GetAsync("cache/metaInfo");
            var value = await this.admin.PostAsync("cache/dump?key=" + ReviewerKey, null).Json();
            Assert.Equal("reviewer", value.Str("name"));
            var unknown = await this.admin.PostAsync("cache/dump?key=nosuchkey", null).Json();
            // An unknown key still answers 200, with an empty JSON object as the body.
            Assert.Equal("{}", unknown.GetRawText());
        }

        [Fact]
        public async Task RemoveKeysRemovesThoseKeysOnly()
        {
            await this.reviewer.GetAsync("cache/metaInfo");
            var removed = await this.admin.Get($"/cache/removeKeys?keys={ReviewerKey},nosuchkey");
            // Only keys that were present come back, so nosuchkey is left out of the answer.
            Assert.Equal($"[\"{ReviewerKey}\"]", removed.GetRawText());
            Assert.DoesNotContain(ReviewerKey, await Keys());
            Assert.Contains("token:" + Api.Admin, await Keys());
        }

        [Fact]
        public async Task RefreshEmptiesTheCache()
        {
            await this.reviewer.GetAsync("cache/metaInfo");
            var removed = await this.admin.Get("cache/refresh");
            Assert.Contains(ReviewerKey, removed.EnumerateArray().Select(e => e.GetString()));
            // The admin's entry reappears because the listing request itself looks up the admin
            // token after the refresh.
            Assert.Equal(new[] { "token:" + Api.Admin }, await Keys());
        }

        [Fact]
        public async Task ClearRemovesTheKeysAndPrefixesOfTheBody()
        {
            await this.reviewer.GetAsync("cache/metaInfo");
            var none = await this.admin.PostAsJsonAsync("cache/clear", new { keys = new[] { "nosuchkey" } }).Json();
            // A key that is not cached removes nothing and leaves the other entries in place.
            Assert.Equal(0, none.GetArrayLength());
            Assert.Contains(ReviewerKey, await Keys());
            await this.admin.PostAsJsonAsync("cache/clear", new { prefixes = new[] { "token:" } }).Json();
            // The prefix clears every token entry, and the admin's entry comes back with the
            // listing request.
            Assert.Equal(new[] { "token:" + Api.Admin }, (await Keys()).Where(k => k.StartsWith("token:")));
        }

        [Fact]
        public async Task RequestsWithoutAKnownTokenGet401FromHandlerException()
        {
            // A null token sends no Authtoken header at all, while the unknown one sends a header
            // that matches no user.
            foreach (var token in new[] { null, "nosuchtoken" })
            {
                var response = await this.factory.Client(token).GetAsync("cache/metaInfo");
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                var error = await response.Content.ReadFromJsonAsync<JsonElement>();
                Assert.Equal(401, error.Int("errorCode"));
                Assert.False(string.IsNullOrEmpty(error.Str("errorMessage")));
            }
            // A rejected token leaves no cache entry behind.
            Assert.DoesNotContain("token:nosuchtoken", await Keys());
            // An unknown route answers 404 rather than 401, even with no token.
            Assert.Equal(HttpStatusCode.NotFound, (await this.factory.Client(null).GetAsync("/uns/nosuchroute")).StatusCode);
        }
    }
}
