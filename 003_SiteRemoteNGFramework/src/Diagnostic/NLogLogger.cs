using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft;
using NLog.Fluent;

namespace SiteRemoteNG.Framework.Diagnostic
{
	/// <summary>
	/// Wrapper for <see cref="NLog.Logger"/>
	/// </summary>
	public struct NLogLogger : ILogger
	{
		/// <summary>
		/// The struct holds only references, so copies of it share the same NLog logger and
		/// property dictionary.
		/// </summary>
		private NLog.Logger inner;
		private readonly Dictionary<string, object> props;

		/// <summary>
		/// Returns true if logging is enabled for the Debug level.
		/// </summary>
		public bool IsDebugEnabled => inner.IsDebugEnabled;

		/// <summary>
		/// Returns true if logging is enabled for the Error level.
		/// </summary>
		public bool IsErrorEnabled => inner.IsErrorEnabled;

		/// <summary>
		/// Returns true if logging is enabled for the Fatal level.
		/// </summary>
		public bool IsFatalEnabled => inner.IsFatalEnabled;

		/// <summary>
		/// Returns true if logging is enabled for the Info level.
		/// </summary>
		public bool IsInfoEnabled => inner.IsInfoEnabled;

		/// <summary>
		/// Returns true if logging is enabled for the Trace level.
		/// </summary>
		public bool IsTraceEnabled => inner.IsTraceEnabled;

		/// <summary>
		/// Returns true if logging is enabled for the Warn level.
		/// </summary>
		public bool IsWarnEnabled => inner.IsWarnEnabled;

		/// <summary>
		/// .ctor
		/// </summary>
		/// <param name="innerLogger"><see cref="NLog.Logger"/></param>
		/// <param name="props">For Properties</param>
		public NLogLogger(NLog.Logger innerLogger, Dictionary<string, object> props)
		{
			Requires.NotNull(innerLogger, nameof(innerLogger));

			this.inner = innerLogger;
			// A null props is allowed; Write then attaches no event properties.
			this.props = props;
		}

		/// <summary>
		/// .ctor
		/// </summary>
		/// <param name="loggerName">Name of the logger</param>
		public NLogLogger(string loggerName)
		{
			// Unlike the other constructor, no null check is made here, and the logger name is
			// passed to NLog as given.
			this.inner = NLog.LogManager.GetLogger(loggerName);
			this.props = null;
		}

		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Debug(string format, params object[] args)
		{
			Write(this.inner.Debug(), format, args);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Debug(Exception ex, string format, params object[] args)
		{
			Write(this.inner.Debug(), format, args, ex);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Error(string format, params object[] args)
		{
			Write(this.inner.Error(), format, args);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Error(Exception ex, string format, params object[] args)
		{
			Write(this.inner.Error(), format, args, ex);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Fatal(string format, params object[] args)
		{
			Write(this.inner.Fatal(), format, args);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Fatal(Exception ex, string format, params object[] args)
		{
			Write(this.inner.Fatal(), format, args, ex);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Info(string format, params object[] args)
		{
			Write(this.inner.Info(), format, args);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Info(Exception ex, string format, params object[] args)
		{
			Write(this.inner.Info(), format, args, ex);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Trace(string format, params object[] args)
		{
			Write(this.inner.Trace(), format, args);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Trace(Exception ex, string format, params object[] args)
		{
			Write(this.inner.Trace(), format, args, ex);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Warn(string format, params object[] args)
		{
			Write(this.inner.Warn(), format, args);
		}
		/// <summary>
		/// Based on <see cref="NLog.Logger"/>
		/// </summary>
		public void Warn(Exception ex, string format, params object[] args)
		{
			Write(this.inner.Warn(), format, args, ex);
		}

		/// <summary>
		/// Every level goes through this one builder path, so message, stack trace, exception and
		/// properties are attached the same way for all of them.
		/// </summary>
		private void Write(NLog.Fluent.LogBuilder logBuilder, string format, object[] args, Exception ex = null)
		{
			logBuilder.Message(format, args);
			// Two frames are skipped so the recorded position is the caller of the public log
			// method, not Write or the Debug, Info or similar wrapper.
			logBuilder.StackTrace(new StackTrace(), 2);
			if (ex != null)
			{
				logBuilder.Exception(ex);
			}
			// Properties such as ExtInfo feed the event-properties item in the console layouts;
			// without them that field prints empty.
			if (props != null)
			{
				logBuilder.Properties(props);
			}
			logBuilder.Write();
		}
	}
}
