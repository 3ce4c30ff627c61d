/*
 * Wraps an ILogger with the Write and IsLogVerboseEnough calls that controllers and filters use.
 * Severity and dmLogMsgCategory are both defined with LogLevel values, so casting one to the other
 * or to LogLevel keeps the level: CV_ERROR becomes Error and LDB_DUMP becomes Trace. Every message
 * uses the template "{Function}({Line}): {Message}", so function, line and message become
 * structured properties.
 */
using System;
using Microsoft.Extensions.Logging;
using static DM2WebLib.dmConst;

namespace GALLANIX.WebServer.Services
{
    public enum Severity
    {
        Verbose = LogLevel.Trace, Debug = LogLevel.Debug, Information = LogLevel.Information,
        Error = LogLevel.Error, Critical = LogLevel.Critical
    }

    public class Logger
    {
        private readonly ILogger logger;

        public Logger(ILogger logger)
        {
            this.logger = logger;
        }

        public void Write(Severity severity, string message, string function, int line = 0)
        {
            this.logger.Log((LogLevel)severity, "{Function}({Line}): {Message}", function, line, message);
        }

        /// <summary>
        /// The text logged is exp.Message; the exception object is passed too, so the provider can
        /// print its type and stack.
        /// </summary>
        public void Write(Severity severity, Exception exp, string function, int line = 0)
        {
            this.logger.Log((LogLevel)severity, exp, "{Function}({Line}): {Message}", function, line, exp.Message);
        }

        public void Write(dmLogMsgCategory category, string message, string function, int line = 0)
        {
            this.Write((Severity)category, message, function, line);
        }

        public void Write(dmLogMsgCategory category, Exception exp, string function, int line = 0)
        {
            this.Write((Severity)category, exp, function, line);
        }

        public bool IsLogVerboseEnough(dmLogMsgCategory category, string function)
        {
            // Asks the underlying ILogger whether the level is enabled, which lets callers skip
            // building a message that would be dropped.
            return this.logger.IsEnabled((LogLevel)category);
        }
    }
}

namespace DM2WebLib
{
    public static class dmConst
    {
        public enum dmLogMsgCategory
        {
            /// <summary>
            /// CV_INFO and LDB_INFO share LogLevel.Information, so they log at the same level.
            /// </summary>
            LDB_DUMP = LogLevel.Trace, LDB_DEBUG = LogLevel.Debug, CV_INFO = LogLevel.Information,
            LDB_INFO = LogLevel.Information, CV_ERROR = LogLevel.Error
        }
    }
}
