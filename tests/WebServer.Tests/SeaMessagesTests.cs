/*
 * Drives the data-source (dcube) endpoints through an in-process host and, for several checks,
 * looks past the HTTP replies into the CommServ and IndexServer instances to confirm stored
 * records and core state. DataSource() is the common setup: it creates a cloud on client 3 at port
 * 20600 and a type 5 source with subject and owner fields, and it can also post JSON documents.
 * Most tests seed the two-mail set Mails, so their expected counts follow from those rows. The
 * tests then index more data, edit schemas, search through handlers and federations, run jobs,
 * tag, export and compute statistics. Two clients, admin and reviewer, let handler sharing and ACL
 * filtering be compared.
 */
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
        /// <summary>
        /// Both clients reach the same host; comparing their results shows what sharing and ACLs
        /// change.
        /// </summary>
        private readonly HttpClient admin;
        private readonly HttpClient reviewer;

        public SeaMessagesTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
            this.reviewer = factory.Client(Api.Reviewer);
        }

        /// <summary>
        /// Sends the string as a UTF-8 text/plain body, for endpoints that take CSV, a status word
        /// or a raw query rather than a JSON object.
        /// </summary>
        private static StringContent Text(string text) => new StringContent(text, Encoding.UTF8, "text/plain");

        /// <summary>
        /// The defaults give a source with connectionId 0, no documents and clientId "0"; the
        /// dynamic federated test passes one shared clientId to group its two sources.
        /// </summary>
        private async Task<(int cloudId, int dsId)> DataSource(int connectionId = 0, string docs = null, string clientId = "0")
        {
            var cloud = await this.admin.Post("cloud/create", new { cloudName = "dc-" + Guid.NewGuid(), nodes = new[] { new { clientId = 3, port = 20600 } } });
            int cloudId = cloud.Int("cloudId");
            // In Solr terms owner is a string, so owner:X filters match the whole value, while
            // subject is text_general, so q=report matches a word inside "Quarterly report".
            var fields = new[] { new { name = "subject", type = "text_general" }, new { name = "owner", type = "string" } };
            // The owner "legal" stored in properties is what
            // GetDataSourceByCloudId/.../owner/legal matches later.
            var ds = await this.admin.Post("dcube/createDatasource", new { datasourceName = "ds-" + Guid.NewGuid(), datasourceType = 5, cloudId, connectionId, fields, properties = new { owner = "legal", clientId } });
            int dsId = ds.GetProperty("datasource").Int("datasourceId");
            // Documents are posted only when given; the job test leaves the source empty so that
            // the crawl alone fills it.
            if (docs != null)
            {
                await this.admin.Post($"dcube/post/json/{dsId}", docs);
            }
            return (cloudId, dsId);
        }

        /// <summary>
        /// Only m1's subject contains "report", and each mail has a different owner, so keyword and
        /// owner filters each pick out one of the two documents.
        /// </summary>
        private const string Mails = "[{\"id\":\"m1\",\"subject\":\"Quarterly report\",\"owner\":\"bob\"},{\"id\":\"m2\",\"subject\":\"Lunch\",\"owner\":\"alice\"}]";

        /// <summary>
        /// Search replies nest the hit count under response.numFound.
        /// </summary>
        private static int NumFound(JsonElement answer) => answer.GetProperty("response").Int("numFound");

        [Fact]
        public async Task ConnectionsAreStoredAndRead()
        {
            int id = (await this.admin.Post("dcube/createConnection", new { connectionName = "share", path = "/tmp" })).Int("connectionId");
            Assert.Equal("/tmp", (await this.admin.Get($"dcube/GetConnection?connectionId={id}")).Str("path"));
            // An unknown connection id gives errorCode 2.
            Assert.Equal(2, (await this.admin.Get("dcube/GetConnection?connectionId=999999")).Int("errorCode"));
        }

        [Fact]
        public async Task DataSourcesAreMadeListedAndDeleted()
        {
            var (cloudId, dsId) = await DataSource(0, Mails);
            var ds = CommServ.Instance.DataSources.Find(dsId);
            // Creating the source also creates its core in the index server under the recorded
            // coreName.
            Assert.NotNull(IndexServer.Instance.GetCore(cloudId, ds.coreName));
            // A name that differs only in case gives errorCode 3, and an unknown cloudId gives
            // errorCode 1.
            Assert.Equal(3, (await this.admin.Post("dcube/createDatasource", new { datasourceName = ds.datasourceName.ToUpper(), cloudId })).Int("errorCode"));
            Assert.Equal(1, (await this.admin.Post("dcube/createDatasource", new { datasourceName = "x", cloudId = 999999 })).Int("errorCode"));
            Assert.True((await this.admin.Get($"dcube/isDataSourceNameExists?datasourceName={ds.datasourceName}")).GetBoolean());
            var basic = await this.admin.Get($"dcube/GetBasicDataSourcesInfo?cloudId={cloudId}&retrieveurl=true");
            // With retrieveurl=true, the URL is built from the node port 20600 and the core name;
            // Single also asserts that the new cloud holds exactly one source.
            Assert.Equal($"http://localhost:20600/solr/{ds.coreName}", basic.EnumerateArray().Single().Str("url"));
            Assert.Equal(dsId, (await this.admin.Get($"dcube/GetDataSources?datasourceId={dsId}&type=5"))[0].Int("datasourceId"));
            // The source is type 5, so filtering the same id by type 9 returns nothing.
            Assert.Equal(0, (await this.admin.Get($"dcube/GetDataSources?datasourceId={dsId}&type=9")).GetArrayLength());
            var byProperty = await this.admin.GetStringAsync($"dcube/GetDataSourceByCloudId/{cloudId}/owner/legal");
            Assert.Contains(ds.datasourceName, byProperty);
            Assert.Equal("[]", await this.admin.GetStringAsync($"dcube/GetDataSourceByCloudId/{cloudId}/owner/other"));

            // The delete query removes m1 by its owner, leaving one of the two documents.
            await this.admin.PostAsync($"dcube/deletedata/{dsId}?deletequery=owner:bob", null).Json();
            Assert.Equal(1, NumFound(await this.admin.Get($"dcube/search/{dsId}/default")));
            // A plain delete hides the source from listings but keeps its core; only
            // harddelete=true removes the record from CommServ.
            await this.admin.PostAsync($"dcube/deleteDataSource/{dsId}", null).Json();
            Assert.Equal(0, (await this.admin.Get($"dcube/GetDataSources?datasourceId={dsId}")).GetArrayLength());
            Assert.NotNull(IndexServer.Instance.GetCore(cloudId, ds.coreName));
            await this.admin.PostAsync($"dcube/deleteDataSource/{dsId}?harddelete=true", null).Json();
            Assert.Null(CommServ.Instance.DataSources.Find(dsId));
        }

        [Fact]
        public async Task DataInIsIndexedAndCounted()
        {
            var (_, dsId) = await DataSource(0, Mails);
            // The quoted field keeps its comma inside the subject; pushCount runs across all
            // pushes to the source, so 2 seeded rows plus 1 CSV row gives 3.
            var csv = await this.admin.PostAsync($"dcube/post/csv/{dsId}", Text("id,subject,owner\nm3,\"Report, final\",alice")).Json();
            Assert.Equal(3, csv.Int("pushCount"));
            // The upload with requestId memo indexes a fourth document and keeps the body in the
            // upload folder as memo.json.
            var upload = await this.admin.PostAsync($"dcube/{dsId}/file/action/upload?requestId=memo", Text("[{\"subject\":\"Uploaded memo\"}]")).Json();
            Assert.Equal(4, upload.Int("numFound"));
            string folder = await this.admin.GetStringAsync($"dcube/uploadinfo?datasourceId={dsId}");
            Assert.True(File.Exists(Path.Combine(folder, "memo.json")));
            // A header line and one row make the fifth pushed document.
            await this.admin.PostAsync($"dcube/{dsId}/uploadfile", Text("subject\nsecond")).Json();
            Assert.Equal(5, (await this.admin.Get($"dcube/GetPushCounter?datasourceId={dsId}")).Int("pushCount"));
            // A body that is not JSON gives errorCode 1.
            Assert.Equal(1, (await this.admin.Post($"dcube/post/json/{dsId}", "not json")).Int("errorCode"));
            // The posted metaInfo keys are stored on the data source record.
            await this.admin.Post("dcube/metainfo", new { datasourceId = dsId, metaInfo = new { crawler = "fs" } });
            Assert.Equal("fs", CommServ.Instance.DataSources.Find(dsId).metaInfo["crawler"]);
        }

        [Fact]
        public async Task SchemaIsEditedAndPushedToTheCore()
        {
            var (_, dsId) = await DataSource(0, Mails);
            // Adding a new field lists it in changedFields, and adding size again without a type
            // is refused with errorCode 3; changing the type of the existing field goes through
            // isEdit=true.
            Assert.Equal(1, (await this.admin.Post("dcube/updateschema", new { datasourceId = dsId, fields = new[] { new { name = "size", type = "plong" } } })).GetProperty("changedFields").GetArrayLength());
            Assert.Equal(3, (await this.admin.Post("dcube/updateschema", new { datasourceId = dsId, fields = new[] { new { name = "size" } } })).Int("errorCode"));
            await this.admin.Post("dcube/updateschema?isEdit=true", new { datasourceId = dsId, fields = new[] { new { name = "size", type = "pint" } } });
            var schema = await this.admin.Get($"dcube/getDSSchema/{dsId}");
            Assert.Equal("pint", schema.GetProperty("fields").EnumerateArray().Single(f => f.Str("name") == "size").Str("type"));
            // The field type is sent as a raw JSON array in a text body and ends up in the core's
            // FieldTypes.
            await this.admin.PostAsync($"dcube/schema/addFieldType/{dsId}", Text("[{\"name\":\"text_en\"}]")).Json();
            Assert.True(SeaCore(dsId).FieldTypes.ContainsKey("text_en"));
            await this.admin.PostAsync($"dcube/deletefield/{dsId}/size", null).Json();
            Assert.False(SeaCore(dsId).Schema.ContainsKey("size"));
            // Deleting the same field a second time gives errorCode 2.
            Assert.Equal(2, (await this.admin.PostAsync($"dcube/deletefield/{dsId}/size", null).Json()).Int("errorCode"));
            var luke = await this.admin.Get($"dcube/search/{dsId}/admin/luke");
            // Both seeded documents carry owner, so luke reports 2 docs for that field.
            Assert.Equal(2, luke.GetProperty("fields").GetProperty("owner").Int("docs"));
        }

        /// <summary>
        /// Resolves the source's cloud and core name to the live Core object, so tests can inspect
        /// schema state directly.
        /// </summary>
        private static Core SeaCore(int dsId) => IndexServer.Instance.GetCore(CommServ.Instance.DataSources.Find(dsId).cloudId, CommServ.Instance.DataSources.Find(dsId).coreName);

        [Fact]
        public async Task SearchJoinsHandlerQueryAndBodyParameters()
        {
            var (_, dsId) = await DataSource(0, Mails);
            // q=report matches only m1, and the owner filter keeps it, so there is exactly one
            // hit.
            Assert.Equal(1, NumFound(await this.admin.Get($"dcube/search/{dsId}/default?q=report&fq=owner:bob")));
            // Form parameters in the body combine with fl=id from the query string; subject:lunch
            // finds m2.
            var posted = await this.admin.PostAsync($"dcube/search/{dsId}/default?fl=id", new FormUrlEncodedContent(new[] { KeyValue("q", "subject:lunch") })).Json();
            Assert.Equal("m2", posted.GetProperty("response").GetProperty("docs")[0].Str("id"));
            // Single asserts that a new source has exactly one handler, the one later listed as
            // "default".
            int handlerId = CommServ.Instance.Handlers.Single(h => h.datasourceId == dsId).handlerId;
            // With no parameters, the handler returns both documents.
            Assert.Equal(2, NumFound(await this.admin.Get($"dcube/handler/{handlerId}")));
            // A JSON body supplies the query as key/value searchParams; owner:alice picks out one
            // document.
            var byId = await this.admin.PostAsync($"dcube/handler/{handlerId}/select", new StringContent("{\"searchParams\":[{\"key\":\"q\",\"value\":\"owner:alice\"}]}", Encoding.UTF8, "application/json")).Json();
            Assert.Equal(1, NumFound(byId));
            // An unknown handler id gives 404 with an errLogMessage body, an unbalanced query
            // gives 400, and an unknown handler name under search gives a reply containing
            // errorCode.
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
            // A real folder with a two-row CSV becomes the connection, so the job has something to
            // crawl.
            string share = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid())).FullName;
            File.WriteAllText(Path.Combine(share, "a.csv"), "id,subject\nf1,Contract draft\nf2,Budget");
            int connectionId = (await this.admin.Post("dcube/createConnection", new { connectionName = "share", path = share })).Int("connectionId");
            var (_, dsId) = await DataSource(connectionId);
            int jobId = (await this.admin.PostAsync($"dcube/startjob/{dsId}", null).Json()).Int("jobId");
            var crawled = await this.admin.Crawled(dsId);
            // The crawl finishes with the two rows from the folder.
            Assert.Equal(("Completed", 2), (crawled.Str("jobStatus"), crawled.Int("numFound")));
            Assert.Equal(jobId, (await this.admin.Get($"dcube/GetStatus/{dsId}?jobId={jobId}")).Int("jobId"));
            // SetStatus takes the status word as text and echoes it back.
            Assert.Equal("Paused", (await this.admin.PostAsync($"dcube/SetStatus/{dsId}", Text("Paused")).Json()).Str("status"));
            // After the manual Paused, syncdsstatus still reports Completed for this source.
            var synced = await this.admin.PostAsync("dcube/syncdsstatus", null).Json();
            Assert.Equal("Completed", synced.EnumerateArray().Single(s => s.Int("datasourceId") == dsId).Str("status"));
            Assert.Equal(jobId, (await this.admin.Get($"dcube/GetHistory/{dsId}")).GetProperty("jobs")[0].Int("jobId"));
            // Stopping a job that has already finished gives errorCode 2.
            Assert.Equal(2, (await this.admin.PostAsync($"dcube/stopjob/{dsId}", null).Json()).Int("errorCode"));
            // The cron string is stored verbatim on the data source record.
            await this.admin.Post("dcube/schedule", new { datasourceId = dsId, schedule = "0 2 * * *" });
            Assert.Equal("0 2 * * *", CommServ.Instance.DataSources.Find(dsId).schedule);
        }

        [Fact]
        public async Task AccessNodesDriversAndCrawlerInfo()
        {
            var nodes = await this.admin.Get("dcube/accessNodes/3?datasourceType=9");
            // For client 3 and type 9, the access nodes are exactly the one named commserve.
            Assert.Equal(new[] { "commserve" }, nodes.EnumerateArray().Select(n => n.Str("clientName")));
            var (cloudId, dsId) = await DataSource();
            Assert.Equal(2, (await this.admin.Get($"dcube/GetJDBCDrivers/{cloudId}")).GetArrayLength());
            // jsonUrl points at the JSON post endpoint of this source.
            Assert.Equal($"dcube/post/json/{dsId}", (await this.admin.Get($"dcube/downloadFSCrawler?datasourceId={dsId}")).Str("jsonUrl"));
        }

        /// <summary>
        /// Ids are sorted, so assertions do not depend on result order.
        /// </summary>
        private static string[] Ids(JsonElement answer) => answer.GetProperty("response").GetProperty("docs").EnumerateArray().Select(d => d.Str("id")).OrderBy(i => i).ToArray();

        [Fact]
        public async Task HandlersAreSavedAndSharedHandlersListed()
        {
            var (_, dsId) = await DataSource(0, Mails);
            string name = "bobs-" + Guid.NewGuid();
            // savehandler takes a serialized JSON string, and the fq default param on m1's owner
            // then applies to every search through this handler name.
            var saved = await this.admin.Post("dcube/savehandler", JsonSerializer.Serialize(new { datasourceId = dsId, handlerName = name, defaultParams = new[] { new { key = "fq", value = "owner:bob" } } }));
            int handlerId = saved.Int("handlerId");
            Assert.Equal(new[] { "m1" }, Ids(await this.admin.Get($"dcube/search/{dsId}/{name}")));
            // Saving the same handler name again gives errorCode 1.
            Assert.Equal(1, (await this.admin.Post("dcube/savehandler", JsonSerializer.Serialize(new { datasourceId = dsId, handlerName = name }))).Int("errorCode"));
            Assert.Equal(handlerId, (await this.admin.Get($"dcube/getHandlerId/{dsId}/{name}")).Int("handlerId"));
            string url = $"dcube/getHandlersBasicInfo?datasourceId={dsId}&permission=31";
            // The reviewer sees nothing before sharing and still nothing after sharing with group
            // 2; only the share with group 1 makes the handler visible to it.
            Assert.Equal(0, (await this.reviewer.Get(url)).GetArrayLength());
            await this.admin.Post("dcube/share/handler", new { entityId = handlerId, associations = new[] { new { userGroupId = 2, permission = 31, opType = 1 } } });
            Assert.Equal(0, (await this.reviewer.Get(url)).GetArrayLength());
            await this.admin.Post("dcube/share/handler", new { entityId = handlerId, associations = new[] { new { userGroupId = 1, permission = 31, opType = 1 } } });
            Assert.Equal(handlerId, (await this.reviewer.Get(url))[0].Int("handlerId"));
            // An unknown entity id gives errorCode 2.
            Assert.Equal(2, (await this.admin.Post("dcube/share/handler", new { entityId = 999999 })).Int("errorCode"));
            await this.admin.PostAsync($"dcube/deletehandler/{handlerId}", null).Json();
            // Once the saved handler is deleted, only the default handler remains.
            Assert.Equal("default", (await this.admin.Get($"dcube/gethandler?datasourceId={dsId}")).EnumerateArray().Single().Str("handlerName"));
        }

        [Fact]
        public async Task FederatedSearchMergesItsMembers()
        {
            var (_, first) = await DataSource(0, Mails);
            var (_, second) = await DataSource(0, "[{\"id\":\"f1\",\"subject\":\"Report draft\"}]");
            // Takes the default handler of each source, so the federation searches both cores.
            var handlerIds = CommServ.Instance.Handlers.Where(h => h.datasourceId == first || h.datasourceId == second).Select(h => h.handlerId).ToArray();
            int id = (await this.admin.Post("dcube/savefederatedinfo", JsonSerializer.Serialize(new { federatedName = "both", handlerIds }))).Int("federatedId");
            // report matches m1 in the first source and f1 in the second.
            Assert.Equal(new[] { "f1", "m1" }, Ids(await this.admin.Get($"dcube/federated/{id}/select?q=report")));
            // Across m1, m2 and f1, sorting by id descending gives m2, m1, f1, and rows=2 keeps
            // the first two.
            var top = (await this.admin.Get($"dcube/federated/{id}/select?rows=2&sort=id desc")).GetProperty("response").GetProperty("docs");
            Assert.Equal(new[] { "m2", "m1" }, top.EnumerateArray().Select(d => d.Str("id")));
            // An unknown member handler gives errorCode 1; an unknown federation id gives 404.
            Assert.Equal(1, (await this.admin.Post("dcube/savefederatedinfo", JsonSerializer.Serialize(new { federatedName = "bad", handlerIds = new[] { 999999 } }))).Int("errorCode"));
            Assert.Equal(HttpStatusCode.NotFound, (await this.admin.GetAsync("dcube/federated/999999/select")).StatusCode);
        }

        [Fact]
        public async Task DynamicFederatedSearchPicksTheEntityAndHonoursAcl()
        {
            // A fresh clientId groups just this test's two sources, so dynamicfederated/1/{client}
            // merges exactly those.
            string client = Guid.NewGuid().ToString();
            // a1 carries an acl of legal; a2 and a3 carry none.
            await DataSource(0, "[{\"id\":\"a1\",\"acl\":[\"legal\"]},{\"id\":\"a2\"}]", client);
            await DataSource(0, "[{\"id\":\"a3\"}]", client);
            // The admin gets only the documents without an acl while the reviewer also gets a1,
            // and applyExtendedFileSecurity=false lets the admin see all three.
            Assert.Equal(new[] { "a2", "a3" }, Ids(await this.admin.Get($"dcube/dynamicfederated/1/{client}/default")));
            Assert.Equal(new[] { "a1", "a2", "a3" }, Ids(await this.reviewer.Get($"dcube/dynamicfederated/1/{client}/default")));
            Assert.Equal(3, (await this.admin.Get($"dcube/dynamicfederated/1/{client}/default?applyExtendedFileSecurity=false")).GetProperty("response").Int("numFound"));
        }

        [Fact]
        public async Task ViewsAreKeptAndReportsCount()
        {
            var (_, dsId) = await DataSource(0, Mails);
            int viewId = (await this.admin.Post("dcube/savesearchview", new { datasourceId = dsId, viewName = "recent" })).Int("viewId");
            Assert.Equal("recent", (await this.admin.Get($"dcube/getsearchview?datasourceId={dsId}"))[0].Str("viewName"));
            await this.admin.PostAsync($"dcube/deletesearchview/{viewId}", null).Json();
            // Deleting the view a second time gives errorCode 2.
            Assert.Equal(2, (await this.admin.PostAsync($"dcube/deletesearchview/{viewId}", null).Json()).Int("errorCode"));
            // The text body q=*:* selects both documents, and the report counts them per owner
            // value, giving 1 for m1's owner.
            var report = await this.admin.PostAsync($"dcube/report/owner?entityId={dsId}", Text("q=*:*")).Json();
            Assert.Equal(1, report.GetProperty("counts").Int("bob"));
        }

        [Fact]
        public async Task TagsAppliedAreFoundBySearch()
        {
            var (_, dsId) = await DataSource(0, Mails);
            // With opType 1, the tag hot goes on the documents matching the search request in this
            // source, here m1 only; the later opType 2 call takes it off, so the tag search is
            // empty again.
            var tagged = await this.admin.Post("dcube/tagitems", new { opType = 1, entityType = 2, entityIds = new[] { dsId }, searchRequest = new { searchParams = new[] { new { name = "q", value = "owner:bob" } } }, tags = new[] { new { id = "hot" } } });
            Assert.Equal(1, tagged.Int("taggedItems"));
            Assert.Equal(new[] { "m1" }, Ids(await this.admin.Get($"dcube/search/{dsId}/default?q=tags:hot")));
            await this.admin.Post("dcube/tagitems", new { opType = 2, entityType = 2, entityIds = new[] { dsId }, tags = new[] { new { id = "hot" } } });
            Assert.Empty(Ids(await this.admin.Get($"dcube/search/{dsId}/default?q=tags:hot")));
        }

        [Fact]
        public async Task EntitiesAreDefinedAndDisabled()
        {
            string name = "Phone-" + Guid.NewGuid();
            int id = (await this.admin.Post("dcube/entity", new { entityName = name, pattern = "\\d{3}-\\d{4}", sensitivity = 2 })).Int("entityId");
            // A second entity with the same name gives errorCode 1.
            Assert.Equal(1, (await this.admin.Post("dcube/entity", new { entityName = name })).Int("errorCode"));
            // Disabling the entity hides it from the plain listing; getDisabled=true lists it
            // again.
            await this.admin.PutAsync($"dcube/entity/{id}", System.Net.Http.Json.JsonContent.Create(new { sensitivity = 3, enabled = false })).Json();
            Assert.DoesNotContain(name, await this.admin.GetStringAsync("dcube/entity"));
            Assert.Contains(name, await this.admin.GetStringAsync("dcube/entity?getDisabled=true"));
            Assert.Equal("Confidential", (await this.admin.Get("dcube/classifiers"))[0].Str("entityName"));
            await this.admin.DeleteAsync($"dcube/entity/{id}").Json();
            // After deletion, reading the entity gives errorCode 2.
            Assert.Equal(2, (await this.admin.Get($"dcube/entity/{id}")).Int("errorCode"));
        }

        [Fact]
        public async Task ExportsWriteTheSearchedRows()
        {
            var (_, dsId) = await DataSource(0, Mails);
            int handlerId = CommServ.Instance.Handlers.Single(h => h.datasourceId == dsId).handlerId;
            // The body is a raw query, and the written file is CSV: a header in field order, then
            // m2's row only.
            var export = await this.admin.Post($"dcube/export/{handlerId}", "q=owner:alice");
            Assert.Equal(new[] { "id,subject,owner", "m2,Lunch,alice" }, File.ReadAllLines(export.Str("file")));
            string token = export.Str("token");
            // The token from the export reply reads back as Completed; an unknown token gives
            // errorCode 2.
            Assert.Equal("Completed", (await this.admin.Get($"dcube/export/{handlerId}/status?token={token}")).Str("state"));
            Assert.Equal(2, (await this.admin.Get($"dcube/export/{handlerId}/status?token=nosuchtoken")).Int("errorCode"));
            // Records posted to the audit core are exported by query; index [1] skips the header
            // line.
            await this.admin.Post($"dcube/AuditCoreDetails/{dsId}", "[{\"id\":\"r1\",\"action\":\"export\"}]");
            var audit = await this.admin.Post($"/dcube/auditcore/export/{dsId}", "q=action:export");
            Assert.Equal("r1,export", File.ReadAllLines(audit.Str("file"))[1]);
        }

        [Fact]
        public async Task MathAnalyticsJobComputesOverTheDocuments()
        {
            // Sizes 10, 4 and 7 give the job three numeric values to work over.
            var (_, dsId) = await DataSource(0, "[{\"id\":\"1\",\"size\":10},{\"id\":\"2\",\"size\":4},{\"id\":\"3\",\"size\":7}]");
            int jobId = (await this.admin.Post("dcube/mathanalytics/createJob", new { datasourceId = dsId, field = "size" })).Int("jobId");
            // Of 10, 4 and 7, only 10 matches size:1*, so the result is count 1 and max 10.
            await this.admin.Post("dcube/mathanalytics/editJob", new { datasourceId = dsId, jobId, query = "size:1*" });
            var result = (await this.admin.Get($"dcube/mathanalytics/startJob/{dsId}?jobId={jobId}")).GetProperty("result");
            Assert.Equal((1, 10), (result.Int("count"), result.Int("max")));
            // A job without a field gives errorCode 1.
            Assert.Equal(1, (await this.admin.Post("dcube/mathanalytics/createJob", new { datasourceId = dsId })).Int("errorCode"));
            await this.admin.PostAsync($"dcube/mathanalytics/deleteJob/{dsId}?jobId={jobId}", null).Json();
            // After deletion, the job status gives errorCode 2.
            Assert.Equal(2, (await this.admin.Get($"dcube/mathanalytics/getJobStatus/{dsId}?jobId={jobId}")).Int("errorCode"));
        }

        [Fact]
        public async Task EngineStatisticsCountTheCores()
        {
            var (cloudId, dsId) = await DataSource(0, Mails);
            string core = CommServ.Instance.DataSources.Find(dsId).coreName;
            // Each listed core is pinged by name: the real core reports true and the made-up name
            // false.
            var ping = await this.admin.Get($"/dcube/ping/analytics/{cloudId}?coreNames={core},nosuchcore");
            Assert.Equal((true, false), (ping.GetProperty(core).GetBoolean(), ping.GetProperty("nosuchcore").GetBoolean()));
            Assert.Equal(2, (await this.admin.Get($"dcube/enginestats?cloudId={cloudId}&datasourceId={dsId}"))[0].Int("numDocs"));
            // Syncing copies the document count into the cloud's properties as the string "2";
            // this cloud holds only this test's source.
            await this.admin.PostAsync($"dcube/SyncIndexServerStats/{cloudId}", null).Json();
            Assert.Equal("2", CommServ.Instance.Clouds.Find(cloudId).properties["numDocs"]);
            var stats = await this.admin.Get($"/dcube/indexing/stats?cvEntityType=2&cvEntityId={dsId}");
            // The stats come back as named buckets of counts, and their sum equals the two indexed
            // documents.
            Assert.Equal(2, stats.EnumerateObject().Sum(b => b.Value.GetInt32()));
            // commcellId 7 gives errorCode 2.
            Assert.Equal(2, (await this.admin.Get("dcube/getcommcellinfo?commcellId=7")).Int("errorCode"));
        }
    }
}
