using System;
using System.Diagnostics;

namespace SiteRemoteNG.Framework.Diagnostic
{
	/// <summary>
	/// Helper for NLog logging
	/// </summary>
	public class NLogHelper
	{
		private const string ShortConsoleLogLayout = "${date:format=HH'\\:'mm'\\:'ss'.'ffff} ${event-properties:item=ExtInfo}:${Logger} - ${message}";
		private const string LongConsoleLogLayout = "${date:format=HH'\\:'mm'\\:'ss'.'ffff} ${event-properties:item=ExtInfo}:${Logger} - ${message}" +
													"${newline}Logging position: ${stacktrace}" +
													"${newline}Exception: ${exception:format=Type,Message,StackTrace:separator=,}" +
													"${newline}";

		/// <summary>
		/// Configurates console logging via <see cref="NLog.Config.LoggingConfiguration"/>
		/// </summary>
		/// <param name="level">Common <see cref="NLog.LogLevel"/></param>
		public static void ConfigureConsoleLogging(NLog.LogLevel level)
		{
			// The existing configuration is extended rather than replaced, so targets and rules
			// loaded from a config file stay active.
			NLog.Config.LoggingConfiguration cfg = NLog.LogManager.Configuration;
			if (cfg == null)
			{
				NLog.LogManager.Configuration = cfg = new NLog.Config.LoggingConfiguration();
			}

			// The name checks make repeated calls add no second target or rule, so calling this
			// twice does not duplicate console output.
			if (cfg.FindTargetByName("ConsoleLog") == null)
			{
				var consoleTarget = new NLog.Targets.ColoredConsoleTarget { Layout = ShortConsoleLogLayout };
				cfg.AddTarget("ConsoleLog", consoleTarget);

				// Warn, Error and Fatal are cut from this rule because the error target below
				// prints them with stack and exception; without this they would appear twice.
				NLog.Config.LoggingRule rule = new NLog.Config.LoggingRule("*", level, consoleTarget);
				rule.DisableLoggingForLevel(NLog.LogLevel.Warn);
				rule.DisableLoggingForLevel(NLog.LogLevel.Error);
				rule.DisableLoggingForLevel(NLog.LogLevel.Fatal);
				cfg.LoggingRules.Add(rule);
			}

			if (cfg.FindTargetByName("ErrorConsoleLog") == null)
			{
				var errorTarget = new NLog.Targets.ColoredConsoleTarget { Layout = LongConsoleLogLayout };
				cfg.AddTarget("ErrorConsoleLog", errorTarget);

				// Starting at Off and enabling three levels means warnings and errors reach the
				// console whatever level was passed in.
				NLog.Config.LoggingRule rule = new NLog.Config.LoggingRule("*", NLog.LogLevel.Off, errorTarget);
				rule.EnableLoggingForLevel(NLog.LogLevel.Warn);
				rule.EnableLoggingForLevel(NLog.LogLevel.Error);
				rule.EnableLoggingForLevel(NLog.LogLevel.Fatal);
				cfg.LoggingRules.Add(rule);
			}

			// Loggers created before this call keep their old rules until they are reconfigured.
			NLog.LogManager.ReconfigExistingLoggers();
		}

		/// <summary>
		/// Helps instantiate logger in the calling class.
		/// </summary>
		/// <param name="ignoredNameParts">Ignore parts of the logger name containing namespace and class names.</param>
		/// <returns>Instance of the logger.</returns>
		internal static ILogger GetCurrentClassLogger(int ignoredNameParts = 3)
		{
			// Three frames skip GetClassFullName, this method and
			// LogManager.GetCurrentClassLogger, so the name is that of the caller of LogManager.
			string className = GetClassFullName(3);

			int guard = 0;
			// After the loop guard holds the index of the last dot skipped, or -1 if the name has
			// fewer dots than parts to drop; for "A.B.C.D.E" with 3 parts the result is "D.E".
			for (var i = 0; i < ignoredNameParts && (guard != -1 && guard + 1 < className.Length); i++, guard = className.IndexOf('.', guard + 1))
			{ }

			// When there are too few dots the full name is kept unchanged.
			if (guard != -1)
			{
				className = className.Substring(guard + 1);
			}

			return new NLogLogger(NLog.LogManager.GetLogger(className), null);
		}

		/// <summary>
		/// Gets the full name (including namespace) of the given method's declaring type.
		/// </summary>
		/// <param name="num">Num frames need to skip from the current method invoker stack frame.</param>
		/// <returns>Name of the declaring class.</returns>
		static string GetClassFullName(int num)
		{
			System.Reflection.MethodBase method;
			string className;
			Type declaringType;

			do
			{
				// figure out the method
				StackFrame frame = new StackFrame(num, false);
				method = frame.GetMethod();
				declaringType = method.DeclaringType;

				// A method with no declaring type supplies its own name and ends the search.
				if (declaringType == null)
				{
					className = method.Name;
					break;
				}

				num++;
				className = declaringType.FullName;
			} while (declaringType.Module.Name.Equals("mscorlib.dll", StringComparison.OrdinalIgnoreCase));

			return className;
		}
	}
}
