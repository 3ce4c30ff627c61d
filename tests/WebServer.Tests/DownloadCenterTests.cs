/*
 * Integration tests drive the download-center HTTP API through an in-process host, with one client
 * built for Api.Admin and one for Api.Reviewer. Each test makes its own lookup entities with
 * Guid-suffixed names, then saves packages through the same endpoints a caller would use. The
 * tests check either the JSON replies or the CommServ.Instance.Packages store directly. The
 * Entities and Package helpers return the ids the server assigned, and every later call in a test
 * is keyed on those ids. The reviewer client checks which calls come back with error code 3012 and
 * which go through.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Stubs;
using Xunit;

namespace WebServer.Tests
{
    /// <summary>
    /// IClassFixture hands every test in this class the same factory, so server state carries over
    /// between tests; unique names keep one test's entities apart from another's.
    /// </summary>
    public class DownloadCenterTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin;
        private readonly HttpClient reviewer;

        public DownloadCenterTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
            this.reviewer = factory.Client(Api.Reviewer);
        }

        /// <summary>
        /// Posts all given entities in one request and returns each reply entity's entityId in
        /// reply order; callers index the result assuming it matches the order passed in, e.g.
        /// ids[0] a category and ids[1] a platform.
        /// </summary>
        private async Task<int[]> Entities(params object[] entities)
        {
            var saved = await this.admin.Post("saveDownloadCenterLookupEntities", new { entities });
            return saved.GetProperty("entities").EnumerateArray().Select(e => e.Int("entityId")).ToArray();
        }

        /// <summary>
        /// Takes the client as a parameter so one helper covers both admin saves and reviewer
        /// saves.
        /// </summary>
        private async Task<int> Package(HttpClient client, object package)
        {
            return (await client.Post("saveDownloadCenterPackage", package)).Int("packageId");
        }

        /// <summary>
        /// Defaults to the top-level errorCode; the save and detail endpoints nest theirs, so
        /// callers pass the errorDetail sub-element instead.
        /// </summary>
        private static int ErrorCode(JsonElement resp, string field = "errorCode") => resp.Int(field);

        /// <summary>
        /// Delete replies carry an errList array; this reads the code of its first entry, so it
        /// expects at least one error.
        /// </summary>
        private static int ListError(JsonElement resp) => resp.GetProperty("errList")[0].Int("errorCode");

        [Fact]
        public async Task PackagesAreSavedReadAndDeletedByCapability()
        {
            // entityType 1 is used as a package category throughout these tests.
            int category = (await Entities(new { entityType = 1, name = "c-" + Guid.NewGuid() }))[0];
            int id = await Package(this.admin, new { name = "Tool", categoryId = category });
            // A plain package save by the reviewer is refused, yet the same save with a
            // customScriptDescription on the next line succeeds.
            Assert.Equal(3012, ErrorCode((await this.reviewer.Post("saveDownloadCenterPackage", new { name = "x", categoryId = category })).GetProperty("errorDetail")));
            int script = await Package(this.reviewer, new { name = "Script", categoryId = category, extraPropContainer = new { customScriptDescription = new { appCategory = 1 } } });
            // Even with a script description, the reviewer cannot update the admin's package by
            // passing its packageId.
            Assert.Equal(3012, ErrorCode((await this.reviewer.Post("saveDownloadCenterPackage", new { packageId = id, name = "x", categoryId = category, extraPropContainer = new { customScriptDescription = new { appCategory = 1 } } })).GetProperty("errorDetail")));
            // A platforms array whose only entry is null is rejected with 1003.
            Assert.Equal(1003, ErrorCode((await this.admin.Post("saveDownloadCenterPackage", new { name = "x", categoryId = category, platforms = new object[] { null } })).GetProperty("errorDetail")));
            Assert.Equal("Tool", (await this.admin.Get($"getDownloadCenterPackageDetail?packageId={id}")).Str("name"));
            // The category holds Tool and Script, and asking relative to Tool returns only Script,
            // so the package named in packageId is left out of its own related list.
            Assert.Equal(new[] { script }, (await this.admin.Get($"getRelatedPackages?category={category}&packageId={id}")).EnumerateArray().Select(p => p.Int("packageId")));
            Assert.Equal(3012, ListError(await this.reviewer.Get($"deleteDownloadCenterPackage?packageId={id}")));
            // A comma-separated list fails as a whole when one id is the admin's package, even
            // though the reviewer may delete Script alone.
            Assert.Equal(3012, ListError(await this.reviewer.Get($"deleteDownloadCenterPackage?packageId={id},{script}")));
            // A non-numeric entry in the id list gives 1001, while a missing packageId gives 1003
            // on the next line.
            Assert.Equal(1001, ListError(await this.admin.Get("deleteDownloadCenterPackage?packageId=1,x")));
            Assert.Equal(1003, ListError(await this.admin.Get("deleteDownloadCenterPackage")));
            // Success is an empty errList rather than a missing one.
            Assert.Empty((await this.reviewer.Get($"deleteDownloadCenterPackage?packageId={script}")).GetProperty("errList").EnumerateArray());
            // softDeletePkg=1 keeps the record and only flags it deleted, while the plain delete
            // of Script above removed it from the store, so Find returns null.
            await this.admin.Get($"deleteDownloadCenterPackage?packageId={id}&softDeletePkg=1");
            Assert.True(CommServ.Instance.Packages.Find(id).deleted);
            Assert.Null(CommServ.Instance.Packages.Find(script));
        }

        [Fact]
        public async Task ReadmeAndReportDetail()
        {
            // The second entity, type 3, serves as the platform id for the readme.
            var ids = await Entities(new { entityType = 1, name = "r-" + Guid.NewGuid() }, new { entityType = 3, name = "Linux" });
            string guid = Guid.NewGuid().ToString();
            // Both packages share one reportGUID, with engine versions 1 and 3.
            int v1 = await Package(this.admin, new { name = "Report", categoryId = ids[0], reportGUID = guid, engineVersion = 1, platforms = new[] { new { platformId = ids[1], readme = "first" } } });
            await Package(this.admin, new { name = "Report", categoryId = ids[0], reportGUID = guid, engineVersion = 3 });
            // Saving readme content for the same platform replaces "first" with "second", and the
            // preview comes back as plain text.
            await this.admin.Post("SaveReadmeContent", new { packageId = v1, platforms = new[] { new { platformId = ids[1], readme = "second" } } });
            Assert.Equal("second", await this.admin.GetStringAsync($"GetReadmePreview?packageId={v1}&platformId={ids[1]}"));
            // Asking for engine version 2 returns the version-1 package, not the version-3 one.
            Assert.Equal(v1, (await this.admin.Get($"GetReportDetail?reportGUID={guid}&engineVersion=2")).Int("packageId"));
            Assert.Equal(3012, ErrorCode((await this.reviewer.Get($"GetReportDetail?reportGUID={guid}&engineVersion=2")).GetProperty("errorDetail")));
        }

        [Fact]
        public async Task ImportedPackagesAreFoundBySearch()
        {
            int category = (await Entities(new { entityType = 1, name = "s-" + Guid.NewGuid() }))[0];
            // The "N" format gives 32 hex digits with no hyphens, so the keyword stays a single
            // word.
            string word = "w" + Guid.NewGuid().ToString("N");
            string guid = Guid.NewGuid().ToString();
            // Three packages carry the word: Tool in its description, and the two report versions
            // in their names.
            int tool = await Package(this.admin, new { name = "Tool", description = word, categoryId = category });
            foreach (int version in new[] { 1, 2 })
            {
                await Package(this.admin, new { name = word + " v" + version, categoryId = category, reportGUID = guid, engineVersion = version });
            }
            Assert.Equal(3012, ErrorCode(await this.reviewer.Get("ImportPackages")));
            // ImportPackages answers with a top-level errorCode, 0 for the admin.
            Assert.Equal(0, ErrorCode(await this.admin.Get("ImportPackages")));
            // With release=11 the reply is JSON with a totalHits count.
            var found = await this.admin.Post("searchPackages?release=11", new { keyword = word });
            Assert.Equal(3, found.Int("totalHits"));
            // Without release the reply is packagesXml instead, and the "description:" prefix
            // limits the match to that field.
            Assert.Contains($"packageId=\"{tool}\"", (await this.admin.Post("searchPackages", new { keyword = "description:" + word })).Str("packagesXml"));
            var reports = await this.admin.Post("searchReports?release=11", new { keyword = word });
            // Of the two reports sharing a reportGUID, only "v2", the higher engine version, is
            // returned.
            Assert.Equal(new[] { word + " v2" }, reports.GetProperty("packages").EnumerateArray().Select(p => p.Str("name")));
            // allowDuplicatePackages=true returns both versions.
            Assert.Equal(2, (await this.admin.Post("searchReports?release=11&allowDuplicatePackages=true", new { keyword = word })).GetProperty("packages").GetArrayLength());
            Assert.Contains(word + " v1", (await this.admin.Post("searchReports", new { keyword = word })).Str("packagesXml"));
            await this.admin.Get($"deleteDownloadCenterPackage?packageId={tool}");
            await this.admin.Get("syncDownloadCenterPackagesWithSearchServer?force=false");
            // After Tool is deleted and the sync runs, hits drop from 3 to 2.
            Assert.Equal(2, (await this.admin.Post("searchPackages?release=11", new { keyword = word })).Int("totalHits"));
            Assert.True((await this.admin.Get("GetDownloadCenterStatus")).GetProperty("isSetUp").GetBoolean());
        }

        [Fact]
        public async Task ReassociateMovesPackagesAndLookupsKeepProperties()
        {
            // The second category is created with restricted="true"; the restricted value is read
            // back unchanged further down.
            var ids = await Entities(new { entityType = 1, name = "a-" + Guid.NewGuid() }, new { entityType = 1, name = "b-" + Guid.NewGuid(), properties = new { restricted = "true" } });
            await this.admin.Post("saveDownloadCenterSubCategory", new { categoryId = ids[0], subCategories = new[] { new { name = "sub" } } });
            // The saved subcategory is the one entity whose parentId is the first category.
            Assert.Equal(1, (await this.admin.Post("getDownloadCenterLookupData", new { categoryId = ids[0] })).GetProperty("entities").EnumerateArray().Count(e => e.Int("parentId") == ids[0]));
            int id = await Package(this.admin, new { name = "Moved", categoryId = ids[0] });
            // The reassociate endpoint takes all its input from the query string, so the body is
            // null.
            Assert.Equal(3012, ErrorCode(await this.reviewer.PostAsync($"reassociateDownloadCenterPackages?entityType=1&oldEntityId={ids[0]}&newEntityId={ids[1]}", null).Json()));
            await this.admin.PostAsync($"reassociateDownloadCenterPackages?entityType=1&oldEntityId={ids[0]}&newEntityId={ids[1]}", null).Json();
            Assert.Equal(ids[1], CommServ.Instance.Packages.Find(id).categoryId);
            // Moved into the restricted category, the package drops out of the reviewer's
            // DownloadPackages text but stays in the admin's.
            Assert.DoesNotContain("Moved", await this.reviewer.GetStringAsync("DownloadPackages"));
            Assert.Contains("Moved", await this.admin.GetStringAsync("DownloadPackages"));
            await this.admin.Post("saveEntityProperties", new { entities = new[] { new { entityId = ids[0], properties = new { anonymous = "true" } } } });
            // The reply is an object keyed by entity id as a string, holding the asked property's
            // value.
            Assert.Equal("true", (await this.admin.Get($"GetEntityProperties?entityType=1&propName=anonymous")).GetProperty(ids[0].ToString()).GetString());
            // Properties given when the lookup entity was saved are returned later, keyed first by
            // entity id and then by property name.
            Assert.Equal("true", (await this.admin.Get($"GetAllEntityProperties?entityType=1&entityId={ids[1]}")).GetProperty(ids[1].ToString()).Str("restricted"));
            Assert.Contains(ids[0], (await this.admin.Get("GetDownloadCenterAnonymousEntities")).EnumerateArray().Select(e => e.Int("entityId")));
            // An unknown entity id gives errorCode 2.
            Assert.Equal(2, ErrorCode(await this.admin.Post("saveEntityProperties", new { entities = new[] { new { entityId = 999999 } } })));
        }

        [Fact]
        public async Task RepositoriesHoldUploadedFilesAndAuditDownloads()
        {
            // A fresh temp directory per run acts as the repository root.
            string path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "repo-" + Guid.NewGuid())).FullName;
            // A path that does not exist is rejected with 2, and no repository is added.
            Assert.Equal(2, ErrorCode(await this.admin.Post("AddPackageRepository", new { name = "bad", path = Path.Combine(path, "missing") })));
            int repo = (await this.admin.Post("AddPackageRepository", new { name = "share", path })).Int("repositoryId");
            Assert.Contains(path, await this.admin.GetStringAsync("GetAvailRepositories"));
            Assert.True((await this.admin.Get("getLocalPackageRepository")).GetProperty("isLocal").GetBoolean());
            // The query string carries the repositoryId and the body is null; errorCode 0 comes
            // back.
            Assert.Equal(0, ErrorCode(await this.admin.PostAsync($"DCLoginContentStore?packageRepositoryId={repo}", null).Json()));
            Assert.Equal("http://localhost/", await this.admin.GetStringAsync($"GetWebconsoleUrl?RepositoryId={repo}"));
            // browsePath is taken relative to the repository root, and the tools subfolder is
            // created for the file.
            await this.admin.PostAsync($"uploadFileToDC/{repo}?browsePath=tools/run.sh", new StringContent("echo run")).Json();
            Assert.Equal("echo run", File.ReadAllText(Path.Combine(path, "tools", "run.sh")));
            // A browsePath that climbs out of the root with "../" is rejected with 2.
            Assert.Equal(2, ErrorCode(await this.admin.PostAsync($"uploadFileToDC/{repo}?browsePath=../escape.sh", new StringContent("x")).Json()));
            // Browsing the tools folder of repository serverId lists run.sh as its first entry.
            Assert.Equal("run.sh", (await this.admin.Get($"browseServerForPackageCreation?serverType=1&browsePath=tools&serverId={repo}"))[0].Str("name"));
            int category = (await Entities(new { entityType = 1, name = "f-" + Guid.NewGuid() }))[0];
            int id = await Package(this.admin, new { name = "Run", categoryId = category, platforms = new[] { new { repositoryId = repo, files = new[] { "tools/run.sh" } } } });
            // aFileId is the package id; "echo run" is 8 bytes, hence size 8.
            Assert.Equal(8, (await this.admin.Get($"File/ResultItemMetaData?aFileId={id}&aFileOffset=0"))[0].Int("size"));
            await this.admin.Get($"auditFileDownload?server=s&client=c&filePath=tools/run.sh&packageId={id}&platformId=0&packageDownloadType=1");
            // One audited download raises downloadCount from 0 to 1.
            Assert.Equal(1, CommServ.Instance.Packages.Find(id).downloadCount);
            // Auditing an unknown package id gives errorCode 2.
            Assert.Equal(2, ErrorCode(await this.admin.Get("auditFileDownload?packageId=999999")));
        }
    }
}
