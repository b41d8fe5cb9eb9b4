/*
 * Checks that loggers from LoggerFactory and LogManager write through NLog, that the null logger
 * writes nothing, and that console logging can be configured twice without duplicate output. Each
 * test installs a fresh NLog configuration that routes Info and above into a memory target and
 * clears it in Dispose. Logged then picks that target's lines for one logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog.Config;
using NLog.Targets;
using SiteRemoteNG.Framework.Diagnostic;
using Xunit;

namespace Dralevio.Tests.Framework
{
    /// <summary>NLog's configuration is process-wide, so these tests never run beside others that change it.</summary>
    [CollectionDefinition("NLogConfiguration", DisableParallelization = true)]
    public class NLogConfigurationCollection
    {
    }

    [Collection("NLogConfiguration")]
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// Each event becomes logger|level|message|exception message|ExtInfo, with empty fields
        /// left blank, as in "T.Manager|Error|failed x|boom|".
        /// </summary>
        private readonly MemoryTarget memory = new MemoryTarget { Layout = "${logger}|${level}|${message}|${exception:format=Message}|${event-properties:item=ExtInfo}" };

        public LoggingTests()
        {
            var cfg = new LoggingConfiguration();
            cfg.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, memory);
            NLog.LogManager.Configuration = cfg;
        }

        public void Dispose()
        {
            NLog.LogManager.Configuration = null;
        }

        /// <summary>
        /// The trailing "|" stops a logger from matching another logger whose name merely starts
        /// with it.
        /// </summary>
        private string[] Logged(string logger) => memory.Logs.Where(l => l.StartsWith(logger + "|", StringComparison.Ordinal)).ToArray();

        [Fact]
        public void LoggersWriteThroughNLog()
        {
            // The dictionary given to the factory adds ExtInfo to each event, which fills the last
            // field with "ext".
            ILogger withProps = new LoggerFactory(new Dictionary<string, object> { ["ExtInfo"] = "ext" }).Create("T.Factory");
            withProps.Info("a {0}", 1);
            // Below the Info rule, so it is not captured and IsDebugEnabled reads false.
            withProps.Debug("below the rule");
            LogManager.GetLogger("T.Manager").Error(new InvalidOperationException("boom"), "failed {0}", "x");
            LogManager.GetCurrentClassLogger().Warn("from class");

            Assert.False(withProps.IsDebugEnabled);
            Assert.Equal(new[] { "T.Factory|Info|a 1||ext" }, Logged("T.Factory"));
            Assert.Equal(new[] { "T.Manager|Error|failed x|boom|" }, Logged("T.Manager"));
            // Three leading namespace parts of Dralevio.Tests.Framework.LoggingTests are dropped.
            Assert.Equal(new[] { "LoggingTests|Warn|from class||" }, Logged("LoggingTests"));
        }

        [Fact]
        public void NullLoggerWritesNothing()
        {
            ILogger log = NullLoggerFactory.Default.Create("T.Null");
            log.Error(new Exception("x"), "dropped");

            Assert.False(log.IsFatalEnabled);
            Assert.Empty(Logged("T.Null"));
            // Both factories reject an empty logger name.
            Assert.Throws<ArgumentException>(() => NullLoggerFactory.Default.Create(""));
            Assert.Throws<ArgumentException>(() => LoggerFactory.Default.Create(""));
        }

        [Fact]
        public void ConfigureConsoleLoggingPrintsEachEventOnceAndKeepsTargets()
        {
            TextWriter oldOut = Console.Out;
            var console = new StringWriter();
            // The synchronized wrapper keeps concurrent writes to the captured console whole.
            Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                NLogHelper.ConfigureConsoleLogging(NLog.LogLevel.Info);
                // A second call must not add a second console output; each event should still
                // print only once.
                NLogHelper.ConfigureConsoleLogging(NLog.LogLevel.Info);

                ILogger log = LoggerFactory.Default.Create("T.Console");
                log.Debug("c-debug");
                log.Info("c-info");
                log.Warn("c-warn");
            }
            finally
            {
                // Restored in finally, so later tests write to the real console even if logging
                // throws.
                Console.SetOut(oldOut);
            }

            string[] lines = console.ToString().Split('\n');
            // The Info level drops Debug.
            Assert.DoesNotContain(lines, l => l.Contains("c-debug"));
            Assert.Single(lines, l => l.Contains("T.Console - c-info"));
            Assert.Single(lines, l => l.Contains("T.Console - c-warn"));
            // Warnings use the long layout with the logging position.
            Assert.Single(lines, l => l.StartsWith("Logging position:", StringComparison.Ordinal));
            // The configuration in place before the call still receives events.
            Assert.Equal(2, Logged("T.Console").Length);
        }
    }
}
