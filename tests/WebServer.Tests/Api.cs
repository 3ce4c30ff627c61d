/*
 * Extension helpers shared by the tests. Client gives an HttpClient for the test host that sends
 * the given token in an Authtoken header, or no header for null. Get and Post send a request
 * through Json, which fails the test unless the answer is 200 and then reads the body as JSON.
 * Crawled polls a data source's status until its job no longer runs, and Int and Str read one
 * property of a JSON answer.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    // Tokens of the users in stubs/commcell.json, and the calls that the tests share.
    public static class Api
    {
        public const string Admin = "d29703e71370bd29f60d409dcc8423f2";
        public const string Reviewer = "95f393fc9263f40797ed7fd2fc95ac4b";

        public static HttpClient Client(this WebApplicationFactory<Program> factory, string token)
        {
            var client = factory.CreateClient();
            if (token != null)
            {
                client.DefaultRequestHeaders.Add("Authtoken", token);
            }
            return client;
        }

        public static async Task<JsonElement> Json(this Task<HttpResponseMessage> call)
        {
            var response = await call;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        public static Task<JsonElement> Post(this HttpClient client, string url, object body) => client.PostAsJsonAsync(url, body).Json();

        public static Task<JsonElement> Get(this HttpClient client, string url) => client.GetAsync(url).Json();

        // The data source's status once its crawl no longer runs.
        public static async Task<JsonElement> Crawled(this HttpClient client, int datasourceId)
        {
            // This makes at most 51 requests 100 ms apart, about five seconds in all. After that
            // it returns the last status even if it still says Running, so callers must check
            // jobStatus themselves.
            for (int tries = 0; ; tries++)
            {
                var status = await client.Get($"dcube/GetStatus/{datasourceId}");
                if (status.Str("jobStatus") != "Running" || tries == 50) return status;
                await Task.Delay(100);
            }
        }

        public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();

        public static string Str(this JsonElement e, string name) => e.GetProperty(name).GetString();
    }
}
