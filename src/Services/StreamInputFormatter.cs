using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace GALLANIX.WebServer.Services
{
    // Binds a [FromBody] Stream to the request's body as it came, whatever its content type.
    public class StreamInputFormatter : InputFormatter
    {
        public StreamInputFormatter()
        {
            SupportedMediaTypes.Add("*/*");
        }

        protected override bool CanReadType(Type type) => type == typeof(Stream);

        public override bool CanRead(InputFormatterContext context) => CanReadType(context.ModelType);

        public override Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context) => InputFormatterResult.SuccessAsync(context.HttpContext.Request.Body);
    }
}
