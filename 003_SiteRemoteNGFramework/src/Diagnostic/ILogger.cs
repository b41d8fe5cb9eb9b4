/*
 * Loggers are made by LoggerFactory.Default.Create with a name, as WebSocket and
 * DelegateExtensions do; the code here mostly calls the exception overloads of Debug and Warn with
 * ex.Message as the single argument.
 */
using System;

namespace SiteRemoteNG.Framework.Diagnostic
{
    /// <summary>
    /// Logger with one pair of methods per level and a check whether each level is enabled.
    /// </summary>
    public interface ILogger
    {
        bool IsDebugEnabled { get; }

        bool IsErrorEnabled { get; }

        bool IsFatalEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsTraceEnabled { get; }

        bool IsWarnEnabled { get; }

        /// <summary>
        /// format and args are combined like string.Format, as in the "{0}" placeholders callers
        /// use.
        /// </summary>
        void Debug(string format, params object[] args);

        /// <summary>
        /// The exception overloads take the exception in addition to the formatted message, so the
        /// message need not repeat it.
        /// </summary>
        void Debug(Exception ex, string format, params object[] args);

        void Error(string format, params object[] args);

        void Error(Exception ex, string format, params object[] args);

        void Fatal(string format, params object[] args);

        void Fatal(Exception ex, string format, params object[] args);

        void Info(string format, params object[] args);

        void Info(Exception ex, string format, params object[] args);

        void Trace(string format, params object[] args);

        void Trace(Exception ex, string format, params object[] args);

        void Warn(string format, params object[] args);

        void Warn(Exception ex, string format, params object[] args);
    }
}
