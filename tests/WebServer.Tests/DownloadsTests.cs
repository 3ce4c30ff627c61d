/*
 * Tests for the downloads API insert two items, build download files from them, then edit, list,
 * zip, password-protect and restore those downloads. They also stream files with their headers,
 * export search results to files and to a CSV stream, and follow an async task's progress. Every
 * test starts from Items, whose Guid prefix o keeps the content ids o1 ("Merger") and o2 ("Lunch")
 * apart from other tests' data on the shared fixture.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    public class DownloadsTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient admin;

        public DownloadsTests(WebApplicationFactory<Program> factory)
        {
            this.admin = factory.Client(Api.Admin);
        }

        /// <summary>
        /// Returns the prefix, not the ids; callers append "1" or "2" to reach each item.
        /// </summary>
        private async Task<string> Items()
        {
            string o = "d" + Guid.NewGuid().ToString("N");
            await this.admin.Post("InsertNewItems", new { items = new[] { new { contentId = o + "1", name = "Merger", content = "merger plan", owner = "admin" }, new { contentId = o + "2", name = "Lunch", content = "lunch menu", owner = "admin" } } });
            return o;
        }

        [Fact]
        public async Task DownloadsAreMadeListedEditedAndProtected()
        {
            string o = await Items();
            // One unknown content id in the list gives errorCode 2.
            Assert.Equal(2, (await this.admin.Post("ValidateAction", new { contentIds = new[] { o + "1", "nosuchitem" } })).Int("errorCode"));
            Assert.Equal(1, (await this.admin.Post("ValidateExportInputs", new { contentIds = new[] { o + "1" } })).Int("errorCode"));
            var download = await this.admin.Post("Download", new { name = o, contentIds = new[] { o + "1", o + "2" } });
            int id = download.Int("downloadId");
            // Three lines are a header plus one row per item; the header starts with "contentId,"
            // as the stream test below shows.
            Assert.Equal(3, File.ReadAllLines(download.Str("filePath")).Length);
            await this.admin.Post($"/download/{id}/edit", new { description = "for court" });
            Assert.Equal("for court", (await this.admin.Post("/GetDownloads/", new { })).EnumerateArray().Single(d => d.Int("downloadId") == id).Str("description"));
            var zipped = await this.admin.Post("download/PostProcess", new { downloadId = id, operation = "zip" });
            Assert.True(File.Exists(zipped.Str("file")));
            // The protect operation returns a 16-character password.
            Assert.Equal(16, (await this.admin.Post("download/PostProcess", new { downloadId = id, operation = "protect" })).Str("password").Length);
            Assert.Equal("NotRestored", (await this.admin.Get($"/Download/{id}/EmailRestoreStatus")).Str("status"));
            // Restoring by downloadId moves the email restore status from NotRestored to
            // Completed.
            await this.admin.Post("/RestoreAll/", new { downloadId = id });
            Assert.Equal("Completed", (await this.admin.Get($"/Download/{id}/EmailRestoreStatus")).Str("status"));
            Assert.Equal("Lunch", (await this.admin.Post("DataContractResultItemsMetaData", new { contentIds = new[] { o + "2" } }))[0].Str("name"));
        }

        [Fact]
        public async Task FileStreamsSendTheBytesAndHeaders()
        {
            string o = await Items();
            // Restoring by contentIds returns the folder the item was written to.
            var restore = await this.admin.Post("/RestoreAll/", new { contentIds = new[] { o + "2" } });
            string folder = restore.Str("folder");
            // The file is named by a path relative to the server, "restores/<folder name>/Lunch";
            // deletefile=true asks for removal after streaming.
            var response = await this.admin.PostAsJsonAsync("Stream/getDownloadCenterFileStream?deletefile=true", new { filePath = $"restores/{Path.GetFileName(folder)}/Lunch" });
            Assert.Equal("lunch menu", await response.Content.ReadAsStringAsync());
            // DownloadFileSize is "10", the length of "lunch menu", and RestoreFolderToDelete
            // echoes the full folder path.
            Assert.Equal((folder, "10"), (response.Headers.GetValues("RestoreFolderToDelete").Single(), response.Headers.GetValues("DownloadFileSize").Single()));
            Assert.False(File.Exists(Path.Combine(folder, "Lunch")));
            int id = (await this.admin.Post("Download", new { name = o, contentIds = new[] { o + "1" } })).Int("downloadId");
            Assert.StartsWith("contentId,", await (await this.admin.PostAsJsonAsync("/DownloadFileStream", new { downloadId = id })).Content.ReadAsStringAsync());
            // A filePath that climbs out with "../" gets 404.
            Assert.Equal(HttpStatusCode.NotFound, (await this.admin.PostAsJsonAsync("/DownloadFileStream", new { filePath = "../outside.txt" })).StatusCode);
        }

        [Fact]
        public async Task SearchResultsAreExported()
        {
            string o = await Items();
            // The body is raw JSON text with an OR query over both ids; fileType=2 writes a file
            // in which values appear quoted.
            var export = await this.admin.PostAsync($"ExportSearchResults?exportName={o}&fileType=2&filters=owner:admin", new StringContent($"{{\"keyword\":\"id:{o}1 OR id:{o}2\"}}")).Json();
            Assert.Contains("\"lunch menu\"", File.ReadAllText(export.Str("filePath")));
            // PostAsJsonAsync serializes the string as a JSON string literal, so the body is
            // quoted JSON holding the query; writer=0 streams CSV back.
            string csv = await (await this.admin.PostAsJsonAsync("/stream/ExportSearchResults?writer=0", $"{{\"keyword\":\"id:{o}1\"}}")).Content.ReadAsStringAsync();
            // Row 1 follows the header; "1,Merger," adds 9 characters to the prefix, so the
            // compared slice is o.Length + 9 long.
            Assert.Equal($"{o}1,Merger,", csv.Split('\n')[1].Substring(0, o.Length + 9));
        }

        [Fact]
        public async Task AsyncTasksReportProgressUntilTheyEnd()
        {
            int jobId = (await this.admin.Post("Ediscovery/AsyncTask/Action/Begin", new { name = "bulk" })).Int("jobId");
            // Progress is set through a GET with query values, 40 percent here, which PollStatus
            // then reports.
            await this.admin.Get($"SaveAsyncProcProgress?jobID={jobId}&state=1&percent=40&size=1024&processName=p&exportLocation=/x");
            Assert.Equal(40, (await this.admin.Post("Ediscovery/AsyncTask/Action/PollStatus", new { jobId })).Int("percent"));
            // End reports 100 whatever the last saved percent, and an unknown job id polls as
            // errorCode 2.
            Assert.Equal(100, (await this.admin.Post("Ediscovery/AsyncTask/Action/End", new { jobId })).Int("percent"));
            Assert.Equal(2, (await this.admin.Post("Ediscovery/AsyncTask/Action/PollStatus", new { jobId = 999999 })).Int("errorCode"));
        }
    }
}
