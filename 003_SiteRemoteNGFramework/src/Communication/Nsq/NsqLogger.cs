/*
 * Adapts NsqSharp's logger interface to the framework logger by forwarding each message to the
 * inner method that matches its level. Flush has nothing to do because every message is passed on
 * as soon as it arrives.
 */
using NsqSharp.Core;

namespace SiteRemoteNG.Framework.Communication.Nsq
{
    internal class NsqLogger : ILogger
    {
        private readonly Diagnostic.ILogger inner;

        public NsqLogger(Diagnostic.ILogger logger)
        {
            Microsoft.Requires.NotNull(logger, nameof(logger));

            inner = logger;
        }

        public void Flush()
        { }

        public void Output(LogLevel logLevel, string message)
        {
            switch (logLevel)
            {
                case LogLevel.Debug:
                    inner.Debug(message);
                    break;
                case LogLevel.Info:
                    inner.Info(message);
                    break;
                case LogLevel.Warning:
                    inner.Warn(message);
                    break;
                case LogLevel.Error:
                    inner.Error(message);
                    break;
                case LogLevel.Fatal:
                    inner.Fatal(message);
                    break;
                // Any level not listed above is logged as Trace.
                default:
                    inner.Trace(message);
                    break;
            }
        }
    }
}
