/*
 * Builds ILogger wrappers around NLog loggers and attaches the factory's optional property
 * dictionary to each one. NLog loggers are cached by name in a static map of weak references
 * shared by all factory values. A name is fetched from NLog again only after its earlier logger
 * has been collected.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Microsoft;

namespace SiteRemoteNG.Framework.Diagnostic
{
    public struct LoggerFactory : ILoggerFactory
    {
        /// <summary>
        /// Shared by all LoggerFactory values and guarded in Create by locking on the dictionary
        /// itself.
        /// </summary>
        static readonly Dictionary<string, System.WeakReference<Logger>> cachedLoggers = new Dictionary<string, System.WeakReference<Logger>>();

        public static readonly LoggerFactory Default = new LoggerFactory();

        /// <summary>
        /// Null for Default; passed unchanged to every NLogLogger this factory creates.
        /// </summary>
        readonly Dictionary<string, object> props;

        public LoggerFactory(Dictionary<string, object> props = null)
        {
            this.props = props;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated")]
        public ILogger Create(string name)
        {
            Requires.NotNullOrEmpty(name, nameof(name));

            Logger logger;

            lock (cachedLoggers)
            {
                // A missing entry and an entry whose logger was collected both lead to a new
                // GetLogger call, which replaces the map entry.
                if (!cachedLoggers.TryGetValue(name, out WeakReference<Logger> wr) || !wr.TryGetTarget(out logger))
                {
                    logger = NLog.LogManager.GetLogger(name);
                    cachedLoggers[name] = new WeakReference<Logger>(logger);
                }
            }

            return new NLogLogger(logger, props);
        }
    }
}
