/*
 * Runs searches against the index core of a handler's data source. Each public method resolves a
 * handler, by data source and name or by handler id, and passes it with an optional body to
 * Search. Search builds one parameter list in this order: the handler's saved defaults, the
 * current HTTP request's query parameters, the body's parameters, then any extra pairs from
 * callers such as Merge. Failures come back from SearchError as a DcubeSearchResp with a status
 * code and an Error, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using AppMsg;
using com.pelvevel.biz.sea;
using GALLANIX.WebServer.Models;
using Lucene.Net.QueryParsers.Classic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class SeaMessagesHandler
    {
        public string PerformSearch(string datasourceId, string handler)
        {
            // Only the response text is returned, so on failure the caller gets the serialized
            // Error without its status code.
            return Search(DataSourceHandler(datasourceId, handler), null).Response;
        }

        public string PerformSearchByPost(string datasourceId, string handler, string requestBody)
        {
            return Search(DataSourceHandler(datasourceId, handler), requestBody).Response;
        }

        public DcubeSearchResp PerformHandlerSearchById(string handlerId)
        {
            return Search(HandlerById(handlerId), null);
        }

        public DcubeSearchResp PerformHandlerSearchByPostById(string handlerId, string requestBody)
        {
            return Search(HandlerById(handlerId), requestBody);
        }

        public DcubeSearchResp PerformHandlerSearch(string handlerId, string handler)
        {
            return Search(HandlerById(handlerId), null);
        }

        public DcubeSearchResp PerformHandlerSearchByPost(string handlerId, string handler, string requestBody)
        {
            return Search(HandlerById(handlerId), requestBody);
        }

        /// <summary>
        /// Null when the data source is missing or deleted, or has no handler with that name.
        /// </summary>
        internal static SEHandler DataSourceHandler(string datasourceId, string handler)
        {
            var ds = DataSource(datasourceId);
            return ds == null ? null : CommServe.Handlers.FirstOrDefault(h => h.datasourceId == ds.datasourceId && h.handlerName == handler);
        }

        private static SEHandler HandlerById(string handlerId)
        {
            // A handler whose data source is deleted counts as missing.
            var handler = CommServe.Handlers.Find(int.TryParse(handlerId, out var id) ? id : 0);
            return handler != null && DataSource(handler.datasourceId.ToString()) != null ? handler : null;
        }

        // Runs the handler's saved parameters, joined with the request's query parameters, the
        // body's (form fields, or a DCubeSearchRequest) and the extra ones, on the core of the
        // handler's data source.
        internal static DcubeSearchResp Search(SEHandler handler, string requestBody, IEnumerable<KeyValuePair<string, string>> extra = null)
        {
            if (handler == null)
            {
                return SearchError(HttpStatusCode.NotFound, 2, "The data source or handler does not exist.");
            }
            // Saved defaults come first, and the request's parameters are appended after them
            // rather than merged by name.
            var parameters = handler.defaultParams.Select(p => KeyValuePair.Create(p.key, p.value)).ToList();
            try
            {
                parameters.AddRange(RequestParameters(requestBody).Concat(extra ?? Enumerable.Empty<KeyValuePair<string, string>>()));
                return new DcubeSearchResp { Response = Core(CommServe.DataSources.Find(handler.datasourceId)).Select(parameters) };
            }
            catch (Exception e) when (e is ParseException || e is JsonException || e is FormatException)
            {
                // Query syntax, JSON and format errors become 400 with error code 1; other
                // exceptions propagate.
                return SearchError(HttpStatusCode.BadRequest, 1, "The search can't be read: " + e.Message);
            }
        }

        // The parameters of the request's query, then of its body.
        internal static IEnumerable<KeyValuePair<string, string>> RequestParameters(string requestBody)
        {
            // Query parameters come from the ambient HttpContext; outside a request it is null and
            // only the body is used. A repeated key gives one pair per value.
            var request = new HttpContextAccessor().HttpContext?.Request;
            return (request?.Query.SelectMany(q => q.Value.Select(v => KeyValuePair.Create(q.Key, v))) ?? Enumerable.Empty<KeyValuePair<string, string>>()).Concat(BodyParameters(requestBody));
        }

        // The parameters of a body: form fields, or a DCubeSearchRequest.
        internal static IEnumerable<KeyValuePair<string, string>> BodyParameters(string requestBody)
        {
            if (string.IsNullOrWhiteSpace(requestBody))
            {
                return Enumerable.Empty<KeyValuePair<string, string>>();
            }
            // A body that starts with { after leading whitespace is read as a DCubeSearchRequest,
            // and its searchParams become pairs. Anything else is parsed as form-encoded text such
            // as q=title:x&rows=5.
            return requestBody.TrimStart().StartsWith("{")
                ? (JsonSerializer.Deserialize<DCubeDataContract.DCubeSearchRequest>(requestBody, JsonOptions).searchParams ?? new List<DCubeDataContract.NameValuePair>()).Select(p => KeyValuePair.Create(p.key, p.value))
                : QueryHelpers.ParseQuery(requestBody).SelectMany(q => q.Value.Select(v => KeyValuePair.Create(q.Key, v)));
        }

        internal static DcubeSearchResp SearchError(HttpStatusCode status, int errorCode, string message)
        {
            var error = new Error { errorCode = errorCode, errLogMessage = message };
            // Response carries the same error serialized, so callers that read only Response still
            // see it.
            return new DcubeSearchResp { Statuscode = status, ErrorInfo = error, Response = JsonSerializer.Serialize(error, JsonOptions) };
        }
    }
}
