using System;
using SiteRemoteNG.Framework.Communication.Messaging;

namespace SiteRemoteNG.Framework.DataSource
{
	/// <summary>
	/// Unified data transfer policy for <see cref="ISendableDataSource"/>.
	/// </summary>
	public class SendingPolicy : ISendingPolicy
	{
		private readonly TimeSpan onDataProcessingFailed;
		private readonly TimeSpan onFailure;
		private readonly TimeSpan onSuccess;
		private readonly TimeSpan onTargetNotFound;
		private readonly TimeSpan onTargetBusy;

		/// <summary>
		/// .ctor
		/// </summary>
		public SendingPolicy(TimeSpan onSuccess,
					  TimeSpan onFailure,
					  TimeSpan onDataProcessingFailed,
					  TimeSpan onTargetNotFound,
					  TimeSpan onTargetBusy)
		{
			this.onSuccess = onSuccess;
			this.onFailure = onFailure;
			this.onDataProcessingFailed = onDataProcessingFailed;
			this.onTargetNotFound = onTargetNotFound;
			this.onTargetBusy = onTargetBusy;
		}

		/// <summary>
		/// Specifies to send the object, if the preparation of the object for transmission was unsuccessful.
		/// </summary>
		/// <param name="ex">internal exceptions</param>
		public TimeSpan DataSourceProcessingFailed(Exception ex)
		{
			return onDataProcessingFailed;
		}

		/// <summary>
		/// Specifies to send the object through TimeSpan.DataSourceProcessingFailed units, if sending the object was unsuccessful
		/// </summary>
		public TimeSpan SendingFailed(Exception ex)
		{
			return onFailure;
		}

		/// <summary>
		/// Specifies to send the object through TimeSpan.DataSourceProcessingFailed units, if sending the object was successful
		/// </summary>
		public TimeSpan SendingSucceed()
		{
			return onSuccess;
		}

		/// <summary>
		/// Specifies to send the object, if sending the object for some reason failed
		/// </summary>
		public TimeSpan OnServerError(ServerException ex, string target)
		{
			// Busy and NotFound get their own delays; any other server status uses the general
			// failure delay.
			if (ex.Status == MessageResponseStatus.Busy)
			{
				return onTargetBusy;
			}
			if (ex.Status == MessageResponseStatus.NotFound)
			{
				return onTargetNotFound;
			}
			return onFailure;
		}
	}
}
