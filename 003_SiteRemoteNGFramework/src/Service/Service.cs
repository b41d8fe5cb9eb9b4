using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Configuration;
using System.ServiceProcess;

using SiteRemoteNG.Framework.Diagnostic;
using ILogger = SiteRemoteNG.Framework.Diagnostic.ILogger;
using LogManager = NLog.LogManager;

namespace SiteRemoteNG.Framework.Service
{
	/// <summary>
	/// Implements methods to work with a service.
	/// </summary>
	public abstract class Service : ServiceBase, IService
	{
		#region Log

		/// <summary>
		/// Layout for entries written to the Windows event log: timestamp, level, message, call
		/// stack and exception details.
		/// </summary>
		private const string EventLogLayout
			= "${date:format=yyyy'-'MM'-'dd HH'\\:'mm'\\:'ss'.'ffff} ${level} ${message}"
			+ "${newline}Logging position: ${stacktrace}"
			+ "${newline}" + "Exception: ${exception:format=Type,Message,StackTrace:separator=,}";
		#endregion

		/// <summary>
		/// Logger used to collect the data about execution of the service's logic.
		/// </summary>
		protected ILogger Log;

		/// <summary>
		/// Indicates whether the service is running.
		/// </summary>
		protected bool running;

		/// <summary>
		/// Initializes a new instance of the <see cref="Service"/> class.
		/// </summary>
		/// <param name="log">
		/// Specifies the logger that should be used to collect the data about 
		/// execution of the service's logic.
		/// </param>
		/// <param name="serviceName">
		/// Specifies the name of the service.
		/// </param>
		protected Service(ILogger log, string serviceName)
		{
			Microsoft.Requires.NotNull(log, nameof(log));
			Microsoft.Requires.NotNullOrEmpty(serviceName, nameof(serviceName));

			Log = log;
			ServiceName = serviceName;
		}

		/// <inheritdoc />
		protected override void OnStart(string[] args)
		{
			// Repeat start and stop calls are ignored, so Restart and the service control manager
			// can both call them without doubling the work.
			if (running)
			{
				return;
			}

			ConfigureLogLogger();

			Log.Info(@"service starting...");

			// Set before ExecuteStart, so if start throws, the service still counts as running and
			// a later OnStop will call ExecuteStop.
			running = true;

			// call virtual method override
			ExecuteStart(args);

			Log.Info(@"Service successfully started.");
		}

		/// <inheritdoc />
		protected override void OnStop()
		{
			if (!running)
			{
				return;
			}

			Log.Info(@"Service stopping...");

			// call virtual method override
			ExecuteStop();

			// OnStart subscribes again through ConfigureLogLogger.
			LogManager.ConfigurationReloaded -= NLogConfigurationReloadedHandler;
			running = false;

			Log.Info(@"Service stopped");
		}

		/// <summary>
		/// Implements service start deatils. Should be overriden.
		/// </summary>
		/// <param name="args">Optional arguments passed to the service.</param>
		protected abstract void ExecuteStart(string[] args);

		/// <summary>
		/// Implements service stop deatils. Should be overriden.
		/// </summary>
		protected abstract void ExecuteStop();

		/// <inheritdoc />
		public bool EventLogLogging { get; set; }

		/// <inheritdoc />
		public bool ConsoleLogging { get; set; }

		/// <inheritdoc />
		public LogLevel ConsoleLogLevel { get; set; }

		/// <summary>
		/// Configures an instance of the <see cref="ILogger"/>.
		/// </summary>
		private void ConfigureLogLogger()
		{
			// set default handler
			NLogConfigurationReloadedHandler(this, null);
			// Runs the handler once now, then again after each NLog reload, because a reload would
			// otherwise drop the console and event log targets added here. OnStop unsubscribes it.
			LogManager.ConfigurationReloaded += NLogConfigurationReloadedHandler;
		}

		/// <summary>
		/// NLog configuration reloaded event handler for resetting NLog loggers
		/// (e.g., root console logger) when (re)loading a new NLog configuration via the
		/// <see cref="LogManager.Configuration" /> property setter.
		/// </summary>
		/// <param name="sender">N/A.</param>
		/// <param name="args">Event Arguments, including the Configuration used as well as an Exception (in case of a failure).</param>
		private void NLogConfigurationReloadedHandler(object sender, LoggingConfigurationReloadedEventArgs args)
		{
			// Args is null only on the first direct call from ConfigureLogLogger. A failed reload
			// is logged and the existing targets are kept.
			if (args != null && !args.Succeeded)
			{
				Log.Error(args.Exception, args.Exception.Message);
				return;
			}

			try
			{
				// if there is null Configuration object, we create an empty one, so that we'll be ready
				// for default logger setup, including the root NLog console logger, for example, in
				// case we are simply calling LogManager.ReconfigExistingLoggers(), which resets active
				// loggers as a result of e.g. the default root console logger being overriden, but not
				// Configuration property being set directly so that at least some configuration exists.
				if (null == LogManager.Configuration)
				{
					LogManager.Configuration = new LoggingConfiguration();
				}

				// configure log level from command line parameter
				if (ConsoleLogging)
				{
					NLogHelper.ConfigureConsoleLogging(ConsoleLogLevel);
				}

				// configure event log logger
				if (EventLogLogging)
				{
					ConfigureEventLogLogger();
				}

				// reestablish console/event log loggers after (re)loading NLog configuration successfully
				LogManager.ReconfigExistingLoggers();

				Log.Info("NLog configuration (re)loaded.");
			}
			catch (Exception ex)
			{
				Log.Error(ex, @"Setting console and event log loggers after reloading NLog configuration threw an exception: {0}
Loggers may not work.", ex.Message);
			}
		}

		/// <summary>
		/// Configures the event log.
		/// </summary>
		private void ConfigureEventLogLogger()
		{
			// get the NLog configuration
			var configuration = LogManager.Configuration;
			if (null == configuration)
			{
				LogManager.Configuration = configuration = new LoggingConfiguration();
			}

			// add event log target only if it does not exist yet
			if (null == configuration.FindTargetByName(@"EventLog"))
			{
				// configure a target writing to the Windows application event log
				var eventLogTarget = new EventLogTarget
				{
					Log = "Application",
					Source = ServiceName,
					Layout = EventLogLayout,
				};
				configuration.AddTarget(@"EventLog", eventLogTarget);

				// add a rule for all loggers, so that the target receives error messages
				var rule = new LoggingRule(@"*", LogLevel.Error, eventLogTarget);
				configuration.LoggingRules.Add(rule);
			}
		}

		void IService.Start()
		{
			// Every instance shares this lock, so start, stop and restart of any Service in the
			// process never overlap.
			lock (typeof(Service))
			{
				// Starting through this interface passes no arguments to ExecuteStart.
				OnStart(null);
			}
		}

		void IService.Stop()
		{
			lock (typeof(Service))
			{
				OnStop();
			}
		}

		/// <summary>
		/// Attempts to restart the service.
		/// </summary>
		void IService.Restart()
		{
			lock (typeof(Service))
			{
				try
				{
					OnStop();
					OnStart(null);
				}
				catch (Exception ex)
				{
					Log.Warn(ex, "Failed to restart the service. Exception: {0}", ex.Message);
					throw;
				}
			}
		}

		protected static int ReadFromAppConfig(string name, int defVal)
		{
			var val = ReadFromAppConfig(name, null);
			// A missing or empty setting gives the default value. A value that is present but not
			// an integer throws FormatException.
			return val != null ? int.Parse(val) : defVal;
		}

		protected static string ReadFromAppConfig(string name, string defaultValue = null)
		{
			var val = ConfigurationManager.AppSettings[name];
			return string.IsNullOrEmpty(val) ? defaultValue : val;
		}
	}
}
