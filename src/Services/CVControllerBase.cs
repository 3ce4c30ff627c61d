/*
 * Base class for the web controllers. Each controller instance takes the signed-in user of the
 * current request and a logger named after its concrete type. It also has helpers that read typed
 * query and header values and pass request messages to the CommServ stub.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace GALLANIX.WebServer.Controllers
{
    public class CVControllerBase : Controller
    {
        public WebSessionInfo WebSessionInfo { get; }

        public Logger Logger { get; }

        public CVControllerBase(IServiceProvider provider)
        {
            // Built once per controller instance, so it captures the user that the sign-in
            // middleware stored for this request.
            this.WebSessionInfo = new WebSessionInfo(provider.GetRequiredService<IHttpContextAccessor>().HttpContext);
            this.Logger = new Logger(provider.GetRequiredService<ILoggerFactory>().CreateLogger(this.GetType().Name));
        }

        /// <summary>
        /// Reads the named query value and converts it to T, returning defaultValue when the value
        /// is missing or empty. For example, ?rows=25 with T as int gives 25, and no rows parameter
        /// gives defaultValue.
        /// </summary>
        public T GetConvertParameter<T>(string name, T defaultValue = default, string caller = null)
        {
            return ConvertValue(this.Request.Query[name], defaultValue);
        }

        public T GetConvertParameter<T>(string name, string caller)
        {
            return this.GetConvertParameter<T>(name, default(T), caller);
        }

        public T GetConvertHeaderValue<T>(string name, T defaultValue = default, string caller = null)
        {
            return ConvertValue(this.Request.Headers[name], defaultValue);
        }

        /// <summary>
        /// A key with several values maps to them joined by commas, which is how
        /// StringValues.ToString combines them.
        /// </summary>
        public Dictionary<string, string> GetQueryParameters()
        {
            return this.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
        }

        // Hands the message to the CommServe and answers its reply.
        public object ProcessMessage(object request, Type responseType, int userId, int localeId, string caller, int transactionId)
        {
            return Stubs.CommServ.Instance.ProcessMessage(request, userId);
        }

        private static T ConvertValue<T>(StringValues value, T defaultValue)
        {
            // A key that is absent gives an empty StringValues, so a missing parameter and an
            // empty one both return defaultValue.
            if (StringValues.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            // Converts with T's TypeDescriptor converter in invariant culture, so "1.5" parses the
            // same under any locale. A value that does not parse throws instead of falling back to
            // defaultValue. Repeated values are joined with commas first, which most converters
            // reject.
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value.ToString());
        }
    }
}
