namespace SiteRemoteNG.Framework.Diagnostic
{
	/// <summary>
	/// Provides abstraction of logging frameworks
	/// </summary>
	public class LogManager
	{
		/// <summary>
		/// Gets or creates logger object to through logging events based on calling class name deleting of 3 namespace parts
		/// </summary>
		/// <returns></returns>
		public static ILogger GetCurrentClassLogger()
		{
			// Adding a frame between the caller and this call would change the logger name,
			// because the helper skips a fixed number of frames.
			return NLogHelper.GetCurrentClassLogger();
		}

		/// <summary>
		/// Gets or creates logger object to through logging events.
		/// </summary>
		/// <param name="loggerName">Name of the logger</param>
		/// <returns></returns>
		public static ILogger GetLogger(string loggerName)
		{
			return new NLogLogger(loggerName);
		}
	}
}
