using System.Net.Http;
using Microsoft.AspNetCore.Mvc.Testing;

namespace WebServer.Tests
{
    // Tokens of the users in stubs/commcell.json.
    public static class Users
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
    }
}
