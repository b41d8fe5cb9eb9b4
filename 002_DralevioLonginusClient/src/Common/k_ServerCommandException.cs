/*
 * Adds the server's optional retry interval and close request to the base error; the close flag is
 * also passed as the base's connection-invalid flag, so IsConnectionInvalid starts equal to
 * CloseConnection.
 */
using System;

namespace Dralevio.Common
{
	/// <summary>
	/// The server answered a command with an error.
	/// </summary>
	public class k_ServerCommandException : k_CommandException
	{
		private readonly TimeSpan? mr_RetryInterval;
		private readonly bool mb_CloseConnection;

		public k_ServerCommandException(string as_CommandName, int ai_ErrorCode, string as_Message, TimeSpan? ar_RetryInterval, bool ab_CloseConnection, Exception ak_InnerException)
			: base(as_CommandName, ai_ErrorCode, as_Message, ab_CloseConnection, ak_InnerException)
		{
			mr_RetryInterval = ar_RetryInterval;
			// Kept apart from the base flag, because InvalidateConnection can later set
			// IsConnectionInvalid while CloseConnection keeps the server's value.
			mb_CloseConnection = ab_CloseConnection;
		}

		public TimeSpan? RetryInterval
		{
			get { return mr_RetryInterval; }
		}

		public bool CloseConnection
		{
			get { return mb_CloseConnection; }
		}
	}
}
