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
    public class DownloadCenterTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin;
        private readonly HttpClient reviewer;

        public DownloadCenterTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
            this.reviewer = factory.Client(Api.Reviewer);
        }

        private async Task<int[]> Entities(params object[] entities)
        {
            var saved = await this.admin.Post("saveDownloadCenterLookupEntities", new { entities });
            return saved.GetProperty("entities").EnumerateArray().Select(e => e.GetProperty("entityId").GetInt32()).ToArray();
        }

        private async Task<int> Package(HttpClient client, object package)
        {
            return (await client.Post("saveDownloadCenterPackage", package)).GetProperty("packageId").GetInt32();
        }

        private static int ErrorCode(JsonElement resp, string field = "errorCode") => resp.GetProperty(field).GetInt32();

        private static int ListError(JsonElement resp) => resp.GetProperty("errList")[0].GetProperty("errorCode").GetInt32();

        [Fact]
        public async Task PackagesAreSavedReadAndDeletedByCapability()
        {
            int category = (await Entities(new { entityType = 1, name = "c-" + Guid.NewGuid() }))[0];
            int id = await Package(this.admin, new { name = "Tool", categoryId = category });
            Assert.Equal(3012, ErrorCode((await this.reviewer.Post("saveDownloadCenterPackage", new { name = "x", categoryId = category })).GetProperty("errorDetail")));
            int script = await Package(this.reviewer, new { name = "Script", categoryId = category, extraPropContainer = new { customScriptDescription = new { appCategory = 1 } } });
            Assert.Equal("Tool", (await this.admin.GetAsync($"getDownloadCenterPackageDetail?packageId={id}").Json()).GetProperty("name").GetString());
            Assert.Equal(new[] { script }, (await this.admin.GetAsync($"getRelatedPackages?category={category}&packageId={id}").Json()).EnumerateArray().Select(p => p.GetProperty("packageId").GetInt32()));
            Assert.Equal(3012, ListError(await this.reviewer.GetAsync($"deleteDownloadCenterPackage?packageId={id}").Json()));
            Assert.Equal(3012, ListError(await this.reviewer.GetAsync($"deleteDownloadCenterPackage?packageId={id},{script}").Json()));
            Assert.Equal(1001, ListError(await this.admin.GetAsync("deleteDownloadCenterPackage?packageId=1,x").Json()));
            Assert.Empty((await this.reviewer.GetAsync($"deleteDownloadCenterPackage?packageId={script}").Json()).GetProperty("errList").EnumerateArray());
            await this.admin.GetAsync($"deleteDownloadCenterPackage?packageId={id}&softDeletePkg=1").Json();
            Assert.True(CommServ.Instance.Packages.Find(id).deleted);
            Assert.Null(CommServ.Instance.Packages.Find(script));
        }

        [Fact]
        public async Task ReadmeAndReportDetail()
        {
            var ids = await Entities(new { entityType = 1, name = "r-" + Guid.NewGuid() }, new { entityType = 3, name = "Linux" });
            string guid = Guid.NewGuid().ToString();
            int v1 = await Package(this.admin, new { name = "Report", categoryId = ids[0], reportGUID = guid, engineVersion = 1, platforms = new[] { new { platformId = ids[1], readme = "first" } } });
            await Package(this.admin, new { name = "Report", categoryId = ids[0], reportGUID = guid, engineVersion = 3 });
            await this.admin.Post("SaveReadmeContent", new { packageId = v1, platforms = new[] { new { platformId = ids[1], readme = "second" } } });
            Assert.Equal("second", await this.admin.GetStringAsync($"GetReadmePreview?packageId={v1}&platformId={ids[1]}"));
            Assert.Equal(v1, (await this.admin.GetAsync($"GetReportDetail?reportGUID={guid}&engineVersion=2").Json()).GetProperty("packageId").GetInt32());
            Assert.Equal(3012, ErrorCode((await this.reviewer.GetAsync($"GetReportDetail?reportGUID={guid}&engineVersion=2").Json()).GetProperty("errorDetail")));
        }

        [Fact]
        public async Task ImportedPackagesAreFoundBySearch()
        {
            int category = (await Entities(new { entityType = 1, name = "s-" + Guid.NewGuid() }))[0];
            string word = "w" + Guid.NewGuid().ToString("N");
            string guid = Guid.NewGuid().ToString();
            int tool = await Package(this.admin, new { name = "Tool", description = word, categoryId = category });
            foreach (int version in new[] { 1, 2 })
            {
                await Package(this.admin, new { name = word + " v" + version, categoryId = category, reportGUID = guid, engineVersion = version });
            }
            Assert.Equal(3012, ErrorCode(await this.reviewer.GetAsync("ImportPackages").Json()));
            Assert.Equal(0, ErrorCode(await this.admin.GetAsync("ImportPackages").Json()));
            var found = await this.admin.Post("searchPackages?release=11", new { keyword = word });
            Assert.Equal(3, found.GetProperty("totalHits").GetInt32());
            Assert.Contains($"packageId=\"{tool}\"", (await this.admin.Post("searchPackages", new { keyword = "description:" + word })).GetProperty("packagesXml").GetString());
            var reports = await this.admin.Post("searchReports?release=11", new { keyword = word });
            Assert.Equal(new[] { word + " v2" }, reports.GetProperty("packages").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
            Assert.Equal(2, (await this.admin.Post("searchReports?release=11&allowDuplicatePackages=true", new { keyword = word })).GetProperty("packages").GetArrayLength());
            Assert.Contains(word + " v1", (await this.admin.Post("searchReports", new { keyword = word })).GetProperty("packagesXml").GetString());
            await this.admin.GetAsync($"deleteDownloadCenterPackage?packageId={tool}").Json();
            await this.admin.GetAsync("syncDownloadCenterPackagesWithSearchServer?force=false").Json();
            Assert.Equal(2, (await this.admin.Post("searchPackages?release=11", new { keyword = word })).GetProperty("totalHits").GetInt32());
            Assert.True((await this.admin.GetAsync("GetDownloadCenterStatus").Json()).GetProperty("isSetUp").GetBoolean());
        }

        [Fact]
        public async Task ReassociateMovesPackagesAndLookupsKeepProperties()
        {
            var ids = await Entities(new { entityType = 1, name = "a-" + Guid.NewGuid() }, new { entityType = 1, name = "b-" + Guid.NewGuid(), properties = new { restricted = "true" } });
            await this.admin.Post("saveDownloadCenterSubCategory", new { categoryId = ids[0], subCategories = new[] { new { name = "sub" } } });
            Assert.Equal(1, (await this.admin.Post("getDownloadCenterLookupData", new { categoryId = ids[0] })).GetProperty("entities").EnumerateArray().Count(e => e.GetProperty("parentId").GetInt32() == ids[0]));
            int id = await Package(this.admin, new { name = "Moved", categoryId = ids[0] });
            Assert.Equal(3012, ErrorCode(await this.reviewer.PostAsync($"reassociateDownloadCenterPackages?entityType=1&oldEntityId={ids[0]}&newEntityId={ids[1]}", null).Json()));
            await this.admin.PostAsync($"reassociateDownloadCenterPackages?entityType=1&oldEntityId={ids[0]}&newEntityId={ids[1]}", null).Json();
            Assert.Equal(ids[1], CommServ.Instance.Packages.Find(id).categoryId);
            Assert.DoesNotContain("Moved", await this.reviewer.GetStringAsync("DownloadPackages"));
            Assert.Contains("Moved", await this.admin.GetStringAsync("DownloadPackages"));
            await this.admin.Post("saveEntityProperties", new { entities = new[] { new { entityId = ids[0], properties = new { anonymous = "true" } } } });
            Assert.Equal("true", (await this.admin.GetAsync($"GetEntityProperties?entityType=1&propName=anonymous").Json()).GetProperty(ids[0].ToString()).GetString());
            Assert.Equal("true", (await this.admin.GetAsync($"GetAllEntityProperties?entityType=1&entityId={ids[1]}").Json()).GetProperty(ids[1].ToString()).GetProperty("restricted").GetString());
            Assert.Contains(ids[0], (await this.admin.GetAsync("GetDownloadCenterAnonymousEntities").Json()).EnumerateArray().Select(e => e.GetProperty("entityId").GetInt32()));
            Assert.Equal(2, ErrorCode(await this.admin.Post("saveEntityProperties", new { entities = new[] { new { entityId = 999999 } } })));
        }

        [Fact]
        public async Task RepositoriesHoldUploadedFilesAndAuditDownloads()
        {
            string path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "repo-" + Guid.NewGuid())).FullName;
            Assert.Equal(2, ErrorCode(await this.admin.Post("AddPackageRepository", new { name = "bad", path = Path.Combine(path, "missing") })));
            int repo = (await this.admin.Post("AddPackageRepository", new { name = "share", path })).GetProperty("repositoryId").GetInt32();
            Assert.Contains(path, await this.admin.GetStringAsync("GetAvailRepositories"));
            Assert.True((await this.admin.GetAsync("getLocalPackageRepository").Json()).GetProperty("isLocal").GetBoolean());
            Assert.Equal(0, ErrorCode(await this.admin.PostAsync($"DCLoginContentStore?packageRepositoryId={repo}", null).Json()));
            Assert.Equal("http://localhost/", await this.admin.GetStringAsync($"GetWebconsoleUrl?RepositoryId={repo}"));
            await this.admin.PostAsync($"uploadFileToDC/{repo}?browsePath=tools/run.sh", new StringContent("echo run")).Json();
            Assert.Equal("echo run", File.ReadAllText(Path.Combine(path, "tools", "run.sh")));
            Assert.Equal(2, ErrorCode(await this.admin.PostAsync($"uploadFileToDC/{repo}?browsePath=../escape.sh", new StringContent("x")).Json()));
            Assert.Equal("run.sh", (await this.admin.GetAsync($"browseServerForPackageCreation?serverType=1&browsePath=tools&serverId={repo}").Json())[0].GetProperty("name").GetString());
            int category = (await Entities(new { entityType = 1, name = "f-" + Guid.NewGuid() }))[0];
            int id = await Package(this.admin, new { name = "Run", categoryId = category, platforms = new[] { new { repositoryId = repo, files = new[] { "tools/run.sh" } } } });
            Assert.Equal(8, (await this.admin.GetAsync($"File/ResultItemMetaData?aFileId={id}&aFileOffset=0").Json())[0].GetProperty("size").GetInt32());
            await this.admin.GetAsync($"auditFileDownload?server=s&client=c&filePath=tools/run.sh&packageId={id}&platformId=0&packageDownloadType=1").Json();
            Assert.Equal(1, CommServ.Instance.Packages.Find(id).downloadCount);
            Assert.Equal(2, ErrorCode(await this.admin.GetAsync("auditFileDownload?packageId=999999").Json()));
        }
    }
}
