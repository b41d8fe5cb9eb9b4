/*
 * Implements ILogger with every level reported as disabled and every log call doing nothing.
 * Callers that check the Is...Enabled flags skip building messages, and calls made anyway discard
 * their format, arguments and exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace SiteRemoteNG.Framework.Diagnostic
{
    public class NullLogger : ILogger
    {
        /// <summary>
        /// A single shared instance is enough because the class holds no state; NullLoggerFactory
        /// returns it for every name.
        /// </summary>
        public static readonly ILogger Logger = new NullLogger();

        /// <summary>
        /// All six level flags are constant false, so guarded logging code never runs.
        /// </summary>
        public bool IsDebugEnabled => false;

        public bool IsErrorEnabled => false;

        public bool IsFatalEnabled => false;

        public bool IsInfoEnabled => false;

        public bool IsTraceEnabled => false;

        public bool IsWarnEnabled => false;

        /// <summary>
        /// The arguments are never read, so no formatting takes place and null formats or
        /// exceptions cause no error.
        /// </summary>
        public void Debug(string format, params object[] args)
        {
        }

        public void Debug(Exception ex, string format, params object[] args)
        {
        }

        public void Error(string format, params object[] args)
        {
        }

        public void Error(Exception ex, string format, params object[] args)
        {
        }

        public void Fatal(string format, params object[] args)
        {
        }

        public void Fatal(Exception ex, string format, params object[] args)
        {
        }

        public void Info(string format, params object[] args)
        {
        }

        public void Info(Exception ex, string format, params object[] args)
        {
        }

        public void Trace(string format, params object[] args)
        {
        }

        public void Trace(Exception ex, string format, params object[] args)
        {
        }

        public void Warn(string format, params object[] args)
        {
        }

        public void Warn(Exception ex, string format, params object[] args)
        {
        }
    }
}
