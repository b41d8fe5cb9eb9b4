/*
 * Service lifecycle control plus a console logging switch and its NLog level.
 */
using NLog;

namespace SiteRemoteNG.Framework.Service
{
	public interface IService
	{
		bool ConsoleLogging { get; set; }

		LogLevel ConsoleLogLevel { get; set; }

		void Start();

		void Stop();

		void Restart();
	}
}
