/*
 * Builds and runs the web server. It sets the data folder from the DataFolder setting, resolved
 * against the content root. It registers the controllers with a global request/response log
 * filter, a raw-stream body formatter and JSON that includes public fields. A sign-in step then
 * runs ahead of every controller.
 */
using System.IO;
using System.Linq;
using System.Net;
using GALLANIX.WebServer.Filters;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

var builder = WebApplication.CreateBuilder(args);
WebServerSettings.DataFolder = Path.GetFullPath(builder.Configuration["DataFolder"], builder.Environment.ContentRootPath);
builder.Services.AddHttpContextAccessor();
builder.Services.AddControllers(options =>
    {
        options.Filters.Add<CVRequestResponseLogFilter>();
        // Inserted at index 0 so a Stream parameter is bound by this formatter before the JSON
        // formatter is tried.
        options.InputFormatters.Insert(0, new StreamInputFormatter());
    })
    .AddJsonOptions(options => options.JsonSerializerOptions.IncludeFields = true);

var app = builder.Build();
app.Use(async (context, next) =>
{
    try
    {
        string token = context.Request.Headers["Authtoken"];
        // A found user is cached under "token:" plus the token. A token that matches no user
        // returns null and is not cached, so it is looked up again on every request.
        var user = string.IsNullOrEmpty(token) ? null : WebServerCache.GetOrAdd("token:" + token, () => CommServ.Instance.Users.FirstOrDefault(u => u.token == token));
        // Only paths under /uns may go on without a user; they run with null stored in Items.
        if (user == null && !context.Request.Path.StartsWithSegments("/uns"))
        {
            throw new HandlerException(HttpStatusCode.Unauthorized, "The Authtoken header is missing or is not a valid token.", 401);
        }
        // WebSessionInfo.UserOf reads the user back from Items under this same key.
        context.Items[nameof(WebSessionInfo)] = user;
        context.Request.EnableBuffering();
        await next();
    }
    catch (HandlerException e)
    {
        // Only HandlerException becomes a JSON error reply here; other exceptions pass on up the
        // pipeline.
        context.Response.StatusCode = (int)e.StatusCode;
        await context.Response.WriteAsJsonAsync(new { errorCode = e.ErrorCode, errorMessage = e.Message });
    }
});
app.MapControllers();
app.Run();

public partial class Program { }
