using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Stubs;
using Xunit;

namespace WebServer.Tests
{
    public class SeaMessagesTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin;

        public SeaMessagesTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
        }

        private static StringContent Text(string text) => new StringContent(text, Encoding.UTF8, "text/plain");

        private async Task<(int cloudId, int dsId)> DataSource(int connectionId = 0, string docs = null)
        {
            var cloud = await this.admin.Post("cloud/create", new { cloudName = "dc-" + Guid.NewGuid(), nodes = new[] { new { clientId = 3, port = 20600 } } });
            int cloudId = cloud.GetProperty("cloudId").GetInt32();
            var fields = new[] { new { name = "subject", type = "text_general" }, new { name = "owner", type = "string" } };
            var ds = await this.admin.Post("dcube/createDatasource", new { datasourceName = "ds-" + Guid.NewGuid(), datasourceType = 5, cloudId, connectionId, fields, properties = new { owner = "legal" } });
            int dsId = ds.GetProperty("datasource").GetProperty("datasourceId").GetInt32();
            if (docs != null)
            {
                await this.admin.Post($"dcube/post/json/{dsId}", docs);
            }
            return (cloudId, dsId);
        }

        private const string Mails = "[{\"id\":\"m1\",\"subject\":\"Quarterly report\",\"owner\":\"bob\"},{\"id\":\"m2\",\"subject\":\"Lunch\",\"owner\":\"alice\"}]";

        private static int NumFound(JsonElement answer) => answer.GetProperty("response").GetProperty("numFound").GetInt32();

        [Fact]
        public async Task ConnectionsAreStoredAndRead()
        {
            int id = (await this.admin.Post("dcube/createConnection", new { connectionName = "share", path = "/tmp" })).GetProperty("connectionId").GetInt32();
            Assert.Equal("/tmp", (await this.admin.GetAsync($"dcube/GetConnection?connectionId={id}").Json()).GetProperty("path").GetString());
            Assert.Equal(2, (await this.admin.GetAsync("dcube/GetConnection?connectionId=999999").Json()).GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task DataSourcesAreMadeListedAndDeleted()
        {
            var (cloudId, dsId) = await DataSource(0, Mails);
            var ds = CommServ.Instance.DataSources.Find(dsId);
            Assert.NotNull(IndexServer.Instance.GetCore(cloudId, ds.coreName));
            Assert.Equal(3, (await this.admin.Post("dcube/createDatasource", new { datasourceName = ds.datasourceName.ToUpper(), cloudId })).GetProperty("errorCode").GetInt32());
            Assert.Equal(1, (await this.admin.Post("dcube/createDatasource", new { datasourceName = "x", cloudId = 999999 })).GetProperty("errorCode").GetInt32());
            Assert.True((await this.admin.GetAsync($"dcube/isDataSourceNameExists?datasourceName={ds.datasourceName}").Json()).GetBoolean());
            var basic = await this.admin.GetAsync($"dcube/GetBasicDataSourcesInfo?cloudId={cloudId}&retrieveurl=true").Json();
            Assert.Equal($"http://localhost:20600/solr/{ds.coreName}", basic.EnumerateArray().Single().GetProperty("url").GetString());
            Assert.Equal(dsId, (await this.admin.GetAsync($"dcube/GetDataSources?datasourceId={dsId}&type=5").Json())[0].GetProperty("datasourceId").GetInt32());
            Assert.Equal(0, (await this.admin.GetAsync($"dcube/GetDataSources?datasourceId={dsId}&type=9").Json()).GetArrayLength());
            var byProperty = await this.admin.GetStringAsync($"dcube/GetDataSourceByCloudId/{cloudId}/owner/legal");
            Assert.Contains(ds.datasourceName, byProperty);
            Assert.Equal("[]", await this.admin.GetStringAsync($"dcube/GetDataSourceByCloudId/{cloudId}/owner/other"));

            await this.admin.PostAsync($"dcube/deletedata/{dsId}?deletequery=owner:bob", null).Json();
            Assert.Equal(1, NumFound(await this.admin.GetAsync($"dcube/search/{dsId}/default").Json()));
            await this.admin.PostAsync($"dcube/deleteDataSource/{dsId}", null).Json();
            Assert.Equal(0, (await this.admin.GetAsync($"dcube/GetDataSources?datasourceId={dsId}").Json()).GetArrayLength());
            Assert.NotNull(IndexServer.Instance.GetCore(cloudId, ds.coreName));
            await this.admin.PostAsync($"dcube/deleteDataSource/{dsId}?harddelete=true", null).Json();
            Assert.Null(CommServ.Instance.DataSources.Find(dsId));
        }

        [Fact]
        public async Task DataInIsIndexedAndCounted()
        {
            var (_, dsId) = await DataSource(0, Mails);
            var csv = await this.admin.PostAsync($"dcube/post/csv/{dsId}", Text("id,subject,owner\nm3,\"Report, final\",alice")).Json();
            Assert.Equal(3, csv.GetProperty("pushCount").GetInt32());
            var upload = await this.admin.PostAsync($"dcube/{dsId}/file/action/upload?requestId=memo", Text("[{\"subject\":\"Uploaded memo\"}]")).Json();
            Assert.Equal(4, upload.GetProperty("numFound").GetInt32());
            string folder = await this.admin.GetStringAsync($"dcube/uploadinfo?datasourceId={dsId}");
            Assert.True(File.Exists(Path.Combine(folder, "memo.json")));
            await this.admin.PostAsync($"dcube/{dsId}/uploadfile", Text("subject\nsecond")).Json();
            Assert.Equal(5, (await this.admin.GetAsync($"dcube/GetPushCounter?datasourceId={dsId}").Json()).GetProperty("pushCount").GetInt32());
            Assert.Equal(1, (await this.admin.Post($"dcube/post/json/{dsId}", "not json")).GetProperty("errorCode").GetInt32());
            await this.admin.Post("dcube/metainfo", new { datasourceId = dsId, metaInfo = new { crawler = "fs" } });
            Assert.Equal("fs", CommServ.Instance.DataSources.Find(dsId).metaInfo["crawler"]);
        }

        [Fact]
        public async Task SchemaIsEditedAndPushedToTheCore()
        {
            var (_, dsId) = await DataSource(0, Mails);
            Assert.Equal(1, (await this.admin.Post("dcube/updateschema", new { datasourceId = dsId, fields = new[] { new { name = "size", type = "plong" } } })).GetProperty("changedFields").GetArrayLength());
            Assert.Equal(3, (await this.admin.Post("dcube/updateschema", new { datasourceId = dsId, fields = new[] { new { name = "size" } } })).GetProperty("errorCode").GetInt32());
            await this.admin.Post("dcube/updateschema?isEdit=true", new { datasourceId = dsId, fields = new[] { new { name = "size", type = "pint" } } });
            var schema = await this.admin.GetAsync($"dcube/getDSSchema/{dsId}").Json();
            Assert.Equal("pint", schema.GetProperty("fields").EnumerateArray().Single(f => f.GetProperty("name").GetString() == "size").GetProperty("type").GetString());
            await this.admin.PostAsync($"dcube/schema/addFieldType/{dsId}", Text("[{\"name\":\"text_en\"}]")).Json();
            Assert.True(SeaCore(dsId).FieldTypes.ContainsKey("text_en"));
            await this.admin.PostAsync($"dcube/deletefield/{dsId}/size", null).Json();
            Assert.False(SeaCore(dsId).Schema.ContainsKey("size"));
            Assert.Equal(2, (await this.admin.PostAsync($"dcube/deletefield/{dsId}/size", null).Json()).GetProperty("errorCode").GetInt32());
            var luke = await this.admin.GetAsync($"dcube/search/{dsId}/admin/luke").Json();
            Assert.Equal(2, luke.GetProperty("fields").GetProperty("owner").GetProperty("docs").GetInt32());
        }

        private static Core SeaCore(int dsId) => IndexServer.Instance.GetCore(CommServ.Instance.DataSources.Find(dsId).cloudId, CommServ.Instance.DataSources.Find(dsId).coreName);

        [Fact]
        public async Task SearchJoinsHandlerQueryAndBodyParameters()
        {
            var (_, dsId) = await DataSource(0, Mails);
            Assert.Equal(1, NumFound(await this.admin.GetAsync($"dcube/search/{dsId}/default?q=report&fq=owner:bob").Json()));
            var posted = await this.admin.PostAsync($"dcube/search/{dsId}/default?fl=id", new FormUrlEncodedContent(new[] { KeyValue("q", "subject:lunch") })).Json();
            Assert.Equal("m2", posted.GetProperty("response").GetProperty("docs")[0].GetProperty("id").GetString());
            int handlerId = CommServ.Instance.Handlers.Single(h => h.datasourceId == dsId).handlerId;
            Assert.Equal(2, NumFound(await this.admin.GetAsync($"dcube/handler/{handlerId}").Json()));
            var byId = await this.admin.PostAsync($"dcube/handler/{handlerId}/select", new StringContent("{\"searchParams\":[{\"key\":\"q\",\"value\":\"owner:alice\"}]}", Encoding.UTF8, "application/json")).Json();
            Assert.Equal(1, NumFound(byId));
            var unknown = await this.admin.GetAsync("dcube/handler/999999");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Contains("errLogMessage", await unknown.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadRequest, (await this.admin.GetAsync($"dcube/handler/{handlerId}?q=subject:(((")).StatusCode);
            Assert.Contains("errorCode", await this.admin.GetStringAsync($"dcube/search/{dsId}/nosuchhandler"));
        }

        private static System.Collections.Generic.KeyValuePair<string, string> KeyValue(string key, string value) => new System.Collections.Generic.KeyValuePair<string, string>(key, value);

        [Fact]
        public async Task JobsCrawlTheConnectionAndKeepStatusAndHistory()
        {
            string share = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid())).FullName;
            File.WriteAllText(Path.Combine(share, "a.csv"), "id,subject\nf1,Contract draft\nf2,Budget");
            int connectionId = (await this.admin.Post("dcube/createConnection", new { connectionName = "share", path = share })).GetProperty("connectionId").GetInt32();
            var (_, dsId) = await DataSource(connectionId);
            var started = await this.admin.PostAsync($"dcube/startjob/{dsId}", null).Json();
            Assert.Equal(("Completed", 2), (started.GetProperty("jobStatus").GetString(), started.GetProperty("numFound").GetInt32()));
            int jobId = started.GetProperty("jobId").GetInt32();
            Assert.Equal(jobId, (await this.admin.GetAsync($"dcube/GetStatus/{dsId}?jobId={jobId}").Json()).GetProperty("jobId").GetInt32());
            Assert.Equal("Paused", (await this.admin.PostAsync($"dcube/SetStatus/{dsId}", Text("Paused")).Json()).GetProperty("status").GetString());
            var synced = await this.admin.PostAsync("dcube/syncdsstatus", null).Json();
            Assert.Equal("Completed", synced.EnumerateArray().Single(s => s.GetProperty("datasourceId").GetInt32() == dsId).GetProperty("status").GetString());
            Assert.Equal(jobId, (await this.admin.GetAsync($"dcube/GetHistory/{dsId}").Json()).GetProperty("jobs")[0].GetProperty("jobId").GetInt32());
            Assert.Equal(2, (await this.admin.PostAsync($"dcube/stopjob/{dsId}", null).Json()).GetProperty("errorCode").GetInt32());
            await this.admin.Post("dcube/schedule", new { datasourceId = dsId, schedule = "0 2 * * *" });
            Assert.Equal("0 2 * * *", CommServ.Instance.DataSources.Find(dsId).schedule);
        }

        [Fact]
        public async Task AccessNodesDriversAndCrawlerInfo()
        {
            var nodes = await this.admin.GetAsync("dcube/accessNodes/3?datasourceType=9").Json();
            Assert.Equal(new[] { "commserve" }, nodes.EnumerateArray().Select(n => n.GetProperty("clientName").GetString()));
            var (cloudId, dsId) = await DataSource();
            Assert.Equal(2, (await this.admin.GetAsync($"dcube/GetJDBCDrivers/{cloudId}").Json()).GetArrayLength());
            Assert.Equal($"dcube/post/json/{dsId}", (await this.admin.GetAsync($"dcube/downloadFSCrawler?datasourceId={dsId}").Json()).GetProperty("jsonUrl").GetString());
        }
    }
}
