using System;
using System.Linq;
using System.Text.Json;
using CVWebControllerBase;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace CVWebControllerBase
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class CVRequestResponseLogAttribute : Attribute
    {
        public bool LogRequest { get; }

        public bool LogResponse { get; }

        public CVRequestResponseLogAttribute(bool logRequest, bool logResponse)
        {
            this.LogRequest = logRequest;
            this.LogResponse = logResponse;
        }
    }
}

namespace GALLANIX.WebServer.Filters
{
    public class CVRequestResponseLogFilter : IActionFilter
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        private readonly Logger logger;

        public CVRequestResponseLogFilter(ILoggerFactory loggerFactory)
        {
            this.logger = new Logger(loggerFactory.CreateLogger("RequestResponse"));
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (Setting(context)?.LogRequest ?? true)
            {
                var request = context.HttpContext.Request;
                this.logger.Write(Severity.Information, $"Request {request.Method} {request.Path}{request.QueryString} [{Describe(context.ActionArguments)}]", context.ActionDescriptor.DisplayName);
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            if ((Setting(context)?.LogResponse ?? true) && context.Result is ObjectResult result)
            {
                this.logger.Write(Severity.Information, $"Response {result.StatusCode} [{Describe(result.Value)}]", context.ActionDescriptor.DisplayName);
            }
        }

        private static CVRequestResponseLogAttribute Setting(FilterContext context)
        {
            return context.ActionDescriptor.EndpointMetadata.OfType<CVRequestResponseLogAttribute>().LastOrDefault();
        }

        private static string Describe(object value)
        {
            try
            {
                return JsonSerializer.Serialize(value, options);
            }
            catch (Exception)
            {
                return value?.GetType().Name;
            }
        }
    }
}
