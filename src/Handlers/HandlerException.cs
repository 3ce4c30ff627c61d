/*
 * An exception that carries the HTTP status and numeric error code to report along with its
 * message.
 */
using System;
using System.Net;

namespace GALLANIX.WebServer.Handlers
{
    public class HandlerException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public int ErrorCode { get; }

        public HandlerException(HttpStatusCode statusCode, string message, int errorCode) : base(message)
        {
            this.StatusCode = statusCode;
            this.ErrorCode = errorCode;
        }
    }
}
