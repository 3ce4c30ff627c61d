/*
 * Logs each controller action's arguments and each object result as JSON, at information level.
 * The filter is registered globally in Program. For every call it takes the last
 * CVRequestResponseLogAttribute in the endpoint metadata and logs a side only when that attribute
 * allows it and the logger accepts information messages. The attribute therefore lets a controller
 * or action turn off request or response logging.
 */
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

        /// <summary>
        /// Having no attribute logs both sides; new CVRequestResponseLogAttribute(false, true)
        /// keeps only responses.
        /// </summary>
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
        /// <summary>
        /// IncludeFields makes message types built from public fields serialize with their values.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        private readonly Logger logger;

        public CVRequestResponseLogFilter(ILoggerFactory loggerFactory)
        {
            this.logger = new Logger(loggerFactory.CreateLogger("RequestResponse"));
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (this.Logs(context, s => s.LogRequest))
            {
                var request = context.HttpContext.Request;
                // The arguments are the model-bound action parameters, not the raw body.
                this.logger.Write(Severity.Information, $"Request {request.Method} {request.Path}{request.QueryString} [{Describe(context.ActionArguments)}]", context.ActionDescriptor.DisplayName);
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            // Results that are not ObjectResult, such as files or bare status codes, are not
            // logged; a null StatusCode prints as nothing.
            if (context.Result is ObjectResult result && this.Logs(context, s => s.LogResponse))
            {
                this.logger.Write(Severity.Information, $"Response {result.StatusCode} [{Describe(result.Value)}]", context.ActionDescriptor.DisplayName);
            }
        }

        // Whether the action's attribute leaves that part logged, and the log takes information at all
        // (so nothing is serialized for a log that would drop it).
        private bool Logs(FilterContext context, Func<CVRequestResponseLogAttribute, bool> part)
        {
            var setting = context.ActionDescriptor.EndpointMetadata.OfType<CVRequestResponseLogAttribute>().LastOrDefault();
            // A null setting means no attribute was found, and both sides are then logged.
            return (setting == null || part(setting)) && this.logger.IsLogVerboseEnough(DM2WebLib.dmConst.dmLogMsgCategory.CV_INFO, null);
        }

        private static string Describe(object value)
        {
            try
            {
                // Any serialization failure, such as a reference cycle, falls back to the value's
                // type name, so logging never breaks the action.
                return JsonSerializer.Serialize(value, options);
            }
            catch (Exception)
            {
                return value?.GetType().Name;
            }
        }
    }
}
